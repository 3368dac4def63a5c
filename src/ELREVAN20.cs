/*
 * Drives an encoder through an FTDI USB adapter used as an SPI master with MPSSE commands: it
 * reads and writes the encoder's EEPROM settings, reads its position and sets its zero point.
 * Initialize finds an adapter, either by listing devices or from a given serial number.
 * FindEncoders then opens and configures that adapter and checks that the encoder answers a NOP,
 * and GetData reads revision, model, date codes, resolution and direction into the properties.
 * Every exchange with the encoder goes through the byte form of FTDI_WriteRead, which wraps one
 * byte in chip select and returns the byte shifted back, so a command is followed by NOP polls
 * until the encoder echoes it, then by further NOPs that clock out the data. All methods share one
 * FTDI handle and the _inCalibMode flag, and EEPROM access is preceded by SetCalibMode, which
 * sends its entry sequence only while the flag is false.
 */
using FTD2XX_NET;
using System;
using System.Text;
using System.Threading;

namespace PriveTix
{
    /// <summary>
    /// Properties are filled in by GetData and hold their initial values until a GetData call
    /// succeeds in reading them; all device traffic uses the one FTDIDevice handle.
    /// </summary>
    public class ELREVAN20 : IAMTEncoder, IDisposable
    {
        public String ProgrammedRevision { get; private set; }
        /// <summary>
        /// Model and Resolution are read through ModelEEPROMClass, so they reflect whichever lookup
        /// entry GetData last chose.
        /// </summary>
        public string Model       { get { return ModelEEPROMClass.Model ; } }
        public int Resolution     { get { return ModelEEPROMClass.AbsResolution;} }
        /// <summary>
        /// Starts at -1 and changes only when the low nibble of the resolution byte matches an
        /// entry in EncoderResources.ELREVAN20.Resolutions.
        /// </summary>
        public int QuadResolution { get; private set; }
        /// <summary>
        /// Bit 2 of the control byte shifted down, so 0 or 1; for example control byte 0x0D gives
        /// 1.
        /// </summary>
        public int Direction      {get; private set;}
        /// <summary>
        /// Four hex digits built from the high and low date bytes. It holds "0000" before a read or
        /// when both bytes read as FF, and "FFFF" while a GetData call is under way or after one is
        /// cut short by an error.
        /// </summary>
        public string DateCode    { get; private set; }
        public string Factory     {get; private set;}
        public DateTime ProgramDate  { get; private set; }
        public string GUIVersion  { get; private set;}
        public bool EncoderConnected { get; private set; }
        /// <summary>
        /// Set by GetData to the lookup entry whose MemoryValue matches the model byte, or to the
        /// ELREVAN203 entry when none does.
        /// </summary>
        public EncoderResources.ModelEEPROMClass ModelEEPROMClass { get; private set; }
        public string FTDISerialNumber { get; private set; }
        public bool UpdateAvailable { get; private set; }
        public String FileVersion { get { return GetFileRevision(out _, ModelEEPROMClass.DefaultHexFile); } }

        /// <summary>
        /// Becomes true once the calibration entry sequence has been sent without an FTDI error,
        /// and stays true after that. Closing the handle does not clear it, so later SetCalibMode
        /// calls return true without talking to the device.
        /// </summary>
        private bool _inCalibMode;
        /// <summary>
        /// The single adapter handle. OpenInitializeFTDIDevice opens it, and FindEncoders (before
        /// each open), Program, SetZero and Dispose close it.
        /// </summary>
        private FTDI FTDIDevice ;

        private String GetFileRevision(out String ErrorMessage,String defaultHexFile)
        {
            ErrorMessage = "";
            return "";
        }

        /// <summary>
        /// Only creates the FTDI wrapper; no device is opened until Initialize or FindEncoders
        /// runs.
        /// </summary>
        public ELREVAN20()
        {
            InitializeAllVariables();
        }

        private void InitializeAllVariables()
        {
            DateCode = "0000";
            ProgrammedRevision = String.Empty;
            GUIVersion = String.Empty;
            Factory = String.Empty;
            // -1 marks the resolution as not yet read, since valid resolutions come from the
            // Resolutions table.
            QuadResolution = -1;
            _inCalibMode = false;
            FTDIDevice = new FTDI();
            EncoderConnected = false;
            UpdateAvailable = false;
        }

