/*
 * Tests for the ELREVAN22 encoder class, in the same shape as the other single-class encoder
 * tests. Connect sets the device list and asserts that Initialize succeeds. Using blocks dispose
 * each encoder, and a reconnect to the same serial number reads back earlier writes. Unlike the
 * 2123 and 2425 classes, this class writes no RS485 settings and takes one fewer identity
 * argument.
 */
using System;
using Xunit;

namespace PriveTix.Tests
{
    public class ELREVAN22Tests
    {
        /// <summary>
        /// Asserts a successful Initialize for the serial number and discards the identity flag, so
        /// blank devices connect too.
        /// </summary>
        private static ELREVAN22 Connect(string devices, string serialNumber)
        {
            TestHardware.Attach(devices);
            var encoder = new ELREVAN22();
            Assert.True(encoder.Initialize(out string message, serialNumber, out _), message);
            return encoder;
        }

        [Fact]
        public void Initialize_reads_the_identity()
        {
            using (var encoder = Connect("I0022:22", "I0022"))
            {
                Assert.Equal("ELREVAN22-12", encoder.Model);
                // The programmed identity here has protocol 05 and variation 02, and its revision
                // reads as "0C".
                Assert.Equal("05", encoder.Protocol);
                Assert.Equal("02", encoder.DeviceVariation);
                Assert.Equal("A0", encoder.EncoderType);
                Assert.Equal(12, encoder.Resolution);
                Assert.Equal("1234", encoder.DateCode);
                Assert.Equal("01", encoder.Factory);
                Assert.Equal("10", encoder.GUIVersion);
                Assert.Equal("0C", encoder.ProgrammedRevision);
                Assert.Equal(new DateTime(2024, 3, 15), encoder.ProgramDate);
            }
        }

        [Fact]
        public void A_blank_encoder_is_identified_by_its_device_variation()
        {
            // One list holds a programmed device and a blank one, so a single object initializes
            // against each.
            TestHardware.Attach("K0022:22 B0022:22:blank");
            using (var encoder = new ELREVAN22())
            {
                // The model read from a programmed encoder must not stand in for the blank one's.
                Assert.True(encoder.Initialize(out string message, "K0022", out _), message);
                // A blank device still initializes. The identity flag is false and the message
                // names the missing EEPROM data and datecode.
                Assert.True(encoder.Initialize(out message, "B0022", out bool identity));
                Assert.False(identity);
                Assert.Equal("EEPROM data missing. Datecode missing. ", message);
                // The model is taken from the device variation alone. It must not carry over from
                // the programmed device read just before.
                Assert.Equal("ELREVAN22-12", encoder.Model);
            }
        }

        [Fact]
        public void SetEEPROM_writes_an_identity_that_reads_back()
        {
            using (var encoder = Connect("W0022:22:blank", "W0022"))
            {
                // The four-argument overload takes model, factory, date code and one more field. A
                // model outside this family fails.
                Assert.False(encoder.SetEEPROM(out string message, "ELREVAN9999", "07", "2512", "21"));
                Assert.Equal("Encoder missing model number.", message);
                Assert.True(encoder.SetEEPROM(out message, "ELREVAN22-14", "07", "2512", "21"), message);
                // The two-argument overload writes GUI version 22 for the model just set.
                Assert.True(encoder.SetEEPROM(out message, "22", "ELREVAN22-14"), message);
            }
            using (var encoder = Connect("W0022:22", "W0022"))
            {
                Assert.Equal("ELREVAN22-14", encoder.Model);
                // Resolution follows the model suffix: -14 reads 14, where the default -12 model
                // reads 12.
                Assert.Equal(14, encoder.Resolution);
                Assert.Equal("07", encoder.Factory);
                Assert.Equal("2512", encoder.DateCode);
                Assert.Equal("22", encoder.GUIVersion);
                Assert.Equal(DateTime.UtcNow.Date, encoder.ProgramDate);
                // The rewritten device is expected to report position 2048.
                Assert.Equal(2048, encoder.GetPosition(out string message));
            }
        }

        [Fact]
        public void Position_and_turns_are_decoded()
        {
            using (var encoder = Connect("P0022:22:pos=2048:turns=-3", "P0022"))
            {
                // A raw position of 2048 is expected back as 512, and turns of -3 come back
                // signed.
                Assert.Equal(512, encoder.GetPosition(out string message));
                Assert.Equal(-3, encoder.GetTurns(out message));
                Assert.Equal("", message);
            }
        }

        [Fact]
        public void SetZero_zeroes_the_position()
        {
            using (var encoder = Connect("Z0022:22", "Z0022"))
            {
                // Zeroing succeeds and the position then reads 0. No failing-zero case is tested
                // for this class.
                Assert.True(encoder.SetZero(out string message), message);
                Assert.Equal(0, encoder.GetPosition(out message));
            }
        }

        [Fact]
        public void ResetEncoder_restarts_a_connected_encoder()
        {
            using (var encoder = Connect("T0022:22", "T0022"))
                Assert.True(encoder.ResetEncoder(out string message), message);
        }

        [Fact]
        public void Program_checks_the_connection_and_stops_at_the_encrypted_image()
        {
            using (var encoder = new ELREVAN22())
            {
                // Program with no connection fails with the serial-connection message.
                Assert.False(encoder.Program(out string message, false, "ELREVAN22_12.hex", "10"));
                Assert.Equal("Error with serial connection.", message);
            }
            using (var encoder = Connect("N0022:22", "N0022"))
            {
                // Removing every device after connecting makes Program return false with an empty
                // message.
                TestHardware.Attach("");
                Assert.False(encoder.Program(out string message, false, "10"));
                Assert.Equal("", message);
            }
            // A connected device gets Program as far as the encrypted image, where it throws
            // NotSupportedException.
            using (var encoder = Connect("C0022:22", "C0022"))
                Assert.Throws<NotSupportedException>(() => encoder.Program(out _, false, "10"));
        }
    }
}
