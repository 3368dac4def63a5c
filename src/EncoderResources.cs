using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;

namespace PriveTix
{
    public class EncoderResources
    {
        /// <summary>
        /// One catalogue entry: the display name, the code stored in the encoder's EEPROM, and what
        /// the model is.
        /// </summary>
        public class ModelEEPROMClass
        {
            public ModelEEPROMClass(string model, string memoryValue, string encoderType, string protocol, string deviceVariation, int absResolution, string defaultHexFile)
            {
                Model = model;
                MemoryValue = memoryValue;
                EncoderType = encoderType;
                Protocol = protocol;
                DeviceVariation = deviceVariation;
                AbsResolution = absResolution;
                DefaultHexFile = defaultHexFile;
            }
            public string Model { get; private set; }
            public string MemoryValue { get; private set; }
            /// <summary>
            /// "B0" is an RS485 model.
            /// </summary>
            public string EncoderType { get; private set; }
            public string Protocol { get; private set; }
            public string DeviceVariation { get; private set; }
            /// <summary>
            /// Bits of absolute resolution; 12-bit models report the 14-bit position shifted.
            /// </summary>
            public int AbsResolution { get; private set; }
            public string DefaultHexFile { get; private set; }
        }

        /// <summary>
        /// Shared by every family, and the first match wins, so the codes are unique across it.
        /// </summary>
        public static readonly ModelEEPROMClass[] ELREVANEncoderModelLookup =
        {
            new ModelEEPROMClass("ELREVAN1131", "31", "11", "00", "00", 0, "ELREVAN1131.hex"),
            new ModelEEPROMClass("ELREVAN1333", "33", "13", "00", "00", 0, "ELREVAN1333.hex"),
            new ModelEEPROMClass("ELREVAN203", "03", "20", "00", "00", 14, "ELREVAN203.hex"),
            new ModelEEPROMClass("ELREVAN2123-12", "21", "A0", "01", "01", 12, "ELREVAN2123_12.hex"),
            new ModelEEPROMClass("ELREVAN2123-485", "23", "B0", "02", "05", 14, "ELREVAN2123_485.hex"),
            new ModelEEPROMClass("ELREVAN2425-12", "24", "A0", "03", "01", 12, "ELREVAN2425_12.hex"),
            new ModelEEPROMClass("ELREVAN2425-485", "25", "B0", "04", "06", 14, "ELREVAN2425_485.hex"),
            new ModelEEPROMClass("ELREVAN22-12", "2C", "A0", "05", "02", 12, "ELREVAN22_12.hex"),
            new ModelEEPROMClass("ELREVAN22-14", "2E", "A0", "06", "03", 14, "ELREVAN22_14.hex"),
        };

        /// <summary>
        /// The command set of the serial encoder families. EEPROM fields are written as "u" + address
        /// + value and read as "e" + address + byte count, values as hex text; wave memory is read
        /// as "j" + bank + address + byte count. A reply is hex text ended by Return_Line.
        /// </summary>
        public class SerialCommands
        {
            public static string Return_Line { get { return "\r"; } }
            public static string Term_mode { get { return "x"; } }
            public static string Calib_mode { get { return "c"; } }
            public static string EE_dev { get { return "i"; } }
            public static string Reset_enc { get { return "r"; } }
            public static string Set_zero { get { return "z"; } }
            public static string Get_port_A { get { return "a"; } }
            public static string Get_pos { get { return "p"; } }
            public static string Get_Pos { get { return "p"; } }
            public static string Get_turns { get { return "n"; } }
            public static string Get_Res { get { return "s"; } }
            public static string Get_Coarse { get { return "k"; } }
            public static string Get_Fine { get { return "f"; } }
            public static string Data_aquire { get { return "q"; } }
            public static string Read_residual { get { return "v"; } }
            public static string Get_position_ready { get { return "y"; } }
            public static string Position_ready { get { return "01"; } }
            /// <summary>
            /// Marks the revision record of a firmware image: the two characters after it are the
            /// revision.
            /// </summary>
            public static string EE_firmware_file_revision_location { get { return "00800007"; } }

