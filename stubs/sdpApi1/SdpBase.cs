// Stand-in for the SDP board's API (sdpApi1): a handle on one board, with its SPI and GPIO peripherals.
using System;
using sdpApi1.Enum;
using sdpApi1.Peripherals;

namespace sdpApi1
{
    public class SdpBase
    {
        public bool connected { get; private set; }

        public SdpBase()
        {
        }

        internal SdpBase(bool connected)
        {
            this.connected = connected;
        }

        public void newSpi(SdpConnector connector, SpiSel slaveSelect, int wordSize, bool clockPolarity, bool clockPhase, bool lsbFirst, int sclkFrequency, int frameFrequency, out ISpi spi)
        {
            spi = new Spi(wordSize);
        }

        public void newGpio(SdpConnector connector, out IGpio gpio)
        {
            gpio = new Gpio();
        }

        public void flashLed1()
        {
            Console.Error.WriteLine("sdp: LED1 flashed");
        }

        /// <summary>
        /// Releases the board.
        /// </summary>
        public void Unlock()
        {
            connected = false;
        }
    }
}