        /// <summary>
        /// Uses the first MPSSE-capable adapter whose encoder answers and reads its data. Other
        /// adapter types are skipped, and the loop stops after the first connected encoder.
        /// ModelDatePresent stays true when no encoder is found; it becomes false only when GetData
        /// reports missing or unreadable data.
        /// </summary>
        public bool Initialize(out String ErrorMessage, out bool ModelDatePresent)
        {
            ErrorMessage = "No encoder found";
            ModelDatePresent = true;

            FTDI.FT_STATUS status;
            uint numDevices = 0;
            FTDI.FT_DEVICE_INFO_NODE[] FTDI_Devices;
            // This is the default entry used when a device's type matches nothing in the list.
            FTDIResources.FT_DEVICE_TYPE _deviceType = FTDIResources.FT_DEVICE_TYPE_LIST[4];

            // The status of the count call is not checked; only a count of zero stops the search
            // here.
            status = FTDIDevice.GetNumberOfDevices(ref numDevices);
            if (numDevices == 0) { ErrorMessage = "No programming devices found"; return EncoderConnected; }

            FTDI_Devices = new FTDI.FT_DEVICE_INFO_NODE[numDevices];
            status = FTDIDevice.GetDeviceList(FTDI_Devices);
            if (status == FTDI.FT_STATUS.FT_OK)
            {
                
                for (uint i = 0; i < numDevices; i++)
                {
                    // Reset for every device so that a match found for an earlier device does not
                    // make a later one look MPSSE-capable.
                    _deviceType = FTDIResources.FT_DEVICE_TYPE_LIST[4];
                    foreach (var item in FTDIResources.FT_DEVICE_TYPE_LIST)
                    {
                        // Matching compares the enum name of the reported device type with
                        // FT_DEVICE_TYPE_NAME, so the table's names must spell the enum members
                        // exactly.
                        if (FTDI_Devices[i].Type.ToString().Equals(item.FT_DEVICE_TYPE_NAME))
                        {
                            _deviceType = item;
                            break;
                        }
                    }

                    if (_deviceType.MPSSE)
                    {
                        // ErrorMessage is overwritten for each adapter tried, so after a failed
                        // search it describes the last MPSSE adapter attempted.
                        EncoderConnected = FindEncoders(FTDI_Devices[i].SerialNumber, out ErrorMessage);
                        //Found an encoder/programmer. Stop looking since it does not support more than 1
                        if (EncoderConnected)
                        {
                            ModelDatePresent = GetData(out ErrorMessage);
                            break;
                        }
                    }

                }
            }
            
            return EncoderConnected;
        }

        /// <summary>
        /// Skips the listing and MPSSE type check and connects straight to the given serial number.
        /// FoundModelDate is true only when the encoder answered and GetData read every field.
        /// </summary>
        public bool Initialize(out String ErrorMessage, string FTDI_Serial_Number, out bool FoundModelDate)
        {
            ErrorMessage = "No encoder found";
            FoundModelDate = false;
            EncoderConnected = FindEncoders(FTDI_Serial_Number, out ErrorMessage);
            if (EncoderConnected)
                FoundModelDate = GetData(out ErrorMessage);
            return EncoderConnected;
        }

        /// <summary>
        /// Opens the adapter with up to four attempts, then polls the encoder with NOPs up to
        /// ConnectionAttemptsLimit + 1 times. The serial number is stored first so that every later
        /// reopen targets the same adapter.
        /// </summary>
        public bool FindEncoders(string FTDI_Serial_Number, out String ErrorMessage)
        {
            int connectionAttempt = 0;
            ErrorMessage = "";
            EncoderConnected = false;
            FTDISerialNumber = FTDI_Serial_Number;


            FTDI.FT_STATUS status;

            do
            {
                // A handle left open by an earlier attempt or adapter is closed before reopening.
                FTDIDevice.Close();
                //Connect using FTDI libraries
                status = OpenInitializeFTDIDevice(FTDISerialNumber);

                // Each attempt waits 500 ms, the successful one included. The post-increment in
                // the condition allows attempts with counter values 0, 1, 2 and 3, so the open
                // runs at most four times.
                Thread.Sleep(500);
            } while (status != FTDI.FT_STATUS.FT_OK && connectionAttempt++ < 3);
            // Reset so that the connection check loop gets its own full count of attempts.
            connectionAttempt = 0;
            if (status != FTDI.FT_STATUS.FT_OK)
            {
                EncoderConnected = false;
                ErrorMessage = "FTDI Error: " + status.ToString();
            }
            else 
            {
                do
                {
                    EncoderConnected = CheckConnection(out ErrorMessage);

                } while (connectionAttempt++ < EncoderResources.ELREVAN20.ConnectionAttemptsLimit && !EncoderConnected);
            }

            return EncoderConnected;
        }