            public static string EE_rev { get { return "e0001"; } }
            public static string EE_get_model { get { return "e0101"; } }
            public static string EE_set_model { get { return "u01"; } }
            public static string EE_set_type { get { return "u02"; } }
            public static string EE_get_date_code { get { return "e0302"; } }
            public static string EE_set_date_code_hi { get { return "u03"; } }
            public static string EE_set_date_code_lo { get { return "u04"; } }
            public static string EE_get_factory { get { return "e0501"; } }
            public static string EE_set_factory { get { return "u05"; } }
            public static string EE_get_program_date { get { return "e0602"; } }
            public static string EE_set_program_date_hi { get { return "u06"; } }
            public static string EE_set_program_date_lo { get { return "u07"; } }
            public static string EE_get_GUI { get { return "e0801"; } }
            public static string EE_set_GUI { get { return "u08"; } }
            public static string EE_reshi { get { return "e0901"; } }
            public static string EE_reslo { get { return "e0A01"; } }
            public static string EE_poles { get { return "e0B01"; } }
            public static string EE_resflags { get { return "e0C01"; } }
            public static string EE_enabled_checks { get { return "0D"; } }
            public static string EE_get_enabled_checks { get { return "e0D01"; } }
            public static string EE_stored_errors { get { return "0E"; } }
            public static string EE_get_stored_errors { get { return "e0E01"; } }
            public static string EE_blocking_errors { get { return "0F"; } }
            public static string EE_get_blocking_errors { get { return "e0F01"; } }
            public static string EE_protocol { get { return "e1001"; } }
            public static string EE_protocol_new { get { return "e1001"; } }
            public static string EE_protocol_old { get { return "e1101"; } }
            public static string EE_device_variation { get { return "e1201"; } }
            public static string EE_get_RS485_address { get { return "e1301"; } }
            public static string EE_set_RS485_address { get { return "u13"; } }
            public static string EE_datarate { get { return "e1401"; } }
            public static string EE_get_zero_offset { get { return "e1502"; } }
        }

        public class ELREVAN1131
        {
            public static uint BaudRate { get { return 115200; } }
            public static byte BitLength { get { return 8; } }
            public static byte StopBits { get { return 0; } }
            public static byte Parity { get { return 0; } }
            public static ushort FlowControl { get { return 0x00; } }
            public static byte Xon { get { return 0x00; } }
            public static byte Xoff { get { return 0x00; } }
            public static uint ReadTimeout { get { return 1000; } }
            public static uint WriteTimeout { get { return 1000; } }
            /// <summary>
            /// Milliseconds a reply may take; also the programming adapter's loopback wait.
            /// </summary>
            public static int DefaultSleepTime { get { return 20; } }
            /// <summary>
            /// Milliseconds the encoder takes to restart after a reset or a new zero.
            /// </summary>
            public static int PowerOnTime { get { return 250; } }
            public static int ConnectionAttemptsLimit { get { return 3; } }
            public static string DeviceID { get { return "1131"; } }
            public static string DefaultHexFile { get { return "1024_8_0"; } }

            public class EEPROM : SerialCommands { }

            /// <summary>
            /// The error checks: which are enabled, which errors are stored, and which block output.
            /// </summary>
            public class ErrorData
            {
                public bool ResidualCheckEnabled { get; set; }
                public bool LowSpeedCheckEnabled { get; set; }
                public bool HighSpeedCheckEnabled { get; set; }
                public bool StartupDelayEnabled { get; set; }
                public bool SPICheckEnabled { get; set; }
                public bool BlockForSPI { get; set; }
                public bool BlockForHighSpeed { get; set; }
                public bool BlockForResidual { get; set; }
                public bool BlockForLowSpeed { get; set; }
                public bool SPIError { get; set; }
                public bool HighSpeedError { get; set; }
                public bool ResidualError { get; set; }
                public bool LowSpeedError { get; set; }
            }
        }

        public class ELREVAN1333
        {
            public static uint BaudRate { get { return 115200; } }
            public static byte BitLength { get { return 8; } }
            public static byte StopBits { get { return 0; } }
            public static byte Parity { get { return 0; } }
            public static ushort FlowControl { get { return 0x00; } }
            public static byte Xon { get { return 0x00; } }
            public static byte Xoff { get { return 0x00; } }
            public static uint ReadTimeout { get { return 1000; } }
            public static uint WriteTimeout { get { return 1000; } }
            public static int DefaultSleepTime { get { return 20; } }
            public static int PowerOnTime { get { return 250; } }
            public static int ConnectionAttemptsLimit { get { return 3; } }
            public static string DeviceID { get { return "1333"; } }
            public static string DefaultHexFile { get { return "4096_4_1"; } }

            public class EEPROM : SerialCommands { }

            public class ErrorData : ELREVAN1131.ErrorData { }
        }

        public class ELREVAN20
        {
            public static int ConnectionAttemptsLimit { get { return 3; } }
            public static uint InTransferSize { get { return 4096; } }
            public static byte EventChar { get { return 0; } }
            public static bool EnableEventChar { get { return false; } }
            public static bool EnableErrorChar { get { return false; } }
            public static byte ErrorChar { get { return 0; } }
            public static uint ReadTimeout { get { return 1000; } }
            public static uint WriteTimeout { get { return 1000; } }
            public static byte FTDI_BIT_MASK_MODE { get { return 0x00; } }
            /// <summary>
            /// The MPSSE bit mode.
            /// </summary>
            public static byte FTDI_BIT_MODE { get { return 0x02; } }
            /// <summary>
            /// SPI clock in Hz.
            /// </summary>
            public static int ClockRate { get { return 500000; } }

