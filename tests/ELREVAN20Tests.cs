/*
 * Exercises ELREVAN20, which reaches its encoder over SPI through an MPSSE adapter. Every byte
 * clocked in is answered with the byte queued by the exchange before it. The tests cover the
 * adapter search, identity reading, a blank EEPROM, zeroing and reprogramming. Each uses its own
 * serial number, since Hardware keeps adapters for the life of the process.
 */
using System;
using Xunit;

namespace PriveTix.Tests
{
    public class ELREVAN20Tests
    {
        private static ELREVAN20 Connect(string devices, string serialNumber)
        {
            TestHardware.Attach(devices);
            var encoder = new ELREVAN20();
            Assert.True(encoder.Initialize(out string message, serialNumber, out _), message);
            return encoder;
        }

        [Fact]
        public void Initialize_probes_only_MPSSE_adapters()
        {
            // Kind 1131 gives an FT_DEVICE_232R adapter with no SPI encoder behind it, so there is
            // nothing to find.
            TestHardware.Attach("U0020:1131");
            using (var encoder = new ELREVAN20())
            {
                Assert.False(encoder.Initialize(out string message, out _));
                Assert.Equal("No encoder found", message);
            }
        }

        [Fact]
        public void Initialize_reads_the_identity()
        {
            using (var encoder = Connect("I0020:20", "I0020"))
            {
                Assert.Equal("ELREVAN203", encoder.Model);
                Assert.Equal("1234", encoder.DateCode);
                Assert.Equal("10", encoder.GUIVersion);
                Assert.Equal("03", encoder.ProgrammedRevision);
                Assert.Equal(new DateTime(2024, 3, 15), encoder.ProgramDate);
                Assert.Equal(14, encoder.Resolution);
                Assert.Equal(1024, encoder.QuadResolution);
                Assert.Equal(0, encoder.Direction);
            }
        }

        [Fact]
        public void A_blank_encoder_reports_its_data_missing()
        {
            // The blank option sets EEPROM bytes 1 to 6 of B0020 to 0xFF, covering model, date
            // code, GUI and program date.
            TestHardware.Attach("K0020:20 B0020:20:blank");
            using (var encoder = new ELREVAN20())
            {
                // The model read from a programmed encoder must not stand in for the blank one's.
                Assert.True(encoder.Initialize(out string message, "K0020", out _), message);
                // Initialize still returns true on a blank encoder. The message lists what is
                // missing, and identity is false.
                Assert.True(encoder.Initialize(out message, "B0020", out bool identity));
                Assert.False(identity);
                Assert.Equal("EEPROM data missing. Datecode missing. ", message);
                Assert.Equal("ELREVAN203", encoder.Model);
                Assert.Equal("0000", encoder.DateCode);
            }
        }

        [Fact]
        public void SetZero_zeroes_the_position()
        {
            using (var encoder = Connect("Z0020:20:pos=3000", "Z0020"))
            {
                // pos=3000 sets the raw position, and with zero 0 the relative position that 0x50
                // returns is 3000.
                Assert.Equal(3000, encoder.GetPosition(out string message));
                Assert.True(encoder.SetZero(out message), message);
                Assert.True(encoder.Initialize(out message, "Z0020", out _), message);
                // 0x5F stored the raw value as the zero, so the relative position is (3000 - 3000
                // + 0x4000) & 0x3FFF = 0.
                Assert.Equal(0, encoder.GetPosition(out message));
                Assert.Equal("", message);
            }
        }

        [Fact]
        public void Program_rewrites_resolution_and_direction()
        {
            using (var encoder = Connect("P0020:20", "P0020"))
            {
                Assert.True(encoder.Program(out string message, 4096, 1), message);
                Assert.True(encoder.Initialize(out message, "P0020", out _), message);
                Assert.Equal(4096, encoder.QuadResolution);
                Assert.Equal(1, encoder.Direction);
            }
            // An encoder that never answers its EEPROM reads gets nothing written back.
            using (var encoder = Connect("Q0020:20:busy", "Q0020"))
            {
                // The busy option makes the encoder drop every 0x52 read, so Program fails with
                // this read error.
                Assert.False(encoder.Program(out string message, 4096, 1));
                Assert.Equal("FTDI Error: FT_EEPROM_READ_FAILED", message);
            }
        }
    }
}