        /// <summary>
        /// Rewrites only the resolution nibble and the direction bit in EEPROM, using a
        /// read-modify-write on each byte, while leaving the other bits as they are. Returns false
        /// with ErrorMessage set when calibration mode can't be entered or any FTDI step fails.
        /// </summary>
        public bool Program(out String ErrorMessage, Int32 resolution, Int32 direction)
        {
            bool success = false;
            ErrorMessage = "";

            FTDI.FT_STATUS FTDIstatus;
            String returnMsg;

            if(SetCalibMode(out ErrorMessage))
            {
                try
                {
                    // SetCalibMode skips its own open once the flag is set, and earlier Program or
                    // SetZero calls leave the handle closed. This reopen is what lets a second
                    // call reach the device.
                    if (!FTDIDevice.IsOpen)
                    {
                        FTDIstatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                        if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                            throw new FTDIResources.FTDIException(FTDIstatus);
                    }
                    
                    byte ByteToWrite, current_byte;
                    FTDIstatus = ReadEEPROM(EncoderResources.ELREVAN20.EEPROM_RESOLUTION, out ErrorMessage, out current_byte);
                    if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(FTDIstatus);

                    ByteToWrite = (byte)(current_byte & 0xF0); //Keep top nibble the same, mask low nibble
                    // Every entry whose resolution equals the request ORs its code into the low
                    // nibble; with no match the nibble stays 0. For example, 0xA7 with code 0x3
                    // becomes 0xA3.
                    foreach (var item in EncoderResources.ELREVAN20.Resolutions)
                        if (item.Resolution == resolution)
                        {
                            ByteToWrite |= item.EepromResolution;
                        }

                    FTDIstatus = WriteEEPROM(EncoderResources.ELREVAN20.EEPROM_RESOLUTION, out returnMsg, ByteToWrite);
                    if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(FTDIstatus);

                    FTDIstatus = ReadEEPROM(EncoderResources.ELREVAN20.EEPROM_CONTROL_DATA, out ErrorMessage, out current_byte);
                    if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(FTDIstatus);
                    // Bit 2 is cleared, then direction is shifted into it. With current byte 0x0D,
                    // direction 0 gives 0x09 and direction 1 gives 0x0D. A direction above 1 also
                    // sets higher bits, for example 2 sets bit 3.
                    ByteToWrite = (byte)((current_byte & ~0x04) | direction << 2);
                    FTDIstatus = WriteEEPROM(EncoderResources.ELREVAN20.EEPROM_CONTROL_DATA, out returnMsg, ByteToWrite);
                    if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(FTDIstatus);
                    success = true;
                }
                catch (Exception ex)
                {
                    success = false;
                    if (ex is FTDIResources.FTDIException)
                        ErrorMessage = "FTDI Error: " + ex.Message;
                    else
                        ErrorMessage = "Error with serial connection.";
                }
            }
            // The handle is closed on every path, including when calibration mode failed, so the
            // next EEPROM access must reopen it.
            FTDIDevice.Close();
            return success;
        }

        /// <summary>
        /// Opens the adapter by serial number and configures it for SPI in this order: transfer
        /// size, special characters, timeouts, bit mode, clock, then pin states. It returns the
        /// first status that is not FT_OK, which can leave the handle open after a successful open.
        /// </summary>
        private FTDI.FT_STATUS OpenInitializeFTDIDevice(string serialNumber)
        {
            FTDI.FT_STATUS FTDIstatus = FTDI.FT_STATUS.FT_OTHER_ERROR;


            FTDIstatus = FTDIDevice.OpenBySerialNumber(serialNumber);
            if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                return FTDIstatus;

            FTDIstatus = FTDIDevice.InTransferSize(EncoderResources.ELREVAN20.InTransferSize);
            if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                return FTDIstatus;

            FTDIstatus = FTDIDevice.SetCharacters(EncoderResources.ELREVAN20.EventChar, EncoderResources.ELREVAN20.EnableEventChar, EncoderResources.ELREVAN20.ErrorChar, EncoderResources.ELREVAN20.EnableErrorChar);
            if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                return FTDIstatus;

            FTDIstatus = FTDIDevice.SetTimeouts(EncoderResources.ELREVAN20.ReadTimeout, EncoderResources.ELREVAN20.WriteTimeout);
            if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                return FTDIstatus;

            FTDIstatus = FTDIDevice.SetBitMode(EncoderResources.ELREVAN20.FTDI_BIT_MASK_MODE, EncoderResources.ELREVAN20.FTDI_BIT_MODE);
            if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                return FTDIstatus;

            Thread.Sleep(50);
            FTDIstatus = SetSPIClock(EncoderResources.ELREVAN20.ClockRate);
            if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                return FTDIstatus;

            FTDIstatus = ConfigureSPIPins(FTDIResources.FTDIDefines.SPI_PIN_INITIAL_STATES, FTDIResources.FTDIDefines.SPI_PIN_MODES);
            if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                return FTDIstatus;

            return FTDIstatus;
        }

