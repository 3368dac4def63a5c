/*
 * Tests the shared helpers in EncoderResources and CryptoResources. These cover the program date
 * fetched from the time service and decoded back, failure when no service answers, response
 * trimming, wave analysis, and hashing of image names. Only the date tests depend on the time
 * server variable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace PriveTix.Tests
{
    public class EncoderResourcesTests
    {
        [Fact]
        public void Program_date_comes_from_the_time_service_and_decodes_back()
        {
            TestHardware.Attach("");
            // The date string is expected to be four characters and to decode to today's UTC date
            // with no message.
            string programDate = EncoderResources.GetNistDateToString();
            Assert.Equal(4, programDate.Length);
            Assert.Equal(DateTime.UtcNow.Date, EncoderResources.DecodeDateString(programDate, out string message));
            Assert.Equal("", message);

            // A known field decodes to a fixed date. "FFFF" decodes to DateTime.MinValue and sets
            // the missing-date message.
            Assert.Equal(new DateTime(2024, 3, 15), EncoderResources.DecodeDateString("306F", out _));
            Assert.Equal(DateTime.MinValue, EncoderResources.DecodeDateString("FFFF", out message));
            Assert.Equal("Program date missing.", message);
        }

        [Fact]
        public void Program_date_fails_without_the_time_service()
        {
            // Binding to port 0 yields a free port. Stopping the listener leaves nothing listening
            // there, so the fetch throws SocketException instead of returning. Later tests that
            // need the service call TestHardware.Attach, which sets the variable again.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Environment.SetEnvironmentVariable("PRIVETIX_TIME_SERVER", "127.0.0.1:" + port);
            Assert.Throws<SocketException>(() => EncoderResources.GetNistDateToString());
        }

        [Fact]
        public void NormalizeStringResponse_leaves_the_bare_value()
        {
            // Normalizing trims spaces, carriage returns and line feeds, and upper-cases letters.
            // A bare "\r" becomes empty.
            Assert.Equal("0A", EncoderResources.NormalizeStringResponse("0a\r"));
            Assert.Equal("1131", EncoderResources.NormalizeStringResponse(" 1131\r\n"));
            Assert.Equal("", EncoderResources.NormalizeStringResponse("\r"));
        }

        [Fact]
        public void AnalyzeWave_passes_a_signal_and_fails_a_flat_one()
        {
            // 128 samples of one sine period with amplitude 1000 around 2048. The amplitude range
            // allows for each sample being truncated to int.
            List<int> wave = Enumerable.Range(0, 128).Select(i => 2048 + (int)(1000 * Math.Sin(2 * Math.PI * i / 128))).ToList();
            var results = EncoderResources.AnalyzeWave(wave, out string message);
            Assert.Equal("", message);
            Assert.Equal(2048, results.Offset);
            Assert.InRange(results.Amplitude, 999, 1000);

            // A flat wave gets a non-empty message and amplitude 0.
            results = EncoderResources.AnalyzeWave(Enumerable.Repeat(2048, 128).ToList(), out message);
            Assert.NotEqual("", message);
            Assert.Equal(0, results.Amplitude);
        }

        [Fact]
        public void GetHashedHexFile_hides_the_image_name()
        {
            // Hashing is repeatable for the same name and differs for a different name. The result
            // does not contain the name's digits.
            string stored = CryptoResources.GetHashedHexFile("1024_8_0");
            Assert.Equal(stored, CryptoResources.GetHashedHexFile("1024_8_0"));
            Assert.NotEqual(stored, CryptoResources.GetHashedHexFile("1024_8_1"));
            Assert.DoesNotContain("1024", stored);
        }
    }
}
