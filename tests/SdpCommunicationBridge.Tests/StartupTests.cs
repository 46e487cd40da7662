using System;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SdpCommunicationBridge;
using Xunit;

// Startup's watchdog flags are static and the stand-in reads SDP_BOARDS, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SdpCommunicationBridge.Tests
{
    public class StartupTests
    {
        /// <summary>
        /// Nine comma-separated fields; the test below with only the first eight expects
        /// IndexOutOfRangeException from connect.
        /// </summary>
        const string Config = "ID1,connectorA,selA,24,false,true,false,1000000,0";

        // The host calls one Startup for the whole process, and the watchdog thread stays with the
        // first Startup that starts it, so the jobs share one as well.
        static readonly Startup bridge = new Startup();

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with one board attached,
        /// even after a test has cleared SDP_BOARDS.
        /// </summary>
        public StartupTests()
        {
            Environment.SetEnvironmentVariable("SDP_BOARDS", "SDP-1");
        }

        static async Task<OutClass> call(Startup startup, string functionName, string data = "")
        {
            dynamic input = new ExpandoObject();
            input.functionName = functionName;
            input.data = data;
            return (OutClass)await startup.Invoke(input);
        }

        /// <summary>
        /// Runs a call with standard error captured, where the stand-in writes each SPI transfer,
        /// and gives the transfers as "word size bits data".
        /// </summary>
        static async Task<(OutClass result, string[] transfers)> callCapturingSpi(string functionName, string data)
        {
            TextWriter error = Console.Error;
            StringWriter captured = new StringWriter();
            Console.SetError(captured);
            try
            {
                OutClass result = await call(bridge, functionName, data);
                return (result, captured.ToString().Split('\n').Where(line => line.Contains("spi")).Select(line => line.Split(": ")[1].Trim()).ToArray());
            }
            finally
            {
                // Restored in finally so that a call that throws does not leave standard error
                // captured for later tests.
                Console.SetError(error);
            }
        }

        static async Task<byte> readGpio()
        {
            // The first entry is the port byte in hex, parsed as base 16.
            return Convert.ToByte((await call(bridge, "readGpio")).readDataString[0], 16);
        }

        [Fact]
        public async Task ConnectConnectsAndASecondConnectStaysConnected()
        {
            Assert.True((await call(bridge, "connect", Config)).connected);
            Assert.True((await call(bridge, "connect", Config)).connected);
        }

        [Fact]
        public async Task ConnectWithFewerThanNineFieldsThrows()
        {
            await Assert.ThrowsAsync<IndexOutOfRangeException>(() => call(bridge, "connect", "ID1,connectorA,selA,24,false,true,false,1000000"));
        }

        [Fact]
        public async Task AutoDetectTakesAnAttachedBoardAndReleasesWithoutOne()
        {
            Assert.True((await call(bridge, "autoDetect", Config)).connected);

            Environment.SetEnvironmentVariable("SDP_BOARDS", "");
            // With no board attached, autoDetect reports not connected.
            Assert.False((await call(bridge, "autoDetect", Config)).connected);
            // The handle was released, so connect asks for a board again and finds none.
            await Assert.ThrowsAnyAsync<Exception>(() => call(bridge, "connect", Config));
        }

        [Fact]
        public async Task WriteProgLengthSendsShortFramesAsU32AndLongOnesAsBytes()
        {
            await call(bridge, "connect", Config);
            var (result, transfers) = await callCapturingSpi("writeProgLength", "1A2B,0A1B2C3D4E5F");

            Assert.Equal("1A2B,0A1B2C3D4E5F", result.writeData);
            Assert.Equal(new[] { "16 bits 1A2B", "48 bits 0A1B2C3D4E5F" }, transfers);
        }

        [Fact]
        public async Task ReadProgLengthPadsEachFrameForItsDelay()
        {
            await call(bridge, "connect", Config);
            var (result, transfers) = await callCapturingSpi("readProgLength", "0A1B0002,0A1B0001,0A1B0000");

            Assert.Equal(new[] { "0A1B000200000000", "0A1B00010000", "0A1B0000" }, result.readDataString);
            Assert.Equal(new[] { "64 bits 0A1B000200000000", "48 bits 0A1B00010000", "32 bits 0A1B0000" }, transfers);
        }

        [Fact]
        public async Task ReadGpioGivesTheByteOrTheExceptionText()
        {
            await call(bridge, "connect", Config);
            Assert.Matches("^[0-9A-F]{1,2}$", (await call(bridge, "readGpio")).readDataString[0]);

            // A Startup that never connected has no GPIO, and readGpio returns the exception text
            // in readDataString instead of throwing.
            Assert.Contains("NullReferenceException", (await call(new Startup(), "readGpio")).readDataString[0]);
        }

        [Fact]
        public async Task WatchDogTogglesBit3WhileConnectedAndStopsOnDisconnect()
        {
            await call(bridge, "connect", Config);
            bool[] seen = new bool[2];
            // Up to 20 reads 30 ms apart, stopping early once bit 3 has been seen both clear and
            // set.
            for (int i = 0; i < 20 && !(seen[0] && seen[1]); i++)
            {
                // Masking with 0x08 and shifting by 3 gives 0 or 1, the index of the value seen.
                seen[(await readGpio() & 0x08) >> 3] = true;
                Thread.Sleep(30);
            }
            Assert.True(seen[0] && seen[1]);

            Assert.False((await call(bridge, "disconnect")).connected);
            // The 60 ms wait lets a toggle already under way land before the reference value is
            // taken; the port must then stay unchanged for 200 ms.
            Thread.Sleep(60);
            byte stopped = await readGpio();
            Thread.Sleep(200);
            Assert.Equal(stopped, await readGpio());

            Assert.True((await call(bridge, "connect", Config)).connected);
        }

        [Fact]
        public async Task AnyOtherNameOnlyEchoesIt()
        {
            // An unknown name returns the name and default values in every other field.
            OutClass result = await call(bridge, "blink", Config);

            Assert.Equal("blink", result.functionName);
            Assert.False(result.connected);
            Assert.Null(result.writeData);
            Assert.Null(result.readDataString);
        }
    }
}