        /// <summary>
        /// Reads the revision, model, date code, GUI version, program date, resolution and
        /// direction bytes, one EEPROM read each (two for each date), in that order. The result is
        /// false when the model byte matches no entry, when the date code reads FFFF, or when any
        /// read throws. Model and date faults add to ErrorMessage, while an FTDI error replaces it.
        /// </summary>
        private bool GetData(out String ErrorMessage)
        {
            FTDI.FT_STATUS FTDIstatus = FTDI.FT_STATUS.FT_OTHER_ERROR;

            String returnMsg;
            String model_name = String.Empty;
            String date_code = String.Empty;
            String id_string = String.Empty;
            bool success = true;
            byte EEPROM_val = byte.MaxValue;

            ErrorMessage = "";
            // FFFF is set first so that a read failing before the date bytes leaves DateCode at
            // this value.
            DateCode = "FFFF";
            if (SetCalibMode(out returnMsg))
            {
                try
                {
                    // Reopens a handle that an earlier Program or SetZero closed, because
                    // SetCalibMode does not reopen once the flag is set.
                    if (!FTDIDevice.IsOpen)
                    {
                        FTDIstatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                        if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                            throw new FTDIResources.FTDIException(FTDIstatus);
                    }
                    FTDIstatus = ReadEEPROM(EncoderResources.ELREVAN20.EEPROM_REVISION, out returnMsg, out EEPROM_val);
                    if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(FTDIstatus);
                    // Each byte is shown as two uppercase hex digits, for example 0x1A gives "1A".
                    ProgrammedRevision = EEPROM_val.ToString("X2");

                    //ID String
                    FTDIstatus = ReadEEPROM(EncoderResources.ELREVAN20.EEPROM_MODEL, out returnMsg, out EEPROM_val);
                    if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(FTDIstatus);
                    // The model byte as hex text, for example 0x2B gives "2B", compared below
                    // without regard to case.
                    model_name = EEPROM_val.ToString("X2");

                    //If no match found, use ELREVAN203. An earlier match is cleared first.
                    ModelEEPROMClass = null;
                    foreach (var item in EncoderResources.ELREVANEncoderModelLookup)
                    {
                        if(item.MemoryValue.Equals(model_name, StringComparison.InvariantCultureIgnoreCase))
                        {
                            ModelEEPROMClass = item;
                            break;
                        }
                    }
                    
                    // No model matched the stored byte. The result is marked failed and the ELREVAN203
                    // entry is used so that Model and Resolution still have a value.
                    if(ModelEEPROMClass == null)
                    {
                        success = false;
                        ErrorMessage += "EEPROM data missing. ";
                        foreach (var item in EncoderResources.ELREVANEncoderModelLookup)
                        {
                            if (item.Model.Equals("ELREVAN203", StringComparison.InvariantCultureIgnoreCase))
                            {
                                ModelEEPROMClass = item;
                                break;
                            }
                        }
                    }

                    //Datecode
                    FTDIstatus = ReadEEPROM(EncoderResources.ELREVAN20.EEPROM_DATE_HI, out returnMsg, out EEPROM_val);
                    if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(FTDIstatus);
                    // The high byte comes first, so 0x12 then 0x05 gives "1205".
                    date_code = EEPROM_val.ToString("X2");

                    FTDIstatus = ReadEEPROM(EncoderResources.ELREVAN20.EEPROM_DATE_LO, out returnMsg, out EEPROM_val);
                    if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(FTDIstatus);
                    date_code += EEPROM_val.ToString("X2");
                    DateCode = EncoderResources.NormalizeStringResponse(date_code);
                    if(DateCode.Equals("FFFF", StringComparison.InvariantCultureIgnoreCase))
                    {
                        success = false;
                        ErrorMessage += "Datecode missing. ";
                        DateCode = "0000";
                    }

                    //GUI Version
                    FTDIstatus = ReadEEPROM(EncoderResources.ELREVAN20.EEPROM_GUI_VERSION, out returnMsg, out EEPROM_val);
                    if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(FTDIstatus);
                    GUIVersion = EEPROM_val.ToString("X2");

                    //Program Date
                    FTDIstatus = ReadEEPROM(EncoderResources.ELREVAN20.EEPROM_PRGRM_HI, out returnMsg, out EEPROM_val);
                    if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(FTDIstatus);
                    date_code = EEPROM_val.ToString("X2");

                    FTDIstatus = ReadEEPROM(EncoderResources.ELREVAN20.EEPROM_PRGRM_LO, out returnMsg, out EEPROM_val);
                    if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(FTDIstatus);
                    date_code += EEPROM_val.ToString("X2");
                    // The same high-then-low hex text is decoded into a DateTime; the decode's own
                    // message is discarded.
                    ProgramDate = EncoderResources.DecodeDateString(date_code, out returnMsg);

                    //Resolution
                    FTDIstatus = ReadEEPROM(EncoderResources.ELREVAN20.EEPROM_RESOLUTION, out returnMsg, out EEPROM_val);
                    if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(FTDIstatus);
                    // Only the low nibble identifies the resolution. If several entries match, the
                    // last one wins; with no match, QuadResolution keeps its previous value.
                    foreach (var item in EncoderResources.ELREVAN20.Resolutions)
                    {
                        if ((EEPROM_val & 0x0F) == item.EepromResolution)
                            QuadResolution = item.Resolution;
                    }
                    
                    //Direction
                    FTDIstatus = ReadEEPROM(EncoderResources.ELREVAN20.EEPROM_CONTROL_DATA, out returnMsg, out EEPROM_val);
                    if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(FTDIstatus);
                    Direction = (EEPROM_val & 0x04) >> 2;
                }
                catch(Exception ex)
                {
                    success = false;
                    if (ex is FTDIResources.FTDIException)
                        ErrorMessage = "FTDI Error: " + ex.Message;
                    else
                        ErrorMessage = "Error with serial connection.";
                }
            }
            return success;
        }
        #region FTDI
        
