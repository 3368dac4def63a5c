/*
 * Tests for the ELREVAN2425 encoder class. They mirror the 2123 tests, using this class's device
 * kind and protocol 03. Connect sets the device list and asserts that Initialize succeeds. Writes
 * made inside one using block are checked by reconnecting to the same serial number in a later
 * block. RS485 address and data rate are covered along with the identity fields.
 */
using System;
using Xunit;

namespace PriveTix.Tests
{
    public class ELREVAN2425Tests
    {
        /// <summary>
        /// Makes the calling test fail with Initialize's message if connecting fails. The identity
        /// flag is ignored so that blank devices can be connected.
        /// </summary>
        private static ELREVAN2425 Connect(string devices, string serialNumber)
        {
            TestHardware.Attach(devices);
            var encoder = new ELREVAN2425();
            Assert.True(encoder.Initialize(out string message, serialNumber, out _), message);
            return encoder;
        }

        [Fact]
        public void Initialize_reads_the_identity()
        {
            using (var encoder = Connect("I2425:2425", "I2425"))
            {
                Assert.Equal("ELREVAN2425-12", encoder.Model);
                // A programmed device of this kind reports protocol 03 and variation 01.
                Assert.Equal("03", encoder.Protocol);
                Assert.Equal("01", encoder.DeviceVariation);
                Assert.Equal("A0", encoder.EncoderType);
                Assert.Equal(12, encoder.Resolution);
                Assert.Equal("1234", encoder.DateCode);
                Assert.Equal("01", encoder.Factory);
                Assert.Equal("10", encoder.GUIVersion);
                Assert.Equal("12", encoder.ProgrammedRevision);
                Assert.Equal(new DateTime(2024, 3, 15), encoder.ProgramDate);
                Assert.Equal(0, encoder.Datarate);
                // The -12 model carries no RS485 data: Datarate is 0 and the address is empty.
                Assert.Equal("", encoder.RS485Address);
            }
        }

        [Fact]
        public void A_blank_encoder_is_identified_by_protocol_and_variation()
        {
            // A programmed device and a blank device are both attached, and the same encoder
            // object initializes each in turn.
            TestHardware.Attach("K2425:2425 B2425:2425:blank");
            using (var encoder = new ELREVAN2425())
            {
                // The model read from a programmed encoder must not stand in for the blank one's.
                Assert.True(encoder.Initialize(out string message, "K2425", out _), message);
                // The call succeeds on the blank device. The missing data shows up as identity
                // false and the two-part message.
                Assert.True(encoder.Initialize(out message, "B2425", out bool identity));
                Assert.False(identity);
                Assert.Equal("EEPROM data missing. Datecode missing. ", message);
                // The blank device's model is derived from protocol and variation, not taken over
                // from the first device.
                Assert.Equal("ELREVAN2425-12", encoder.Model);
            }
        }

        [Fact]
        public void SetEEPROM_writes_an_identity_that_reads_back()
        {
            using (var encoder = Connect("W2425:2425:blank", "W2425"))
            {
                // The model check comes first, so a foreign model name fails with this message.
                Assert.False(encoder.SetEEPROM(out string message, "ELREVAN9999", "07", "2512", "21", "31"));
                Assert.Equal("Encoder missing model number.", message);
                // Five-argument write of model, factory, date code and two further fields, then
                // GUI version 22 through the two-argument overload, then RS485 address 42.
                Assert.True(encoder.SetEEPROM(out message, "ELREVAN2425-485", "07", "2512", "21", "31"), message);
                Assert.True(encoder.SetEEPROM(out message, "22", "ELREVAN2425-485"), message);
                Assert.True(encoder.SetEEPROMRS485(out message, "22", "42"), message);
            }
            // Reconnecting to the same serial without blank reads the written identity from the
            // device.
            using (var encoder = Connect("W2425:2425", "W2425"))
            {
                Assert.Equal("ELREVAN2425-485", encoder.Model);
                // The -485 suffix brings EncoderType B0 and Datarate 10 along with the written
                // address.
                Assert.Equal("B0", encoder.EncoderType);
                Assert.Equal("42", encoder.RS485Address);
                Assert.Equal(10, encoder.Datarate);
                Assert.Equal("07", encoder.Factory);
                Assert.Equal("2512", encoder.DateCode);
                Assert.Equal("22", encoder.GUIVersion);
                // The program date written is today's UTC date from the time service.
                Assert.Equal(DateTime.UtcNow.Date, encoder.ProgramDate);
            }
        }

        [Fact]
        public void Position_and_turns_are_decoded()
        {
            // Raw position 2048 is expected as 512, and turns of -3 keep their sign.
            using (var encoder = Connect("P2425:2425:pos=2048:turns=-3", "P2425"))
            {
                Assert.Equal(512, encoder.GetPosition(out string message));
                Assert.Equal(-3, encoder.GetTurns(out message));
                Assert.Equal("", message);
            }
        }

        [Fact]
        public void SetZero_zeroes_the_position()
        {
            using (var encoder = Connect("Z2425:2425", "Z2425"))
            {
                // A successful zero leaves the position at 0 with no message from the read.
                Assert.True(encoder.SetZero(out string message), message);
                Assert.Equal(0, encoder.GetPosition(out message));
                Assert.Equal("", message);
            }
            // An encoder that keeps its old zero fails the check of the new offset.
            using (var encoder = Connect("Q2425:2425:nozero", "Q2425"))
                Assert.False(encoder.SetZero(out _));
        }

        [Fact]
        public void ResetEncoder_restarts_a_connected_encoder()
        {
            // A connected encoder is expected to reset successfully.
            using (var encoder = Connect("T2425:2425", "T2425"))
                Assert.True(encoder.ResetEncoder(out string message), message);
        }

        [Fact]
        public void Program_checks_the_connection_and_stops_at_the_encrypted_image()
        {
            using (var encoder = new ELREVAN2425())
            {
                // Without Initialize, Program fails at once with the serial-connection message.
                Assert.False(encoder.Program(out string message, false, "ELREVAN2425_12.hex", "10", "54"));
                Assert.Equal("Error with serial connection.", message);
            }
            using (var encoder = Connect("N2425:2425", "N2425"))
            {
                // With the device list emptied after connecting, Program returns false and leaves
                // the message empty.
                TestHardware.Attach("");
                Assert.False(encoder.Program(out string message, false, "10"));
                Assert.Equal("", message);
            }
            // A connected device lets Program reach the encrypted image, where it throws
            // NotSupportedException.
            using (var encoder = Connect("C2425:2425", "C2425"))
                Assert.Throws<NotSupportedException>(() => encoder.Program(out _, false, "10"));
        }
    }
}
