/*
 * Bridges calls from a dynamic caller to an SDP board over SPI and GPIO through the sdpApi1
 * library. Invoke reads input.functionName and input.data, picks an operation, and returns an
 * OutClass that always echoes the function name. "connect" or "autoDetect" must run first, because
 * they create the spi, spiRead and gpio handles that the write, read and GPIO operations use.
 * While enabled, a background thread toggles a GPIO watchdog pin every 50 ms. The transfers toggle
 * that pin too, and both take the lock on Shared.dcLock, so a toggle never interleaves with a
 * transfer.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using sdpApi1;
using System.Threading;
using Enum = sdpApi1.Enum;
using Peripherals = sdpApi1.Peripherals;

namespace SdpCommunicationBridge
{
    /// <summary>
    /// Holds one board session in instance fields, which later Invoke calls reuse. The watchdog
    /// flags are static, so all instances share them.
    /// </summary>
    public class Startup
    {
        string requiredFunction = "connect";

        // sdpApi Initialization
        private SdpBase sdpBase = new SdpBase();
        /// <summary>
        /// This field and the SPI settings below are filled from the comma-separated configuration
        /// in "connect" and "autoDetect". A failed parse leaves zero or false.
        /// </summary>
        private string eepromId;
        private int wordSize;
        private int sclkFrequency;
        private int frameFrequency;
        private bool clockPolarity;
        private bool clockPhase;
        private bool lsbFirst;
        /// <summary>
        /// Set only when the connector name matches a known case. An unknown name keeps the
        /// previous value, or the enum default on first use.
        /// </summary>
        private Enum.SdpConnector connector;
        private Enum.SpiSel slaveSelect;
        /// <summary>
        /// Handle for writes, built with the configured word size. Each write overrides its
        /// wordSize before the transfer.
        /// </summary>
        private Peripherals.ISpi spi;
        /// <summary>
        /// Second SPI handle on the same connector and select, created at 48 bits. Each read sets
        /// its word size to suit the request.
        /// </summary>
        private Peripherals.ISpi spiRead;
        private Peripherals.IGpio gpio;

        // Watch Dog service        
        private static bool isWatchDogServiceStarted = false;        
        /// <summary>
        /// Turns the toggling on and off without stopping the thread. Connect and autoDetect set
        /// it, and disconnect or a failed toggle clears it.
        /// </summary>
        private static bool isWatchDogServiceEnabled = false;
        /// <summary>
        /// Started once per process, guarded by the static started flag. The thread is never
        /// stopped or joined.
        /// </summary>
        private Thread watchDogServiceThread;

        // Required Arrays
        string[] writeArray = new string[100];      
        /// <summary>
        /// Holds the split configuration string. Indexes 0 to 8 are read, so fewer than nine fields
        /// throws IndexOutOfRangeException.
        /// </summary>
        string[] deviceConfig = new string[100];      
        string[] readArrayInput = new string[100];      
        uint[] readArray = new uint[100];

        string[] modeRegisters = new string[] { "1"
                                              , "2"
                                              , "3"
                                              , "4"};
        string[] dacCodeRegisters = new string[] { "16"
                                                 , "17"
                                                 , "18"
                                                 , "19"
                                                 , "1A"
                                                 , "1B"
                                                 , "1C"
                                                 , "1D"};

        // Time Counter
        Stopwatch sw = new Stopwatch();

        // Dictionary to Store the SPI Data
        Dictionary<string, List<string>> spsOutput = new Dictionary<string, List<string>>();
        public delegate List<byte> ResponseDelegate(int num_bytes);
        
        /// <summary>
        /// Requires gpio to exist already, so it is called only after a connect has created the
        /// handle. It configures the pins, then starts the toggling thread at highest priority and
        /// records that it has started.
        /// </summary>
        public void startWatchDogDataService()
        {
            try
            {
                byte wd_out = 0x08;     // gpio-cn5-9
                gpio.configOutput(wd_out);

                // Pin 0x01 is configured as an input, but nothing in this class reads it.
                byte wd_in = 0x01;      // gpio-pin_1
                gpio.configInput(wd_in);

                watchDogServiceThread = new Thread(watchDogDataService);
                watchDogServiceThread.Priority = ThreadPriority.Highest;
                watchDogServiceThread.Start();

                isWatchDogServiceStarted = true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Runs forever on the watchdog thread. Clearing the enabled flag only skips the toggle,
        /// and the loop keeps sleeping and checking.
        /// </summary>
        public void watchDogDataService()
        {
            while(true)
            {
                // Takes the same lock as the SPI transfers, so a pin toggle cannot fall in the
                // middle of a write or read.
                lock(Shared.dcLock)
                {
                    if(isWatchDogServiceEnabled)
                    {
                        byte wd_out = 0x08;     // gpio-cn5-9
                        try
                        {
                            gpio.bitToggle(wd_out);
                        }
                        catch (Exception ex)
                        {
                            // A failed toggle turns the watchdog off until the next successful
                            // connect or autoDetect sets it again, and the exception goes no
                            // further.
                            isWatchDogServiceEnabled = false;
                        }
                    }
                }
                // Sleeps outside the lock, so transfers can take it between toggles. This sets the
                // toggle period at about 50 ms plus the time spent waiting for the lock.
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Nothing is awaited, so the returned Task is already complete. Input must supply
        /// functionName and data as strings, because data is split on commas.
        /// </summary>
        public async Task<object> Invoke(dynamic input)
        {
            // Create an output class instance which will be used to return values to the caller
            OutClass op = new OutClass();
            // functionName picks the operation. Unknown names fall to default and return only the
            // echoed name.
            // Select the required function
            requiredFunction = input.functionName;

            // Switch function depending on the input
            switch (requiredFunction)
            {
                #region SdpConnect:
                case "connect":
                    
                    // Field order: eepromId, connector name, select name, word size, clock
                    // polarity, clock phase, LSB-first, SCLK frequency, frame frequency.
                    deviceConfig = input.data.Split(',');
                    eepromId = deviceConfig[0];
                    int.TryParse(deviceConfig[3], out wordSize);
                    bool.TryParse(deviceConfig[4], out clockPolarity);
                    bool.TryParse(deviceConfig[5], out clockPhase);
                    bool.TryParse(deviceConfig[6], out lsbFirst);
                    int.TryParse(deviceConfig[7], out sclkFrequency);
                    int.TryParse(deviceConfig[8], out frameFrequency);
                    // Maps the caller's connector names to the library's connector enum. Names are
                    // case-sensitive, as in "fmcP1" becoming SDP_CON_CN1.
                    switch (deviceConfig[1])
                    {
                        case "connectorA":
                            connector = Enum.SdpConnector.SDP_CON_CNA;
                            break;
                        case "connectorB":
                            connector = Enum.SdpConnector.SDP_CON_CNB;
                            break;
                        case "connectorC":
                            connector = Enum.SdpConnector.SDP_CON_CNC;
                            break;
                        case "fmcP1":
                            connector = Enum.SdpConnector.SDP_CON_CN1;
                            break;
                        case "fmcP2":
                            connector = Enum.SdpConnector.SDP_CON_CN2;
                            break;
                        case "tyco":
                            connector = Enum.SdpConnector.SDP_CON_TYCO;
                            break;
                        case "fmcPlus":
                            connector = Enum.SdpConnector.SDP_CON_FMCPLUS;
                            break;
                        case "None":
                            connector = Enum.SdpConnector.SDP_CON_NONE;
                            break;
                        case "Any":
                            connector = Enum.SdpConnector.SDP_CON_ANY;
                            break;
                    }
                    // Only four select names are recognised. Any other name keeps the current
                    // slaveSelect.
                    switch (deviceConfig[2])
                    {
                        case "selA":
                            slaveSelect = Enum.SpiSel.SDP_SPI_SELA;
                            break;
                        case "selB":
                            slaveSelect = Enum.SpiSel.SDP_SPI_SELB;
                            break;
                        case "selC":
                            slaveSelect = Enum.SpiSel.SDP_SPI_SELC;
                            break;
                        case "sel1_ss":
                            slaveSelect = Enum.SpiSel.SDP_SPI_SEL1_SS;
                            break;
                    }

                    // The board is reset and reconnected only when no session is open. On an open
                    // session the settings parsed above are not applied to the existing spi,
                    // spiRead and gpio handles.
                    if (!sdpBase.connected)
                    {
                        SdpManager.reset();
                        SdpManager.connect(eepromId, "", false, out sdpBase);
                        sdpBase.newSpi(connector, slaveSelect, wordSize, clockPolarity, clockPhase, lsbFirst, sclkFrequency, frameFrequency, out spi);
                        // Reads start at 48 bits, but readProgLength replaces this with 32 plus 16
                        // per delay unit before every transfer.
                        sdpBase.newSpi(connector, slaveSelect, 48, clockPolarity, clockPhase, lsbFirst, sclkFrequency, frameFrequency, out spiRead);
                        sdpBase.newGpio(connector, out gpio);

                        sdpBase.flashLed1();
                        op.connected = true;
                    }
                    else
                    {
                        // Reuses the open session and just flashes the LED, still reporting
                        // connected.
                        sdpBase.flashLed1();
                        op.connected = true;
                    }

                    // Enable Watch Dog functionality
                    isWatchDogServiceEnabled = true;
                    // Re-enabling on every connect restarts toggling after a disconnect, without
                    // creating a second thread.
                    if (!isWatchDogServiceStarted)
                    {
                        startWatchDogDataService();
                    }

                    break;
                #endregion
                #region SdpDisconnect:
                case "disconnect":

                    // Unlock is called only on a connected session. OutClass.connected stays at
                    // its default otherwise.
                    if (sdpBase.connected)
                    {
                        sdpBase.Unlock();
                        op.connected = false;
                    }
                    // Disable Watch Dog functionality
                    isWatchDogServiceEnabled = false;

                    break;
                #endregion
                #region Emulator AutoDetect
                case "autoDetect":

                    // Out variables filled by the library's user-dialog connect sequence. The
                    // serial number list starts null.
                    bool connected_dialog_init = false;
                    bool connected_dialog_list_ready = false;
                    bool connected_dialog_list_valid = false;
                    int connected_dialog_list_id = 0;
                    string connected_dialog_list_connector = string.Empty;
                    string[] connected_dialog_list_serialNumbers = null;
                    int timeout_count = 0;

                    // Parses the same nine-field configuration as "connect", and it must be done
                    // before the dialog because the handles are built from it afterward.
                    deviceConfig = input.data.Split(',');
                    eepromId = deviceConfig[0];
                    int.TryParse(deviceConfig[3], out wordSize);
                    bool.TryParse(deviceConfig[4], out clockPolarity);
                    bool.TryParse(deviceConfig[5], out clockPhase);
                    bool.TryParse(deviceConfig[6], out lsbFirst);
                    int.TryParse(deviceConfig[7], out sclkFrequency);
                    int.TryParse(deviceConfig[8], out frameFrequency);
                    switch (deviceConfig[1])
                    {
                        case "connectorA":
                            connector = Enum.SdpConnector.SDP_CON_CNA;
                            break;
                        case "connectorB":
                            connector = Enum.SdpConnector.SDP_CON_CNB;
                            break;
                        case "connectorC":
                            connector = Enum.SdpConnector.SDP_CON_CNC;
                            break;
                        case "fmcP1":
                            connector = Enum.SdpConnector.SDP_CON_CN1;
                            break;
                        case "fmcP2":
                            connector = Enum.SdpConnector.SDP_CON_CN2;
                            break;
                        case "tyco":
                            connector = Enum.SdpConnector.SDP_CON_TYCO;
                            break;
                        case "fmcPlus":
                            connector = Enum.SdpConnector.SDP_CON_FMCPLUS;
                            break;
                        case "None":
                            connector = Enum.SdpConnector.SDP_CON_NONE;
                            break;
                        case "Any":
                            connector = Enum.SdpConnector.SDP_CON_ANY;
                            break;
                    }
                    switch (deviceConfig[2])
                    {
                        case "selA":
                            slaveSelect = Enum.SpiSel.SDP_SPI_SELA;
                            break;
                        case "selB":
                            slaveSelect = Enum.SpiSel.SDP_SPI_SELB;
                            break;
                        case "selC":
                            slaveSelect = Enum.SpiSel.SDP_SPI_SELC;
                            break;
                        case "sel1_ss":
                            slaveSelect = Enum.SpiSel.SDP_SPI_SEL1_SS;
                            break;
                    }

                    try
                    {
                        // Starts the dialog-based connect. The polling loop below waits for its
                        // board list.
                        SdpManager.connectUsrDialog(eepromId, "", false, out connected_dialog_init);
                        // Polls at most 10 times with no delay between attempts. The loop ends
                        // early once the list reports ready.
                        while (connected_dialog_list_ready != true && timeout_count != 10)
                        {
                            timeout_count++;
                            SdpManager.connectUsrDialogList(out connected_dialog_list_ready,
                                                            out connected_dialog_list_valid,
                                                            out connected_dialog_list_id,
                                                            out connected_dialog_list_connector,
                                                            out connected_dialog_list_serialNumbers);

                            // Any returned serial number counts as ready and valid, and the first
                            // entry, id 0, is selected whatever the library reported.
                            if (connected_dialog_list_serialNumbers.Count() > 0)
                            {
                                connected_dialog_list_ready = true;
                                connected_dialog_list_valid = true;
                                connected_dialog_list_id = 0;
                            }
                        }
                    }
                    finally
                    {
                        try
                        {
                            // Runs even if polling threw, so the dialog sequence is always
                            // finished. Afterward it replaces sdpBase with the session it
                            // produced.
                            SdpManager.connectUsrDialog(out sdpBase);

                            // If the list never became ready within 10 polls, the new session is
                            // unlocked and discarded, and connected is reported as false.
                            if (connected_dialog_list_ready == true)
                            {
                                sdpBase.newSpi(connector, slaveSelect, wordSize, clockPolarity, clockPhase, lsbFirst, sclkFrequency, frameFrequency, out spi);
                                sdpBase.newSpi(connector, slaveSelect, 48, clockPolarity, clockPhase, lsbFirst, sclkFrequency, frameFrequency, out spiRead);
                                sdpBase.newGpio(connector, out gpio);

                                op.connected = true;

                                // Enable Watch Dog functionality
                                isWatchDogServiceEnabled = true;
                                if (!isWatchDogServiceStarted)
                                {
                                    startWatchDogDataService();
                                }
                            }
                            else
                            {
                                op.connected = false;
                                sdpBase.Unlock();
                                // A fresh SdpBase makes a later "connect" take the full
                                // reset-and-connect path.
                                sdpBase = new SdpBase();
                            }
                        }
                        catch (Exception ex)
                        {
                            // Exceptions from finishing the dialog are written to the console and
                            // passed on to the caller.
                            Console.WriteLine("Throwing an exception: {0}", ex);
                            throw;
                        }
                        finally
                        {
                            connected_dialog_list_serialNumbers = null;
                        }
                    }

                    break;
                #endregion
                #region SPIWrite:
                case "writeProgLength":
                    op.connected = true;

                    // Each comma-separated item is one hex word sent as its own transfer. Items
                    // are not trimmed, so spaces make Convert throw.
                    writeArray = input.data.Split(',');
                    for (int i = 0; i < writeArray.Length; i++)
                    {
                        // Items of up to 8 hex characters fit a uint and go through writeU32.
                        // Longer items are sent as a byte stream.
                        if (writeArray[i].Length > 8)
                        {
                            // Converts each pair of hex characters into one byte. For
                            // "0A0B0C0D0E", 10 characters give 5 bytes, and an odd length throws
                            // on the last Substring.
                            var dataBytes = Enumerable.Range(0, writeArray[i].Length)
                                .Where(x => x % 2 == 0)
                                .Select(x =>
                                Convert.ToByte(writeArray[i].Substring(x, 2), 16))
                                .ToArray();
                            // The watchdog toggle and the transfer share one lock hold, so the
                            // background thread cannot toggle between them.
                            lock (Shared.dcLock)
                            {
                                if (isWatchDogServiceEnabled)
                                {
                                    byte wd_out = 0x08;     // gpio-cn5-9
                                    gpio.bitToggle(wd_out);
                                }
                                // Word size is 4 bits per hex character, so 10 characters make a
                                // 40-bit frame.
                                spi.wordSize = writeArray[i].Length * 4;
                                spi.writeProgLength(dataBytes);
                            }
                        }
                        else
                        {
                            lock (Shared.dcLock)
                            {
                                if (isWatchDogServiceEnabled)
                                {
                                    byte wd_out = 0x08;     // gpio-cn5-9
                                    gpio.bitToggle(wd_out);
                                }
                                // Same rule for short words: "1F2A" sets a 16-bit word and sends
                                // 0x1F2A.
                                spi.wordSize = writeArray[i].Length * 4;
                                spi.writeU32(new uint[] { Convert.ToUInt32(writeArray[i], 16) });
                            }
                        }
                        // Stores the whole input string, not the current item, so every pass
                        // writes the same value.
                        op.writeData = input.data;
                    }
                    break;
                #endregion
                #region SPIRead:
                case "readProgLength":
                    op.connected = true;

                    // Each item must hold at least 8 hex characters, because characters 4 to 7 are
                    // read as the delay.
                    readArrayInput = input.data.Split(',');
                    // Only a placeholder, because writeReadProgLength returns a new array through
                    // its out parameter.
                    byte[] readByteDataArray = new byte[400];
                    op.readDataString = new string[readArrayInput.Length];

                    for (int i = 0; i < readArrayInput.Length; i++)
                    {
                        // Example: for "80020002", Substring(4,4) is "0002", so delay is 2.
                        int delay = (Convert.ToInt32(readArrayInput[i].Substring(4, 4), 16));
                        // Appends delay*4 zero characters, which is delay*2 bytes of clocking.
                        // "80020002" becomes 16 hex characters.
                        readArrayInput[i] += string.Empty.PadRight(delay * 4, '0');

                        // Turns the padded hex string into bytes, so the example gives 8 bytes.
                        byte[] writeByteDataArray = Enumerable.Range(0, readArrayInput[i].Length)
                            .Where(x => x % 2 == 0)
                            .Select(x =>
                            Convert.ToByte(readArrayInput[i].Substring(x, 2), 16))
                            .ToArray();
                        lock (Shared.dcLock)
                        {
                            if (isWatchDogServiceEnabled)
                            {
                                byte wd_out = 0x08;     // gpio-cn5-9
                                gpio.bitToggle(wd_out);
                            }
                            // 32 command bits plus 16 per delay unit, which matches the padding.
                            // The example gives 32+32 = 64 bits, the same as its 8 bytes.
                            spiRead.wordSize = (32 + (delay * 16));
                            spiRead.writeReadProgLength(writeByteDataArray, 1, out readByteDataArray);
                        }
                        // Returns the received bytes as uppercase hex with no dashes. The += onto
                        // a null element yields the hex string alone.
                        op.readDataString[i] += BitConverter.ToString(readByteDataArray).Replace("-", string.Empty);
                    }
                    break;
                #endregion
                #region ReadGpio:
                case "readGpio":
                    op.connected = true;
                    // A single result slot, holding either the pin byte or the text of an
                    // exception.
                    op.readDataString = new string[1];
                    byte readgpio;
                    try
                    {
                        gpio.dataRead(out readgpio);
                        // Formats the byte with "X", so it has no leading zero: 0x0A becomes "A".
                        op.readDataString[0] += readgpio.ToString("X");
                    }
                    catch (Exception ex)
                    {
                        // GPIO errors, including a gpio handle that was never created, come back
                        // as text in the result and are not thrown.
                        op.readDataString[0] += ex;
                    }
                    break;
                #endregion
                // Unknown names change no state, and the caller gets back only the echoed function
                // name.
                default:
                    break;
            }

            // Set for every case, so callers can match a response to its request.
            op.functionName = input.functionName;
            return op;
        }
    }
}