        /// <summary>
        /// Writes the whole buffer, then reads only when bytesToRead is nonzero. The receive buffer
        /// holds one byte, so callers pass 0 or 1. BytesTransferred ends as the read count after a
        /// read, or as the write count otherwise.
        /// </summary>
        private FTDI.FT_STATUS TransmitToFTDI(byte[] sendBuffer, out uint BytesTransferred, uint bytesToRead, out byte[] buffer)
        {
            FTDI.FT_STATUS FTDIstatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            buffer = new byte[1];
            BytesTransferred = 0;

            FTDIstatus = FTDIDevice.Write(sendBuffer, sendBuffer.Length, ref BytesTransferred);

            if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                return FTDIstatus;

            if (FTDIstatus == FTDI.FT_STATUS.FT_OK && bytesToRead != 0)
            {
                FTDIstatus = FTDIDevice.Read(buffer, bytesToRead, ref BytesTransferred);

            }

            
            return FTDIstatus;
        }

        /// <summary>
        /// Sends the MPSSE set-low-byte command of opcode, pin values and pin directions. Active
        /// selects the SPI_CS_LO pin state, and inactive selects SPI_CS_HI.
        /// </summary>
        private FTDI.FT_STATUS ChipSelect(bool Active)
        {
            byte[] transmitBuffer = new byte[3];
            transmitBuffer[0] = FTDIResources.FTDIDefines.MPSSE_CMD_SET_DATA_BITS_LOWBYTE;
            transmitBuffer[1] = Active ? FTDIResources.FTDIDefines.SPI_CS_LO : FTDIResources.FTDIDefines.SPI_CS_HI;
            transmitBuffer[2] = FTDIResources.FTDIDefines.SPI_PIN_MODES;
            return TransmitToFTDI(transmitBuffer, out _, 0, out _);
        }

        /// <summary>
        /// Sets spi clock frequency
        /// </summary>
        /// <param name="Frequency"></param>
        /// <returns></returns>
        private FTDI.FT_STATUS SetSPIClock(int Frequency)
        {
            FTDI.FT_STATUS FTDIstatus  = FTDI.FT_STATUS.FT_OTHER_ERROR;

            ushort byte_to_send = CalculateFrequencyByte(Frequency);

            byte[] buffer = new byte[1];

            buffer[0] = FTDIResources.FTDIDefines.SPI_CLK_DIV_DISABLE;
            FTDIstatus = TransmitToFTDI(buffer, out _, 0, out _);
            if (FTDIstatus == FTDI.FT_STATUS.FT_OK)
            {
                buffer = new byte[3];
                buffer[0] = FTDIResources.FTDIDefines.MPSSE_SET_CLOCK_FREQUENCY_CMD;
                buffer[1] = (byte)(byte_to_send & 0xFF);
                // The high half goes second. A divisor of 299 (0x012B) is sent as 0x2B then 0x01.
                buffer[2] = (byte)(byte_to_send >> 8);
                FTDIstatus = TransmitToFTDI(buffer, out _, 0, out _);
            }

            return FTDIstatus;
        }

        /// <summary>
        /// Integer division truncates, so 1 MHz gives 29, while 7 MHz gives 30000000 / 7000000 = 4,
        /// minus 1 = 3, which runs at 7.5 MHz. Zero throws DivideByZeroException. Above 30 MHz the
        /// quotient is 0 and the unchecked cast of -1 gives 65535.
        /// </summary>
        private ushort CalculateFrequencyByte(int Frequency)
        {
            ushort ByteToSend = (ushort)((30000000 / Frequency) - 1);
            return ByteToSend;
        }

