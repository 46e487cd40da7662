// Stand-in for the SDP board's API (sdpApi1): the boards attached are the serial numbers in SDP_BOARDS.
using System;

namespace sdpApi1
{
    public static class SdpManager
    {
        /// <summary>
        /// Serial numbers of the attached boards, read from SDP_BOARDS at each call; empty when
        /// it is unset or empty.
        /// </summary>
        static string[] attachedBoards()
        {
            string boards = Environment.GetEnvironmentVariable("SDP_BOARDS") ?? string.Empty;
            return boards.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        /// <summary>
        /// There is no hardware to reset.
        /// </summary>
        public static void reset()
        {
        }

        /// <summary>
        /// Connects to the first attached board; with none attached it throws, as an unplugged
        /// board does.
        /// </summary>
        public static void connect(string eepromId, string serialNumber, bool showDialog, out SdpBase sdpBase)
        {
            if (attachedBoards().Length == 0)
            {
                throw new InvalidOperationException("No SDP board is attached.");
            }
            sdpBase = new SdpBase(true);
        }

        public static void connectUsrDialog(string eepromId, string serialNumber, bool showDialog, out bool started)
        {
            started = true;
        }

        /// <summary>
        /// Reports the attached boards; ready once at least one is there.
        /// </summary>
        public static void connectUsrDialogList(out bool ready, out bool valid, out int id, out string connector, out string[] serialNumbers)
        {
            serialNumbers = attachedBoards();
            ready = serialNumbers.Length > 0;
            valid = ready;
            id = 0;
            connector = string.Empty;
        }

        /// <summary>
        /// Completes the dialog with a handle that is connected when a board is attached.
        /// </summary>
        public static void connectUsrDialog(out SdpBase sdpBase)
        {
            sdpBase = new SdpBase(attachedBoards().Length > 0);
        }
    }
}
