// Stand-in for the SDP board's API (sdpApi1): SPI with data-out looped to data-in, and a one-byte GPIO port.
using System;

namespace sdpApi1.Peripherals
{
    public interface ISpi
    {
        int wordSize { get; set; }
        void writeU32(uint[] data);
        void writeProgLength(byte[] data);
        void writeReadProgLength(byte[] dataOut, int frames, out byte[] dataIn);
    }

    public interface IGpio
    {
        void configOutput(byte pins);
        void configInput(byte pins);
        void bitToggle(byte pins);
        void dataRead(out byte data);
    }

    class Spi : ISpi
    {
        public int wordSize { get; set; }

        public Spi(int wordSize)
        {
            this.wordSize = wordSize;
        }

        /// <summary>
        /// One line on standard error for each transfer: its word size and data in hex.
        /// </summary>
        void transfer(string kind, string hex)
        {
            Console.Error.WriteLine("sdp spi {0}: {1} bits {2}", kind, wordSize, hex);
        }

        public void writeU32(uint[] data)
        {
            foreach (uint word in data)
            {
                transfer("write", word.ToString("X" + (wordSize + 3) / 4));
            }
        }

        public void writeProgLength(byte[] data)
        {
            transfer("write", Convert.ToHexString(data));
        }

        public void writeReadProgLength(byte[] dataOut, int frames, out byte[] dataIn)
        {
            transfer("writeRead", Convert.ToHexString(dataOut));
            // dataIn is a copy of dataOut and frames is unused, where a real SPI read returns the
            // bytes the device shifts back.
            dataIn = (byte[])dataOut.Clone();
        }
    }

    class Gpio : IGpio
    {
        byte port;

        public void configOutput(byte pins)
        {
        }

        public void configInput(byte pins)
        {
        }

        public void bitToggle(byte pins)
        {
            port ^= pins;
        }

        public void dataRead(out byte data)
        {
            data = port;
        }
    }
}