        /// <summary>
        /// Sends one set-low-byte command using the FTDIDefines initial states and modes.
        /// </summary>
        private FTDI.FT_STATUS ConfigureSPIPins(byte pinStates, byte pinModes)
        {
            FTDI.FT_STATUS FTDIstatus = FTDI.FT_STATUS.FT_OTHER_ERROR;

            byte[] buffer = new byte[3];
            buffer[0] = FTDIResources.FTDIDefines.MPSSE_CMD_SET_DATA_BITS_LOWBYTE;
            buffer[1] = FTDIResources.FTDIDefines.SPI_PIN_INITIAL_STATES;
            buffer[2] = FTDIResources.FTDIDefines.SPI_PIN_MODES;
            FTDIstatus = TransmitToFTDI(buffer, out _, 0, out _);

            return FTDIstatus;
        }
        #endregion //FTDI

        /// <summary>
        /// Enters the encoder's calibration mode by sending INIT_CAL_MODE and then a NOP; the
        /// replies to these bytes are not checked. Once the flag is true, later calls return true
        /// at once without opening the handle or sending anything.
        /// </summary>
        private bool SetCalibMode(out String ErrorMessage)
        {
            FTDI.FT_STATUS FTDIstatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            byte[] Response = null;
            ErrorMessage = "";

            if (!_inCalibMode)
            {
                try
                {
                    if(!FTDIDevice.IsOpen)
                    {
                        FTDIstatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                        if(FTDIstatus != FTDI.FT_STATUS.FT_OK)
                            throw new FTDIResources.FTDIException(FTDIstatus);
                    }

                    FTDIstatus = FTDI_WriteRead(EncoderResources.ELREVAN20.INIT_CAL_MODE, ref Response);
                    if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(FTDIstatus);
                    FTDIstatus = FTDI_WriteRead(EncoderResources.ELREVAN20.NOP_A5, ref Response);
                    if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(FTDIstatus);

                    _inCalibMode = true;
                }
                catch(Exception ex)
                {
                    _inCalibMode = false;
                    if (ex is FTDIResources.FTDIException)
                        ErrorMessage = "FTDI Error: " + ex.Message;
                    else
                        ErrorMessage = ex.Message;
                }
            }
            return _inCalibMode;
        }

        /// <summary>
        /// Performs one full-duplex SPI byte: select, write the data command, clock out DataToWrite
        /// while reading one byte back, then deselect. The byte read back is what the encoder
        /// shifted out during this transfer, so a reply to a command only shows up on later
        /// transfers.
        /// </summary>
        private FTDI.FT_STATUS FTDI_WriteRead(byte DataToWrite, ref byte[] Response)
        {
            FTDI.FT_STATUS FTDIstatus = FTDI.FT_STATUS.FT_OTHER_ERROR;

            byte[] Command_Buffer = new byte[3];
            byte[] Data_Buffer = { DataToWrite };
            byte[] ReturnBuffer = new byte[100];
            UInt32 ByteCount = 0;

            ChipSelect(true);

            // The two length bytes after the opcode follow the MPSSE rule of count minus one, low
            // byte first, so 0x0000 means one byte.
            Command_Buffer[0] = FTDIResources.FTDIDefines.MPSSE_CMD_DATA_BYTES_IN_POS_OUT_NEG_EDGE;
            Command_Buffer[1] = 0x00; //Send 1 byte
            Command_Buffer[2] = 0x00; //Send 1 byte

            // If this write fails, the method returns with chip select still active and Response
            // unchanged.
            FTDIstatus = TransmitToFTDI(Command_Buffer, out ByteCount, 0, out ReturnBuffer);
            if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                return FTDIstatus;

            //Send command
            FTDIstatus = TransmitToFTDI(Data_Buffer, out ByteCount, 1, out ReturnBuffer);
            // Response is replaced by the one-byte array from TransmitToFTDI.
            Response = ReturnBuffer;

            ChipSelect(false);
            return FTDIstatus;
        }

        /// <summary>
        /// Sends each ASCII byte of the text as its own chip-select framed transfer and stops at
        /// the first status that is not FT_OK. An empty string sends nothing and returns
        /// FT_OTHER_ERROR.
        /// </summary>
        private FTDI.FT_STATUS FTDI_WriteRead(string DataToWrite, ref string Response)
        {
            FTDI.FT_STATUS FTDIstatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            byte[] byteResponse = null;
            byte[] bytesToWrite = System.Text.Encoding.ASCII.GetBytes(DataToWrite);
            string ReturnValue = null;

            //Send command
            foreach (byte b in bytesToWrite)
            {
                FTDIstatus = FTDI_WriteRead(b, ref byteResponse);
                if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                    return FTDIstatus;

                ReturnValue += System.Text.Encoding.ASCII.GetString(byteResponse);

                if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                {
                    break;
                }
            }

            return FTDIstatus;
        }