            // SPI command bytes. EEPROM_RD, EEPROM_WR and RD_POS are also the echoes the encoder
            // sends back, and NOP_RESPONSE is its idle reply.
            public static byte NOP_A5 { get { return 0xA5; } }
            public static byte NOP_RESPONSE { get { return 0x5A; } }
            public static byte INIT_CAL_MODE { get { return 0x3C; } }
            public static byte EEPROM_RD { get { return 0x52; } }
            public static byte EEPROM_WR { get { return 0x57; } }
            public static byte RD_POS { get { return 0x50; } }
            public static byte SET_ZERO_POINT { get { return 0x5F; } }

            // EEPROM addresses.
            public static byte EEPROM_REVISION { get { return 0x00; } }
            public static byte EEPROM_MODEL { get { return 0x01; } }
            public static byte EEPROM_DATE_HI { get { return 0x02; } }
            public static byte EEPROM_DATE_LO { get { return 0x03; } }
            public static byte EEPROM_GUI_VERSION { get { return 0x04; } }
            public static byte EEPROM_PRGRM_HI { get { return 0x05; } }
            public static byte EEPROM_PRGRM_LO { get { return 0x06; } }
            /// <summary>
            /// The low nibble holds the code of one of the Resolutions.
            /// </summary>
            public static byte EEPROM_RESOLUTION { get { return 0x07; } }
            /// <summary>
            /// Bit 2 holds the direction.
            /// </summary>
            public static byte EEPROM_CONTROL_DATA { get { return 0x08; } }

            public class ResolutionCode
            {
                public int Resolution { get; set; }
                public byte EepromResolution { get; set; }
            }

            public static readonly ResolutionCode[] Resolutions =
            {
                new ResolutionCode { Resolution = 256, EepromResolution = 0x0 },
                new ResolutionCode { Resolution = 512, EepromResolution = 0x1 },
                new ResolutionCode { Resolution = 1024, EepromResolution = 0x2 },
                new ResolutionCode { Resolution = 2048, EepromResolution = 0x3 },
                new ResolutionCode { Resolution = 4096, EepromResolution = 0x4 },
            };
        }

        public class ELREVAN2123
        {
            public static uint BaudRate { get { return 115200; } }
            public static byte BitLength { get { return 8; } }
            public static byte StopBits { get { return 0; } }
            public static byte Parity { get { return 0; } }
            public static ushort FlowControl { get { return 0x00; } }
            public static byte Xon { get { return 0x00; } }
            public static byte Xoff { get { return 0x00; } }
            public static uint ReadTimeout { get { return 1000; } }
            public static uint WriteTimeout { get { return 1000; } }
            public static int DefaultSleepTime { get { return 20; } }
            public static int PowerOnTime { get { return 250; } }
            public static int ConnectionAttemptsLimit { get { return 3; } }
            public static string DeviceID { get { return "2123"; } }

            public class EEPROM : SerialCommands { }
        }

        public class ELREVAN22
        {
            public static uint BaudRate { get { return 115200; } }
            public static byte BitLength { get { return 8; } }
            public static byte StopBits { get { return 0; } }
            public static byte Parity { get { return 0; } }
            public static ushort FlowControl { get { return 0x00; } }
            public static byte Xon { get { return 0x00; } }
            public static byte Xoff { get { return 0x00; } }
            public static uint ReadTimeout { get { return 1000; } }
            public static uint WriteTimeout { get { return 1000; } }
            public static int DefaultSleepTime { get { return 20; } }
            public static int PowerOnTime { get { return 250; } }
            public static int ConnectionAttemptsLimit { get { return 3; } }
            public static string DeviceID { get { return "22"; } }
            /// <summary>
            /// From this firmware revision on, a blank model is found by its device variation.
            /// </summary>
            public static string RevisionChange { get { return "0A"; } }

            public class EEPROM : SerialCommands { }
        }

        // ELREVAN2425.cs imports these members with "using static", which does not reach inherited
        // ones, so the settings stand in this class itself.
        public class ELREVAN2425
        {
            public static uint BaudRate { get { return 115200; } }
            public static byte BitLength { get { return 8; } }
            public static byte StopBits { get { return 0; } }
            public static byte Parity { get { return 0; } }
            public static ushort FlowControl { get { return 0x00; } }
            public static byte Xon { get { return 0x00; } }
            public static byte Xoff { get { return 0x00; } }
            public static uint ReadTimeout { get { return 1000; } }
            public static uint WriteTimeout { get { return 1000; } }
            public static int DefaultSleepTime { get { return 20; } }
            public static int PowerOnTime { get { return 250; } }
            public static int ConnectionAttemptsLimit { get { return 3; } }
            public static string DeviceID { get { return "2425"; } }

