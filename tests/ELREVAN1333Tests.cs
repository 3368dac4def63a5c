/*
 * Exercises ELREVAN1333 against 1333-family serial encoders in the same way as the 1131 tests,
 * plus a search for an encoder across several adapters. Each test keeps its own serial numbers,
 * since Hardware holds on to every adapter, with its EEPROM, for the rest of the process.
 */
using System;
using Xunit;

namespace PriveTix.Tests
{
    public class ELREVAN1333Tests
    {
        private static ELREVAN1333 Connect(string devices, string serialNumber)
        {
            TestHardware.Attach(devices);
            var encoder = new ELREVAN1333();
            Assert.True(encoder.Initialize(out string message, serialNumber, out _), message);
            return encoder;
        }

        [Fact]
        public void Initialize_stops_at_the_first_adapter_whose_encoder_answers()
        {
            // M1333 carries an encoder, and M1333P is a loopback plug that echoes each write back.
            // Initialize without a serial number settles on M1333, the first in the list.
            TestHardware.Attach("M1333:1333 M1333P:loopback");
            using (var encoder = new ELREVAN1333())
            {
                Assert.True(encoder.Initialize(out string message, out bool identity), message);
                Assert.True(identity);
                Assert.Equal("M1333", encoder.FTDISerialNumber);
            }
        }

        [Fact]
        public void Initialize_reads_the_identity()
        {
            using (var encoder = Connect("I1333:1333", "I1333"))
            {
                Assert.Equal("ELREVAN1333", encoder.Model);
                Assert.Equal("1234", encoder.DateCode);
                Assert.Equal("01", encoder.Factory);
                Assert.Equal("10", encoder.GUIVersion);
                Assert.Equal("07", encoder.ProgrammedRevision);
                Assert.Equal(new DateTime(2024, 3, 15), encoder.ProgramDate);
                Assert.Equal(4096, encoder.Resolution);
                Assert.Equal(4, encoder.Poles);
                Assert.Equal(1, encoder.Direction);
                // With 4 poles there are 2 pole pairs. The sector is 2048 * 2 * 6 / 0x4000 % 6 =
                // 1, whose pattern 0x01 sets only U.
                Assert.Equal(new[] { 1, 0, 0 }, new[] { encoder.U, encoder.V, encoder.W });
                Assert.True(encoder.Errors.ResidualCheckEnabled && encoder.Errors.BlockForLowSpeed);
            }
        }

        [Fact]
        public void SetEEPROM_writes_an_identity_that_reads_back()
        {
            // K1333 keeps its factory image, while W1333's model, date code, factory, program date
            // and GUI bytes start out as 0xFF.
            TestHardware.Attach("K1333:1333 W1333:1333:blank");
            using (var encoder = new ELREVAN1333())
            {
                // The model read from a programmed encoder must not stand in for the blank one's.
                Assert.True(encoder.Initialize(out string message, "K1333", out _), message);
                Assert.True(encoder.Initialize(out message, "W1333", out bool identity), message);
                Assert.False(identity);
                Assert.Equal("0000", encoder.DateCode);
                Assert.Equal("", encoder.ToString());

                Assert.False(encoder.SetEEPROM(out message, "ELREVAN9999", "07", "2512", "21"));
                Assert.Equal("Encoder missing model number.", message);
                Assert.True(encoder.SetEEPROM(out message, "ELREVAN1333", "07", "2512", "21"), message);
                // This second form leaves GUI version 22 in place of the 21 written above.
                Assert.True(encoder.SetEEPROM(out message, "22", "ELREVAN1333"), message);
            }
            // The blank option is ignored here, because Hardware already holds W1333 and hands
            // back the same adapter. The identity written above is therefore what gets read back.
            using (var encoder = Connect("W1333:1333:blank", "W1333"))
            {
                Assert.Equal("ELREVAN1333", encoder.Model);
                Assert.Equal("07", encoder.Factory);
                Assert.Equal("2512", encoder.DateCode);
                Assert.Equal("22", encoder.GUIVersion);
                // The program date reads back as the current UTC date, not a value passed in.
                Assert.Equal(DateTime.UtcNow.Date, encoder.ProgramDate);
            }
        }

        [Fact]
        public void SetZero_brings_the_commutation_to_its_zero_state()
        {
            using (var encoder = Connect("Z1333:1333", "Z1333"))
            {
                Assert.True(encoder.SetZero(out string message), message);
                // Setting the zero makes the relative position 0, which is sector 0 for any pole
                // count: pattern 0x41, with U and W set.
                Assert.Equal(new[] { 1, 0, 1 }, new[] { encoder.U, encoder.V, encoder.W });
            }
        }

        [Fact]
        public void ResetEncoder_restarts_a_connected_encoder()
        {
            using (var encoder = Connect("T1333:1333", "T1333"))
                Assert.True(encoder.ResetEncoder(out string message), message);
        }

        [Fact]
        public void GetAo_passes_a_good_wave_and_fails_a_flat_one()
        {
            using (var encoder = Connect("A1333:1333", "A1333"))
            {
                var ao = encoder.GetAo(out string message, out bool pass);
                Assert.True(pass, message);
                Assert.Equal(128, ao.FineWave.Count);
            }
            using (var encoder = Connect("F1333:1333:flat", "F1333"))
            {
                // A flat encoder's tracks hold 2048 in every sample, which fails the wave check.
                encoder.GetAo(out _, out bool pass);
                Assert.False(pass);
            }
        }

        [Fact]
        public void Program_checks_the_connection_and_stops_at_the_encrypted_image()
        {
            using (var encoder = new ELREVAN1333())
            {
                // The encoder was never initialized, so Program stops at its connection check.
                Assert.False(encoder.Program(4096, 4, 1, out string message, false, "10"));
                Assert.Equal("Error with serial connection.", message);
            }
            using (var encoder = Connect("C1333:1333", "C1333"))
                Assert.Throws<NotSupportedException>(() => encoder.Program(4096, 4, 1, out _, false, "10"));
        }
    }
}