        /// <summary>
        /// Protocol: send EEPROM_RD, then the address, then 0x01. After that, poll with NOPs until
        /// the encoder echoes EEPROM_RD, and send one more NOP whose reply is the stored byte. The
        /// result of SetCalibMode is ignored here, so a failed entry shows up only as a missing
        /// echo or an FTDI error.
        /// </summary>
        private FTDI.FT_STATUS ReadEEPROM(byte location, out String ErrorMessage, out byte memoryValue)
        {
            FTDI.FT_STATUS FTDIstatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            byte[] Response = null;
            ErrorMessage = String.Empty;
            int timeout = 0;
            memoryValue = byte.MaxValue;
            
            SetCalibMode(out _);

            //Send read EEPROM
            FTDIstatus = FTDI_WriteRead(EncoderResources.ELREVAN20.EEPROM_RD, ref Response);
            
            if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                return FTDIstatus;

            //Send EEPROM location
            FTDIstatus = FTDI_WriteRead(location, ref Response);
            if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                return FTDIstatus;

            //Send 2nd NOP
            FTDIstatus = FTDI_WriteRead((byte)0x01, ref Response);
            if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                return FTDIstatus;
            // Poll count trace: an echo on the first poll leaves timeout at 0, because the &&
            // stops the increment. With no echo, polls run with timeout 0 through 50, and the last
            // failed check moves it to 51, so at most 51 polls are made.
            do
            {
                FTDIstatus = FTDI_WriteRead(EncoderResources.ELREVAN20.NOP_A5, ref Response);
                if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                    return FTDIstatus;
            } while(Response[0] != EncoderResources.ELREVAN20.EEPROM_RD && timeout++ < 50);
            // The extra NOP that clocks the data out is sent only when the echo was seen, on the
            // last poll too. Without the echo the read fails and memoryValue stays byte.MaxValue.
            if(timeout <= 50)
            {
                //Send 3rd NOP to echo data back
                FTDIstatus = FTDI_WriteRead(EncoderResources.ELREVAN20.NOP_A5, ref Response);
                if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                    return FTDIstatus;
            }
            else
                return FTDI.FT_STATUS.FT_EEPROM_READ_FAILED;
            
            // Callers should check the returned status.
            memoryValue = Response[0];
            return FTDIstatus;
        }

        /// <summary>
        /// Returns true only when a NOP comes back as NOP_RESPONSE. A wrong reply byte gives false
        /// with an empty message; only an FTDI failure sets ErrorMessage.
        /// </summary>
        public bool CheckConnection(out String ErrorMessage)
        {
            FTDI.FT_STATUS FTDIstatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            bool connected = false;
            ErrorMessage = "";

            FTDIstatus = CheckConnectionFTDI(out connected);

            if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                ErrorMessage = "FTDI error: " + FTDIstatus;

            return connected;
        }

        private FTDI.FT_STATUS CheckConnectionFTDI(out bool connected)
        {
            FTDI.FT_STATUS FTDIstatus = FTDI.FT_STATUS.FT_OTHER_ERROR;

            byte[] Response = null;

            connected = false;

            //Send Nop
            FTDIstatus = FTDI_WriteRead(EncoderResources.ELREVAN20.NOP_A5, ref Response);
            if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                return FTDIstatus;

            if (Response[0] == EncoderResources.ELREVAN20.NOP_RESPONSE)
                connected = true;

            return FTDIstatus;
        }

        /// <summary>
        /// Sends RD_POS, polls with NOPs for its echo, then clocks out the high byte and the low
        /// byte. For example, 0x12 then 0x34 gives 0x1234 = 4660, so values range from 0 to 65535.
        /// If the echo never arrives, position stays -1 and the status is still FT_OK.
        /// </summary>
        private FTDI.FT_STATUS GetPositionFTDI(out Int32 position)
        {
            FTDI.FT_STATUS FTDIstatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            int timeout = 0;
            byte[] Response = null;
            position = -1;

            //Send command to read position
            FTDIstatus = FTDI_WriteRead(EncoderResources.ELREVAN20.RD_POS, ref Response);
            if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                return FTDIstatus;

            //Get reply first because encoder must first wait for sensor reading to settle, then reports back
            do
            {
                FTDIstatus = FTDI_WriteRead(EncoderResources.ELREVAN20.NOP_A5, ref Response);
                if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                    return FTDIstatus;
            } while (Response[0] != EncoderResources.ELREVAN20.RD_POS && timeout++ < 50);

            //Read position, also when the echo came on the last poll
            if (timeout <= 50)
            {
                FTDIstatus = FTDI_WriteRead(EncoderResources.ELREVAN20.NOP_A5, ref Response);
                if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                    return FTDIstatus;

                position = Response[0];

                FTDIstatus = FTDI_WriteRead(EncoderResources.ELREVAN20.NOP_A5, ref Response);
                if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                    return FTDIstatus;

                position = (Int32)(((UInt32)position << 8) | Response[0]);
            }

            return FTDIstatus;
        }