            public class EEPROM : SerialCommands { }
        }

        /// <summary>
        /// Folders, under the program's folder, that hold each family's encrypted firmware images.
        /// </summary>
        public static string ELREVAN1131_Hex_Location { get { return "ELREVAN1131_hex"; } }
        public static string ELREVAN1333_Hex_Location { get { return "ELREVAN1333_hex"; } }
        public static string ELREVAN2123_Hex_Location { get { return "ELREVAN2123_hex"; } }
        public static string ELREVAN22_Hex_Location { get { return "ELREVAN22_hex"; } }
        public static string ELREVAN2425_Hex_Location { get { return "ELREVAN2425_hex"; } }

        /// <summary>
        /// Key material for CryptoResources.DecryptFile. This build holds no key.
        /// </summary>
        public static string passPhrase { get { return string.Empty; } }
        public static string saltKey { get { return string.Empty; } }

        public class ResidualValues
        {
            public int Coarse { get; set; }
            public int Fine { get; set; }
            public int Position { get; set; }
            public int Residual { get; set; }
        }

        /// <summary>
        /// A track signal's mean and half peak-to-peak, in ADC counts.
        /// </summary>
        public class WaveResults
        {
            public int Offset { get; set; }
            public int Amplitude { get; set; }
        }

        /// <summary>
        /// The coarse and fine track signals, 128 samples each, and their analysis.
        /// </summary>
        public class Ao
        {
            public List<int> CoarseWave { get; set; }
            public List<int> FineWave { get; set; }
            public WaveResults CoarseResults { get; set; }
            public WaveResults FineResults { get; set; }
        }

        /// <summary>
        /// Smallest half peak-to-peak, in ADC counts, of a track signal that passes.
        /// </summary>
        private const int MinimumWaveAmplitude = 500;

        /// <summary>
        /// Measures a track signal. ErrorMessage is empty when it passes, and says why when it does
        /// not.
        /// </summary>
        public static WaveResults AnalyzeWave(List<int> wave, out string ErrorMessage)
        {
            var results = new WaveResults();
            ErrorMessage = "";
            results.Offset = (int)Math.Round(wave.Average());
            results.Amplitude = (wave.Max() - wave.Min()) / 2;
            if (results.Amplitude < MinimumWaveAmplitude)
                ErrorMessage = "Signal amplitude too low: " + results.Amplitude;
            return results;
        }

        /// <summary>
        /// Turns a reply into its bare value: the line ending and surrounding white space removed, in
        /// upper case. For example "0a\r" gives "0A".
        /// </summary>
        public static string NormalizeStringResponse(string response)
        {
            return response.Replace(SerialCommands.Return_Line, string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Reads a program date stored as 4 hex characters: bits 15-9 the year after 2000, bits 8-5
        /// the month, bits 4-0 the day. A blank or invalid date gives DateTime.MinValue and a message.
        /// </summary>
        public static DateTime DecodeDateString(string date, out string ErrorMessage)
        {
            ErrorMessage = "";
            int value;
            if (date.Length == 4 && int.TryParse(date, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
            {
                int year = 2000 + (value >> 9), month = (value >> 5) & 0x0F, day = value & 0x1F;
                if (month >= 1 && month <= 12 && day >= 1 && day <= DateTime.DaysInMonth(year, month))
                    return new DateTime(year, month, day);
            }
            ErrorMessage = "Program date missing.";
            return DateTime.MinValue;
        }

        /// <summary>
        /// The environment variable that names the daytime service ("host" or "host:port").
        /// </summary>
        private const string TimeServerSetting = "PRIVETIX_TIME_SERVER";

        /// <summary>
        /// Today's date from network time, as the 4 hex characters DecodeDateString reads. The date
        /// is asked of a daytime (RFC 867) service that answers in NIST's format, for example
        /// "60384 24-03-15 12:34:56 00 0 0 123.4 UTC(NIST) *"; a failure throws.
        /// </summary>
        public static string GetNistDateToString()
        {
            string[] server = (Environment.GetEnvironmentVariable(TimeServerSetting) ?? "time.nist.gov:13").Split(':');
            using (var client = new TcpClient(server[0], server.Length > 1 ? int.Parse(server[1]) : 13))
            {
                client.ReceiveTimeout = 5000;
                using (var reader = new StreamReader(client.GetStream()))
                {
                    string[] fields = reader.ReadToEnd().Split(new[] { ' ', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    DateTime date = DateTime.ParseExact(fields[1], "yy-MM-dd", CultureInfo.InvariantCulture);
                    return (((date.Year - 2000) << 9) | (date.Month << 5) | date.Day).ToString("X4");
                }
            }
        }
    }
}
