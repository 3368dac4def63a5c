/*
 * Tests for ProgrammingModule, the class around one FTDI adapter, and for the user-area
 * conversions in ProgrammingModuleResources. Each test attaches its own adapters by serial number;
 * the loopback kind is needed where TestLoopBack must pass. Open builds a module and asserts that
 * OpenInitializeDevice succeeds. Several tests show that properties and writes open the adapter
 * themselves when the module has not been opened.
 */
using System;
using FTD2XX_NET;
using Xunit;

namespace PriveTix.Tests
{
    public class ProgrammingModuleTests
    {
        private static ProgrammingModule Open(string devices, string serialNumber)
        {
            TestHardware.Attach(devices);
            var module = new ProgrammingModule(serialNumber);
            Assert.True(module.OpenInitializeDevice(out string message), message);
            return module;
        }

        [Fact]
        public void Lists_the_adapters_and_opens_the_first()
        {
            TestHardware.Attach("");
            // With no adapters, listing fails with this message. The parameterless constructor
            // throws because it has no adapter to pick.
            Assert.False(ProgrammingModule.ListSerialNumbers(out string message, out _));
            Assert.Equal("No devices found", message);
            Assert.Throws<ArgumentException>(() => new ProgrammingModule());

            // Serial numbers are listed in attach order. The parameterless constructor picks the
            // first and leaves it open.
            TestHardware.Attach("L1PM:loopback L2PM:adapter");
            Assert.True(ProgrammingModule.ListSerialNumbers(out message, out string[] serialNumbers), message);
            Assert.Equal(new[] { "L1PM", "L2PM" }, serialNumbers);
            var module = new ProgrammingModule();
            Assert.Equal("L1PM", module.SerialNumber);
            Assert.True(module.IsOpen);
        }

        [Fact]
        public void Opens_and_closes_an_adapter()
        {
            TestHardware.Attach("O1PM:loopback");
            // A constructor given a serial number does not open the adapter; OpenInitializeDevice
            // does.
            var module = new ProgrammingModule("O1PM");
            Assert.False(module.IsOpen);
            Assert.True(module.OpenInitializeDevice(out string message), message);
            Assert.True(module.IsOpen);
            Assert.True(module.ClosePort(out message));
            Assert.False(module.IsOpen);

            // An unknown serial number fails to open, and the message names the FTDI status.
            Assert.False(new ProgrammingModule("O9PM").OpenInitializeDevice(out message));
            Assert.Equal("FTDI Error: FT_DEVICE_NOT_FOUND", message);
        }

        [Fact]
        public void Reports_its_identity()
        {
            TestHardware.Attach("D1PM:loopback");
            // These asserts depend on their order. On the unopened module, the first COMPort read
            // gives NOCOM and leaves FT_OTHER_ERROR in ErrorMessage. Reading Description then
            // clears ErrorMessage, and COMPort then reports a COM name.
            var module = new ProgrammingModule("D1PM");
            Assert.Equal("NOCOM", module.COMPort);
            Assert.Equal("FTDI error: FT_OTHER_ERROR", module.ErrorMessage);
            Assert.Equal("USB Serial Adapter", module.Description);
            Assert.Equal("", module.ErrorMessage);
            Assert.StartsWith("COM", module.COMPort);
            Assert.Equal(FTDI.FT_DEVICE.FT_DEVICE_X_SERIES, module.DeviceType);
        }

        [Fact]
        public void SetDescription_renames_the_adapter()
        {
            var module = Open("N1PM:loopback", "N1PM");
            Assert.True(module.SetDescription(out string message, "Line 3 programmer"), message);
            Assert.Equal("Line 3 programmer", module.Description);
        }

        [Fact]
        public void SetEEPROM_writes_the_user_area()
        {
            // Two loopback adapters: U1PM is opened here, and U2PM is left unopened for the later
            // case.
            var module = Open("U1PM:loopback U2PM:loopback", "U1PM");
            // A fresh user area reads date code "0000".
            Assert.Equal("0000", module.DateCode);
            var eeprom = new ProgrammingModuleResources.EEPROM { DateHi = "12", DateLo = "34", RTS_CTS = "01" };
            Assert.True(module.SetEEPROM(out string message, eeprom), message);
            Assert.Equal("01", module.EEPROM.RTS_CTS);
            // DateCode is DateHi followed by DateLo.
            Assert.Equal("1234", module.DateCode);

            // A single-digit value is rejected with the mismatch message, where the two-digit form
            // passes.
            eeprom.DateLo = "a";
            Assert.False(module.SetEEPROM(out message, eeprom));
            Assert.Equal("Values do not match!", message);

            // A module not yet opened opens its adapter to write and to read the user area.
            eeprom.DateLo = "78";
            // SetEEPROM and the DateCode read on new, unopened modules still reach U2PM. For the
            // absent U9PM, DateCode is empty and ErrorMessage names the FTDI status.
            Assert.True(new ProgrammingModule("U2PM").SetEEPROM(out message, eeprom), message);
            Assert.Equal("1278", new ProgrammingModule("U2PM").DateCode);
            var absent = new ProgrammingModule("U9PM");
            Assert.Equal("", absent.DateCode);
            Assert.Equal("FTDI Error: FT_DEVICE_NOT_FOUND", absent.ErrorMessage);
        }

        [Fact]
        public void TestLoopBack_needs_the_loopback_plug()
        {
            // Only the loopback kind passes TestLoopBack. A plain adapter fails it.
            Assert.True(Open("B1PM:loopback", "B1PM").TestLoopBack(out string message), message);
            Assert.False(Open("B2PM:adapter", "B2PM").TestLoopBack(out message));
        }

        [Fact]
        public void SetDatecode_opens_the_adapter()
        {
            TestHardware.Attach("S1PM:loopback");
            var module = new ProgrammingModule("S1PM");
            // SetDatecode on an unopened module opens the adapter and leaves it open.
            Assert.True(module.SetDatecode(out string message, "1234"), message);
            Assert.True(module.IsOpen);
        }

        [Fact]
        public void User_area_conversion_keeps_three_hex_bytes()
        {
            // Each field is parsed as hex into one byte, in the order DateHi, DateLo, RTS_CTS, and
            // the array is zero-filled to the requested length of 8. Reading back gives two
            // upper-case hex digits per byte, so "0a" returns as "0A" and "7" as "07".
            var eeprom = new ProgrammingModuleResources.EEPROM { DateHi = "FF", DateLo = "0a", RTS_CTS = "7" };
            byte[] userArea = ProgrammingModuleResources.ConvertToUserAccessArray(eeprom, 8);
            Assert.Equal(new byte[] { 0xFF, 0x0A, 0x07, 0, 0, 0, 0, 0 }, userArea);
            var read = ProgrammingModuleResources.ConvertFromUserAccessArray(userArea);
            Assert.Equal(new[] { "FF", "0A", "07" }, new[] { read.DateHi, read.DateLo, read.RTS_CTS });

            // A two-byte array is too short for the fields, so DateHi stays null.
            Assert.Null(ProgrammingModuleResources.ConvertFromUserAccessArray(new byte[2]).DateHi);
            // "100" does not fit in a byte and throws OverflowException. "G1" is not hex and
            // throws FormatException.
            eeprom.DateHi = "100";
            Assert.Throws<OverflowException>(() => ProgrammingModuleResources.ConvertToUserAccessArray(eeprom, 8));
            eeprom.DateHi = "G1";
            Assert.Throws<FormatException>(() => ProgrammingModuleResources.ConvertToUserAccessArray(eeprom, 8));
        }
    }
}