        /// <summary>
        /// Returns -1 after an FTDI error or a missing echo, but sets ErrorMessage only for the
        /// FTDI error. It uses the handle in whatever state it was left, because nothing on this
        /// path opens it.
        /// </summary>
        public Int32 GetPosition(out String ErrorMessage)
        {
            FTDI.FT_STATUS FTDIstatus = FTDI.FT_STATUS.FT_OTHER_ERROR;

            Int32 _encoder_read = -1;
            ErrorMessage = "";
            FTDIstatus = GetPositionFTDI(out _encoder_read);

            if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                ErrorMessage = "FTDI error: " + FTDIstatus;

            return _encoder_read;
        }

        /// <summary>
        /// Sends EEPROM_WR, the address and the new value, then polls with NOPs for the EEPROM_WR
        /// echo. No data byte is read back, and the poll count follows the same rule as in
        /// ReadEEPROM.
        /// </summary>
        private FTDI.FT_STATUS WriteEEPROM(byte location, out String ErrorMessage, byte memoryValue)
        {
            FTDI.FT_STATUS FTDIstatus = FTDI.FT_STATUS.FT_OTHER_ERROR;

            byte[] Response = null;
            ErrorMessage = String.Empty;
            int timeout = 0;

            SetCalibMode(out _);

            //Send write EEPROM
            FTDIstatus = FTDI_WriteRead(EncoderResources.ELREVAN20.EEPROM_WR, ref Response);
            if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                return FTDIstatus;

            //Send EEPROM location
            FTDIstatus = FTDI_WriteRead(location, ref Response);
            if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                return FTDIstatus;

            //Send new EEPROM location data
            FTDIstatus = FTDI_WriteRead(memoryValue, ref Response);
            if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                return FTDIstatus;

            //Wait for response ready
            do
            {
                FTDIstatus = FTDI_WriteRead(EncoderResources.ELREVAN20.NOP_A5, ref Response);
                if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                    return FTDIstatus;
            } while (Response[0] != EncoderResources.ELREVAN20.EEPROM_WR && timeout++ < 50);
            // A write the encoder never acknowledged fails.
            if (timeout > 50)
                return FTDI.FT_STATUS.FT_EEPROM_WRITE_FAILED;

            return FTDIstatus;
        }

        public bool SetEEPROM(out String ErrorMessage, string GUI_ID, string model)
        {
            ErrorMessage = "Not implemented";
            return false;
        }

        /// <summary>
        /// Sends SET_ZERO_POINT and then polls for the same EEPROM_WR echo that WriteEEPROM waits
        /// for, with at most 51 polls.
        /// </summary>
        private FTDI.FT_STATUS SetZeroFTDI(out bool pass)
        {
            FTDI.FT_STATUS FTDIstatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            int timeout = 0;
            byte[] Response = null;

            pass = false;
            FTDIstatus = FTDI_WriteRead(EncoderResources.ELREVAN20.SET_ZERO_POINT, ref Response);
            if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                return FTDIstatus;

            do
            {
                FTDIstatus = FTDI_WriteRead(EncoderResources.ELREVAN20.NOP_A5, ref Response);
                if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                    return FTDIstatus;
            } while (Response[0] != EncoderResources.ELREVAN20.EEPROM_WR && timeout++ < 50);

            // Success needs the echo itself, which may come on the last poll.
            if (timeout <= 50 && Response[0] == EncoderResources.ELREVAN20.EEPROM_WR)
                pass = true;

            return FTDIstatus;
        }

        /// <summary>
        /// pass_response being false with an empty ErrorMessage means the encoder never echoed,
        /// while an FTDI failure fills in the message. The handle is closed afterwards whatever the
        /// outcome.
        /// </summary>
        public bool SetZero(out String ErrorMessage)
        {
            FTDI.FT_STATUS FTDIstatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            ErrorMessage = "";

            bool pass_response = false;

            FTDIstatus = SetZeroFTDI(out pass_response);

            if (FTDIstatus != FTDI.FT_STATUS.FT_OK)
                ErrorMessage = "FTDI error: " + FTDIstatus;

            FTDIDevice.Close();

            return pass_response;
        }

        public bool ResetEncoder(out String ErrorMessage)
        {
            ErrorMessage = "Not implemented";
            return false;
        }

        /// <summary>
        /// Closes the shared handle; _inCalibMode is left as it is.
        /// </summary>
        public void Dispose()
        {
            FTDIDevice.Close();
        }

    }
}
