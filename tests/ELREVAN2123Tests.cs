/*
 * Tests for the ELREVAN2123 encoder class. Each test first sets the device list through
 * TestHardware.Attach, then builds an encoder, mostly through Connect. Every encoder is disposed
 * by a using block. A later block that reconnects to the same serial number reads back what an
 * earlier block wrote. The assertions check identity fields, position and turns, and the
 * true/false results and messages of the write, zero, reset and program calls.
 */
using System;
using Xunit;

namespace PriveTix.Tests
{
    public class ELREVAN2123Tests
    {
        /// <summary>
        /// Stops the calling test at this point, showing Initialize's message, if the encoder
        /// cannot be connected. The identity flag is discarded, so a blank device still connects.
        /// </summary>
        private static ELREVAN2123 Connect(string devices, string serialNumber)
        {
            TestHardware.Attach(devices);
            var encoder = new ELREVAN2123();
            Assert.True(encoder.Initialize(out string message, serialNumber, out _), message);
            return encoder;
        }

        [Fact]
        public void Initialize_reads_the_identity()
        {
            // A device entry is a serial number, a colon and a device kind. Further
            // colon-separated words (blank, nozero, pos=, turns=) change how that device behaves.
            using (var encoder = Connect("I2123:2123", "I2123"))
            {
                Assert.Equal("ELREVAN2123-12", encoder.Model);
                Assert.Equal("01", encoder.Protocol);
                Assert.Equal("01", encoder.DeviceVariation);
                Assert.Equal("A0", encoder.EncoderType);
                Assert.Equal(12, encoder.Resolution);
                Assert.Equal("1234", encoder.DateCode);
                Assert.Equal("01", encoder.Factory);
                Assert.Equal("10", encoder.GUIVersion);
                Assert.Equal("12", encoder.ProgrammedRevision);
                Assert.Equal(new DateTime(2024, 3, 15), encoder.ProgramDate);
                // A -12 model has no RS485 settings, so Datarate reads 0 and RS485Address is
                // empty.
                Assert.Equal(0, encoder.Datarate);
                Assert.Equal("", encoder.RS485Address);
            }
        }

        [Fact]
        public void A_blank_encoder_is_identified_by_protocol_and_variation()
        {
            // A programmed device and a blank device share one list, so one encoder object can
            // initialize against each in turn.
            TestHardware.Attach("K2123:2123 B2123:2123:blank");
            using (var encoder = new ELREVAN2123())
            {
                // The model read from a programmed encoder must not stand in for the blank one's.
                Assert.True(encoder.Initialize(out string message, "K2123", out _), message);
                // Initialize still returns true for a blank device. The missing identity is
                // reported through the false flag and the message instead.
                Assert.True(encoder.Initialize(out message, "B2123", out bool identity));
                Assert.False(identity);
                Assert.Equal("EEPROM data missing. Datecode missing. ", message);
                // The model comes from the blank device's protocol and variation, not from the
                // model read from the first device.
                Assert.Equal("ELREVAN2123-12", encoder.Model);
            }
        }

        [Fact]
        public void SetEEPROM_writes_an_identity_that_reads_back()
        {
            using (var encoder = Connect("W2123:2123:blank", "W2123"))
            {
                // A model name outside this family is rejected with a message and returns false.
                Assert.False(encoder.SetEEPROM(out string message, "ELREVAN9999", "07", "2512", "21", "31"));
                Assert.Equal("Encoder missing model number.", message);
                // The five-argument overload writes model, factory, date code and two more fields.
                // The two-argument overload then writes GUI version 22 for the same model, and
                // SetEEPROMRS485 writes address 42.
                Assert.True(encoder.SetEEPROM(out message, "ELREVAN2123-485", "07", "2512", "21", "31"), message);
                Assert.True(encoder.SetEEPROM(out message, "22", "ELREVAN2123-485"), message);
                Assert.True(encoder.SetEEPROMRS485(out message, "22", "42"), message);
            }
            // A new Connect to the same serial, now without blank, shows that the writes persist
            // beyond the disposed object.
            using (var encoder = Connect("W2123:2123", "W2123"))
            {
                Assert.Equal("ELREVAN2123-485", encoder.Model);
                // The -485 model reads EncoderType B0 and Datarate 10, where the -12 model reads
                // A0 and 0.
                Assert.Equal("B0", encoder.EncoderType);
                Assert.Equal("42", encoder.RS485Address);
                Assert.Equal(10, encoder.Datarate);
                Assert.Equal("07", encoder.Factory);
                Assert.Equal("2512", encoder.DateCode);
                Assert.Equal("22", encoder.GUIVersion);
                // The program date written comes from the time service that Attach points to, so
                // it reads back as today's UTC date.
                Assert.Equal(DateTime.UtcNow.Date, encoder.ProgramDate);
            }
        }

        [Fact]
        public void Position_and_turns_are_decoded()
        {
            // A raw position of 2048 is expected back as 512. Turns of -3 come back with the sign
            // kept.
            using (var encoder = Connect("P2123:2123:pos=2048:turns=-3", "P2123"))
            {
                Assert.Equal(512, encoder.GetPosition(out string message));
                Assert.Equal(-3, encoder.GetTurns(out message));
                Assert.Equal("", message);
            }
        }

        [Fact]
        public void SetZero_zeroes_the_position()
        {
            using (var encoder = Connect("Z2123:2123", "Z2123"))
            {
                // After a successful zero, the position reads 0 and the read gives no message.
                Assert.True(encoder.SetZero(out string message), message);
                Assert.Equal(0, encoder.GetPosition(out message));
                Assert.Equal("", message);
            }
            // An encoder that keeps its old zero fails the check of the new offset.
            using (var encoder = Connect("Q2123:2123:nozero", "Q2123"))
                Assert.False(encoder.SetZero(out _));
        }

        [Fact]
        public void ResetEncoder_restarts_a_connected_encoder()
        {
            // Reset on a connected encoder is expected to succeed.
            using (var encoder = Connect("T2123:2123", "T2123"))
                Assert.True(encoder.ResetEncoder(out string message), message);
        }

        [Fact]
        public void Program_checks_the_connection_and_stops_at_the_encrypted_image()
        {
            using (var encoder = new ELREVAN2123())
            {
                // Without Initialize there is no serial connection, so Program fails with this
                // message before the image name matters.
                Assert.False(encoder.Program(out string message, false, "ELREVAN2123_12.hex", "10", "54"));
                Assert.Equal("Error with serial connection.", message);
            }
            using (var encoder = Connect("N2123:2123", "N2123"))
            {
                // Clearing the device list after connecting removes the adapter. Program then
                // returns false with an empty message.
                TestHardware.Attach("");
                Assert.False(encoder.Program(out string message, false, "10"));
                Assert.Equal("", message);
            }
            // With a live device, Program gets as far as the encrypted image and throws
            // NotSupportedException there instead of returning false.
            using (var encoder = Connect("C2123:2123", "C2123"))
                Assert.Throws<NotSupportedException>(() => encoder.Program(out _, false, "10"));
        }
    }
}
