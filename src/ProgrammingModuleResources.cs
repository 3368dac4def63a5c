/*
 * Supplies fixed settings for the programming module (serial format, timeouts, buffer sizes, test
 * text) as static getters, and converts the three-value EEPROM record to and from the user-area
 * byte layout. Bytes 0, 1 and 2 hold DateHi, DateLo and RTS_CTS, each shown as two uppercase hex
 * digits.
 */
using System;

namespace PriveTix
{
    public class ProgrammingModuleResources
    {

        /// <summary>
        /// Each property is meant to hold one byte as hex text, e.g. "12"; null when decoded from a
        /// buffer shorter than three bytes.
        /// </summary>
        public class EEPROM
        {
            public string DateHi { get; set; }
            public string DateLo { get; set; }
            public string RTS_CTS { get; set; }
        }

        public static string Description
        {
            get { return "ELREVAN Programmer"; }
        }

        /// <summary>
        /// Milliseconds to wait after cycling the USB port before talking to the device again.
        /// </summary>
        public static int PortCycleTime
        {
            get { return 4000; }
        }
        public static uint UserAccessSize
        {
            get { return 1884; }
        }
        public static uint BaudRate
        {
            get { return 115200; }
        }
        public static uint ReadTimeout
        {
            get { return 5000; }
        }
        public static uint WriteTimeout
        {
            get { return 0; }
        }
        public static Boolean RTSEnable
        {
            get { return false; }
        }
        public static Boolean DTREnable
        {
            get { return true; }
        }
        public static Int32 DefaultSleepTime
        {
            get { return 20; }
        }
        public static Int32 ReadBufferSize
        {
            get { return 20; }
        }
        public static Int32 WriteBufferSize
        {
            get { return 20; }
        }
        public static Int32 ConnectionAttemptsLimit
        {
            get { return 3; }
        }

        /// <summary>
        /// 0 is the driver's no-flow-control value, so the Xon and Xoff characters below are not
        /// used by the device.
        /// </summary>
        public static ushort FlowControl
        {
            get { return 0x00; }
        }
        public static byte Xon
        {
            get { return 0x00; }
        }
        public static byte Xoff
        {
            get { return 0x00; }
        }
        public static byte BitLength
        {
            get { return 8; }
        }
        /// <summary>
        /// With the FTDI constants, 0 selects one stop bit and 0 for Parity selects no parity.
        /// </summary>
        public static byte StopBits
        {
            get { return 0; }
        }
        public static byte Parity
        {
            get { return 0; }
        }

        public static string Return_Line
        {
            get { return "\r"; }
        }
        public static string LoopBackString
        {
            get { return "This is a test for the ELREVAN programming module"; }
        }
        /// <summary>
        /// Builds a zero-filled buffer of the given size and parses the three hex strings into
        /// bytes 0 to 2. For "12", "34", "01" the result starts 0x12, 0x34, 0x01 followed by zeros.
        /// A size below 3 throws an index error.
        /// </summary>
        public static byte[] ConvertToUserAccessArray(ProgrammingModuleResources.EEPROM eepromToWrite, uint size)
        {
            byte[] b = new byte[size];
            b[0] = byte.Parse(eepromToWrite.DateHi, System.Globalization.NumberStyles.HexNumber);
            b[1] = byte.Parse(eepromToWrite.DateLo, System.Globalization.NumberStyles.HexNumber);
            b[2] = byte.Parse(eepromToWrite.RTS_CTS, System.Globalization.NumberStyles.HexNumber);

            return b;
        }
        /// <summary>
        /// Never returns null; a buffer shorter than three bytes yields an EEPROM with all
        /// properties null. Byte 0x0A becomes "0A".
        /// </summary>
        public static ProgrammingModuleResources.EEPROM ConvertFromUserAccessArray(byte[] userAccessArray)
        {
            ProgrammingModuleResources.EEPROM eepromRead = new ProgrammingModuleResources.EEPROM();
            if (userAccessArray.Length >= 3)
            {
            eepromRead.DateHi = userAccessArray[0].ToString("X2");
            eepromRead.DateLo = userAccessArray[1].ToString("X2");
            eepromRead.RTS_CTS = userAccessArray[2].ToString("X2");
            }

            return eepromRead;

        }
    }

}
