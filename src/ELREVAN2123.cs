using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Globalization;

using FTD2XX_NET;

namespace PriveTix
{
    public class ELREVAN2123 : IAMTEncoder, IDisposable
    {
        /// <summary>
        /// True once SetCalibMode has sent the calibration commands; while it is set SetCalibMode
        /// skips them, so every path that resets the encoder (ResetEncoder, SetZero, a failed ID
        /// check in FindEncoders) must clear it or later EEPROM commands would go to an encoder
        /// outside calibration mode.
        /// </summary>
        private bool _inCalibMode;
        private FTDI FTDIDevice;
        /// <summary>
        /// Raw 14-bit zero point read from the encoder's EEPROM by GetData; GetPosition subtracts
        /// it from each raw reading and SetZero adds it back to rebuild the raw position before
        /// comparing with the newly stored zero.
        /// </summary>
        private int ZeroOffset;
        /// <summary>
        /// Static, so it is shared by all instances: Program clears it while the bootloader owns
        /// the port, which makes CheckConnection on any instance return false without touching its
        /// device; constructing any instance sets it back to true.
        /// </summary>
        private static bool AllowSerialSemaphore;

        public string ProgrammedRevision { get; private set; }
        /// <summary>
        /// Model alone tolerates a missing model entry and gives an empty string; Protocol,
        /// DeviceVariation, Resolution, EncoderType and FileVersion read ModelEEPROMClass directly,
        /// so they need a model entry from GetData or SetEEPROM first.
        /// </summary>
        public string Model
        {
            get
            {
                return this.ModelEEPROMClass == null ? String.Empty : this.ModelEEPROMClass.Model;
            }
        }
        public string Protocol
        {
            get
            {
                return this.ModelEEPROMClass.Protocol;
            }
        }
        public string DeviceVariation
        {
            get
            {
                return this.ModelEEPROMClass.DeviceVariation;
            }
        }
        /// <summary>
        /// A value of 12 makes GetPosition drop the two low bits of the 14-bit reading, giving 0 to
        /// 4095 instead of 0 to 16383.
        /// </summary>
        public int Resolution
        {
            get
            {
                return this.ModelEEPROMClass.AbsResolution;
            }
        }
        /// <summary>
        /// Filled by GetData only for device variations "05" and "06"; for other models it stays 0
        /// or keeps a value from an earlier read.
        /// </summary>
        public int Datarate { get; private set; }

        public string EncoderType 
        { 
            get
            {
                return this.ModelEEPROMClass.EncoderType;
            }
        }
        public string DateCode { get; private set; }
        public string Factory { get; private set; }
        public DateTime ProgramDate { get; private set; }
        public string GUIVersion { get; private set; }

        public bool EncoderConnected { get; private set; }

        public EncoderResources.ModelEEPROMClass ModelEEPROMClass { get; private set; }

        public string ComPort { get; private set; }
        public string FTDISerialNumber { get; private set; }

        /// <summary>
        /// Each read decrypts and scans the model's default hex file through GetFileRevision, so it
        /// costs file I/O every time and drops the error message; a missing file gives "00".
        /// </summary>
        public string FileVersion { 
            get {
                string ErrMsg;
                return ELREVAN2123.GetFileRevision(out ErrMsg, this.ModelEEPROMClass.DefaultHexFile);
            }
        }

        /// <summary>
        /// Set by GetData when the revision in the model's hex file is numerically higher than the
        /// revision read from the encoder.
        /// </summary>
        public bool UpdateAvailable { get; private set; }

        /// <summary>
        /// Read back by GetData only for encoder type "B0"; Program without an address passes it on
        /// so a reflash keeps the same address.
        /// </summary>
        public string RS485Address { get; private set; } // This is set when you programmed

        public ELREVAN2123() 
        {
            InitializeAllVariables();
        }

        /// <summary>
        /// Gives properties read before any GetData defined values ("0000" date code, empty
        /// strings, zero datarate) and creates the FTDI wrapper that later methods open and close;
        /// it also sets the shared static flag back to true, which affects every other instance.
        /// </summary>
        private void InitializeAllVariables()
        {
            this.DateCode = "0000";
            this.ProgrammedRevision = String.Empty;
            this.GUIVersion = String.Empty;
            this._inCalibMode = false;

            this.ComPort = System.String.Empty;
            this.FTDIDevice = new FTDI();

            this.RS485Address = System.String.Empty;

            this.EncoderConnected = false;
            this.UpdateAvailable = false;
            ELREVAN2123.AllowSerialSemaphore = true;

            this.Datarate = 0;
        }

        /// <summary>
        /// Scans every attached FTDI device and probes the suitable ones one by one until an
        /// encoder answers; ModelDatePresent is GetData's result, false when the model code or date
        /// code was missing or a read failed. With no devices it reports "No programming devices
        /// found"; when the device list cannot be read it returns false with the default "No
        /// encoder found".
        /// </summary>
        public bool Initialize(out string ErrorMessage, out bool ModelDatePresent)
        {
            ErrorMessage = "No encoder found";
            ModelDatePresent = false;

            FTDI.FT_STATUS ftdiStatus;
            UInt32 DeviceCount = 0;
            FTDI.FT_DEVICE_INFO_NODE[] deviceArray;

            // Fallback entry used when a device's type matches no name in the list. It is reset
            // for each device, so an unmatched device is not judged by the last match found.
            FTDIResources.FT_DEVICE_TYPE testDevice = FTDIResources.FT_DEVICE_TYPE_LIST[4];

            // Only the count decides here; the status of this call is not checked, but the list
            // read below is.
            ftdiStatus = FTDIDevice.GetNumberOfDevices(ref DeviceCount);
            if (DeviceCount == 0)
            {
                ErrorMessage = "No programming devices found";
                return this.EncoderConnected;
            }

            deviceArray = new FTDI.FT_DEVICE_INFO_NODE[DeviceCount];
            ftdiStatus = FTDIDevice.GetDeviceList(deviceArray);

            if (ftdiStatus == FTDI.FT_STATUS.FT_OK)
            {
                for (uint i = 0; i < DeviceCount; i++)
                {
                    testDevice = FTDIResources.FT_DEVICE_TYPE_LIST[4];
                    foreach (FTDIResources.FT_DEVICE_TYPE dt in FTDIResources.FT_DEVICE_TYPE_LIST)
                    {
                        if (deviceArray[i].Type.ToString().Equals(dt.FT_DEVICE_TYPE_NAME))
                        {
                            testDevice = dt;
                            break;
                        }
                    }
                    // Only devices whose matched type entry is UART and not MPSSE are probed;
                    // FindEncoders stores each probed serial number, so after a success the
                    // instance stays bound to that device.
                    if (testDevice.UART && !testDevice.MPSSE)
                    {
                        this.EncoderConnected = FindEncoders(deviceArray[i].SerialNumber, out ErrorMessage);
                        if (this.EncoderConnected)
                        {
                            // GetData runs only for the first device that answers, and the break
                            // ends the scan there.
                            ModelDatePresent = this.GetData(out ErrorMessage);
                            break;
                        }
                    }
                }
            }
            return this.EncoderConnected;
        }

        /// <summary>
        /// Same as the scanning overload but for one known serial number, skipping the device list
        /// and the type check.
        /// </summary>
        public bool Initialize(out string ErrorMessage, string FTDI_Serial_Number, out bool FoundModelDate)
        {
            ErrorMessage = "No encoder found";
            FoundModelDate = false;

            this.EncoderConnected = FindEncoders(FTDI_Serial_Number, out ErrorMessage);

            if (this.EncoderConnected) FoundModelDate = this.GetData(out ErrorMessage);

            return this.EncoderConnected;
        }

        /// <summary>
        /// Binds the instance to the given serial number, opens that device, records its COM port,
        /// and then repeatedly enters calibration mode and asks for the device ID until the
        /// normalized reply equals DeviceID. EncoderConnected holds the outcome and is also
        /// returned.
        /// </summary>
        public bool FindEncoders(string FTDI_Serial_Number, out string ErrorMessage)
        {
            String Response;
            String COMport = String.Empty;
            FTDI.FT_STATUS ftdiStatus;
            int retry = 0;

            ErrorMessage = "";
            this.EncoderConnected = false;
            this.FTDISerialNumber = FTDI_Serial_Number;

            ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            // retry++ < 3 allows at most three open attempts; each waits 500 ms, and a failed one
            // cycles the port before the next try.
            while (ftdiStatus != FTDI.FT_STATUS.FT_OK && retry++ < 3)
            {
                ftdiStatus = OpenInitializeFTDIDevice(this.FTDISerialNumber);
                Thread.Sleep(500);

                if (ftdiStatus != FTDI.FT_STATUS.FT_OK)
                    FTDIDevice.CyclePort();
            }

            // The counter is reused for the identification loop below.
            retry = 0;

            if (ftdiStatus != FTDI.FT_STATUS.FT_OK)
            {
                this.EncoderConnected = false;
                ErrorMessage = "FTDI Error: " + ftdiStatus.ToString();
                FTDIDevice.Close();
                return this.EncoderConnected;
            }


            // The port name is copied into ComPort before the same local variable is reused as the
            // reply buffer for the device-ID query, so ComPort keeps the name.
            ftdiStatus = FTDIDevice.GetCOMPort(out COMport);
            this.ComPort = COMport;
            // The body runs once and repeats while retry++ < ConnectionAttemptsLimit, so with a
            // limit of 3 it runs at most 4 times; it stops early once the ID matches.
            do
            {
                // Check to see if we can talk to this Encoder.
                // If we can, then make sure we are in program mode

                if (SetCalibMode(out Response))
                {
                    ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN2123.EEPROM.EE_dev, ref COMport);
                    // A mismatched ID closes the port and clears _inCalibMode, so the next pass
                    // reopens it and SetCalibMode sends its commands again instead of returning
                    // early.
                    if (EncoderResources.NormalizeStringResponse(COMport).Equals(EncoderResources.ELREVAN2123.DeviceID))
                        this.EncoderConnected = true;
                    else
                    {
                        if (FTDIDevice.IsOpen)
                        {
                            FTDIDevice.Close();
                            System.Threading.Thread.Sleep(EncoderResources.ELREVAN2123.DefaultSleepTime);
                        }
                        this._inCalibMode = false;
                    }
                }
                else
                {
                    // When calibration mode cannot be set the port is closed so the next pass
                    // starts from a fresh open; ErrorMessage keeps the last failure's text.
                    if (FTDIDevice.IsOpen)
                    {
                        FTDIDevice.Close();
                        System.Threading.Thread.Sleep(EncoderResources.ELREVAN2123.DefaultSleepTime);
                    }
                    ErrorMessage = "Problem setting calibration mode.\n" + Response;
                }

            } while (retry++ < EncoderResources.ELREVAN2123.ConnectionAttemptsLimit && !this.EncoderConnected);

            return this.EncoderConnected;
        }

        /// <summary>
        /// Probes the encoder by sending Term_mode and expecting exactly Return_Line back, compared
        /// case-insensitively; any other reply closes the port and reports false. It sets
        /// EncoderConnected as a side effect, so a failed probe makes ResetEncoder, GetPosition,
        /// GetTurns and SetZero skip the device afterwards. While the static flag is cleared it
        /// returns false with an empty message and status FT_OTHER_ERROR without touching the port.
        /// </summary>
        private bool CheckConnection(out string ErrorMessage, out FTDI.FT_STATUS _ftdiStatus)
        {
            _ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            String Response = String.Empty;
            this.EncoderConnected = false;

            ErrorMessage = "";

            if (ELREVAN2123.AllowSerialSemaphore)
            {
                try
                {
                    if (!FTDIDevice.IsOpen)
                    {
                        _ftdiStatus = OpenInitializeFTDIDevice(this.FTDISerialNumber);
                        // This throws a plain Exception rather than an FTDIException, so an open
                        // failure is reported as "Error with serial connection." and the FTDI
                        // status survives only in _ftdiStatus.
                        if (_ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new Exception();
                    }

                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN2123.EEPROM.Term_mode, ref Response);

                    if (Response.Equals(EncoderResources.ELREVAN2123.EEPROM.Return_Line, StringComparison.InvariantCultureIgnoreCase))
                        this.EncoderConnected = true;
                    else
                    {
                        this.EncoderConnected = false;
                        _ftdiStatus = FTDIDevice.Close();
                    }
                }
                catch (System.Exception ex)
                {
                    this.EncoderConnected = false;
                    FTDIDevice.Close();
                    if (ex is FTDIResources.FTDIException)
                        ErrorMessage = "FTDI Error: " + ex.Message;
                    else
                        ErrorMessage = "Error with serial connection.";
                }
            }

            return this.EncoderConnected;
        }

        /// <summary>
        /// Public form that drops the FTDI status.
        /// </summary>
        public bool CheckConnection(out string ErrorMessage)
        {
            FTDI.FT_STATUS _ftdiStatus;
            return CheckConnection(out ErrorMessage, out _ftdiStatus);
        }

        /// <summary>
        /// Enters calibration mode and reads the EEPROM fields one command at a time, filling the
        /// public properties and ZeroOffset; each exchange's status is checked and a failure throws
        /// into the catch, which closes the port. A missing model code or date code makes the
        /// result false while the remaining fields are still read, so callers get data even on a
        /// false return.
        /// </summary>
        private Boolean GetData(out string ErrorMessage)
        {
            FTDI.FT_STATUS _ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            string calibMessage;
            string Response = String.Empty;
            string DeviceVariation = String.Empty;
            string message = String.Empty;
            bool Completed = true;

            ErrorMessage = "";
            // Preset to "FFFF", the value the missing-date check below looks for, so it stays that
            // way if reading stops before the date code.
            this.DateCode = "FFFF";

            if (this.SetCalibMode(out calibMessage))
            {
                try
                {
                    if (!FTDIDevice.IsOpen)
                    {
                        _ftdiStatus = OpenInitializeFTDIDevice(this.FTDISerialNumber);
                        if (_ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(_ftdiStatus);
                    }

                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN2123.EEPROM.EE_rev, ref Response);
                    if (_ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(_ftdiStatus);
                    // Kept as hex text; it is parsed as hex for the update check below and
                    // compared with 0x0F by the Program overload that chooses the RS485 address.
                    this.ProgrammedRevision = EncoderResources.NormalizeStringResponse(Response);

                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN2123.EEPROM.EE_get_model, ref Response);
                    if (_ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(_ftdiStatus);
                    Response = EncoderResources.NormalizeStringResponse(Response);

                    // Looks for the model by the code stored in EEPROM. An earlier match is cleared
                    // first, so if nothing matches the fallback below runs.
                    this.ModelEEPROMClass = null;
                    // The first entry whose memory code matches the reply, ignoring case, is
                    // taken.
                    foreach (EncoderResources.ModelEEPROMClass entry in EncoderResources.ELREVANEncoderModelLookup)
                    {
                        if (entry.MemoryValue.Equals(Response, StringComparison.InvariantCultureIgnoreCase))
                        {
                            this.ModelEEPROMClass = entry;
                            break;
                        }
                    }

                    if (this.ModelEEPROMClass == null)
                    {
                        // Gotta find model the hard way....
                        Completed = false;
                        ErrorMessage += "EEPROM data missing. ";

                        // Completed is already false on this path, so a model found by protocol
                        // and variation still reports incomplete data; the revision only chooses
                        // which protocol read command is sent.
                        if (ProgrammedRevision.Equals("10") ||
                            ProgrammedRevision.Equals("0A") ||
                            ProgrammedRevision.Equals("0B") ||
                            ProgrammedRevision.Equals("0C") ||
                            ProgrammedRevision.Equals("0D"))
                        {
                            // Relay 10,0A,0B,0C,0D don't have protocol setting in eeprom
                            _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN2123.EEPROM.EE_protocol_old, ref Response);
                        }
                        else
                            _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN2123.EEPROM.EE_protocol_new, ref Response);

                        if (_ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(_ftdiStatus);
                        Response = EncoderResources.NormalizeStringResponse(Response);

                        _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN2123.EEPROM.EE_device_variation, ref DeviceVariation);
                        if (_ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(_ftdiStatus);
                        DeviceVariation = EncoderResources.NormalizeStringResponse(DeviceVariation);

                        // The fallback needs both protocol and device variation to match, ignoring
                        // case; the first such entry wins.
                        foreach (EncoderResources.ModelEEPROMClass entry in EncoderResources.ELREVANEncoderModelLookup)
                        {
                            if (entry.Protocol.Equals(Response, StringComparison.InvariantCultureIgnoreCase) &&
                                entry.DeviceVariation.Equals(DeviceVariation, StringComparison.InvariantCultureIgnoreCase))
                            {
                                this.ModelEEPROMClass = entry;
                                break;
                            }
                        }
                    }

                    // This and the later model-dependent reads use ModelEEPROMClass, so they rely
                    // on one of the two lookups above having matched.
                    if (this.ModelEEPROMClass.EncoderType.Equals("B0"))
                    {
                        _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN2123.EEPROM.EE_get_RS485_address, ref Response);
                        if (_ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(_ftdiStatus);
                        this.RS485Address = EncoderResources.NormalizeStringResponse(Response);
                    }

                    if (this.ModelEEPROMClass.DeviceVariation == "05" ||
                        this.ModelEEPROMClass.DeviceVariation == "06" )
                    {
                        _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN2123.EEPROM.EE_datarate, ref Response);
                        if (_ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(_ftdiStatus);
                        // The reply is hex text, so for example "1A" gives a datarate of 26.
                        this.Datarate = Int32.Parse(EncoderResources.NormalizeStringResponse(Response), NumberStyles.HexNumber);
                    }

                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN2123.EEPROM.EE_get_date_code, ref Response);
                    if (_ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(_ftdiStatus);
                    this.DateCode = EncoderResources.NormalizeStringResponse(Response);

                    // Read with the fixed-length helper, which waits for 2 bytes; the normalized
                    // text is parsed as hex, so "012C" would give an offset of 300.
                    _ftdiStatus = FTDI_WriteReadLength(EncoderResources.ELREVAN2123.EEPROM.EE_get_zero_offset, 2, ref Response);
                    if (_ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(_ftdiStatus);
                    this.ZeroOffset = Int32.Parse(EncoderResources.NormalizeStringResponse(Response), NumberStyles.HexNumber);

                    // Check for and correct if datecode is missing.

                    if (DateCode.Equals("FFFF", StringComparison.InvariantCultureIgnoreCase))
                    {
                        Completed = false;
                        ErrorMessage += "Datecode missing. ";
                        DateCode = "0000";
                    }

                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN2123.EEPROM.EE_get_GUI, ref Response);
                    if (_ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(_ftdiStatus);
                    this.GUIVersion = EncoderResources.NormalizeStringResponse(Response);

                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN2123.EEPROM.EE_get_factory, ref Response);
                    if (_ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(_ftdiStatus);
                    this.Factory = EncoderResources.NormalizeStringResponse(Response);

                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN2123.EEPROM.EE_get_program_date, ref Response);
                    if (_ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(_ftdiStatus);
                    Response = EncoderResources.NormalizeStringResponse(Response);

                    this.ProgramDate = EncoderResources.DecodeDateString(Response, out message);

                    //Determine if there is a newer firmware version.
                    if (Int32.Parse(this.ProgrammedRevision, NumberStyles.HexNumber) < Int32.Parse(ELREVAN2123.GetFileRevision(out message, this.ModelEEPROMClass.DefaultHexFile), NumberStyles.HexNumber))
                    {
                        this.UpdateAvailable = true;
                    }
                    else
                    {
                        this.UpdateAvailable = false;
                    }
                }
                catch (System.Exception ex)//If you can't talk with the encoder this will throw an exception
                {
                    Completed = false;
                    if (ex is FTDIResources.FTDIException)
                        ErrorMessage = "FTDI Error: " + ex.Message;
                    else
                        ErrorMessage = "Error with serial connection.";
                    FTDIDevice.Close();
                }
            }
            return Completed;
        }

        /// <summary>
        /// Sends Term_mode and then Calib_mode; the replies are ignored and only the FTDI statuses
        /// are checked. When the flag is already set it does nothing and returns true, so it
        /// depends on the flag being cleared whenever the encoder is reset.
        /// </summary>
        private Boolean SetCalibMode(out string ErrorMessage)
        {
            FTDI.FT_STATUS ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            string Response = String.Empty;
            ErrorMessage = "";

            // If encoder is accessable, then force it into programming mode

            if (!this._inCalibMode)
            {
                try
                {
                    if (!FTDIDevice.IsOpen)
                    {
                        ftdiStatus = OpenInitializeFTDIDevice(this.FTDISerialNumber);
                        if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);
                    }

                    ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN2123.EEPROM.Term_mode, ref Response);
                    if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);

                    ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN2123.EEPROM.Calib_mode, ref Response);
                    if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);

                    this._inCalibMode = true;
                }
                catch (System.Exception ex)
                {
                    this._inCalibMode = false;
                    if (ex is FTDIResources.FTDIException)
                        ErrorMessage = "FTDI Error: " + ex.Message;
                    else
                        ErrorMessage = ex.Message;
                }
            }

            return this._inCalibMode;
        }

        /// <summary>
        /// Sends the reset command, closes the port, waits PowerOnTime for the encoder to restart
        /// and then reprobes through CheckConnection, returning that result. The flag is cleared up
        /// front even when no encoder is connected; a failed reprobe also clears EncoderConnected.
        /// Without a connection it only closes the port, sleeps and returns false with an empty
        /// message.
        /// </summary>
        public bool ResetEncoder(out string ErrorMessage)
        {

            bool connectionEstablished = false;
            FTDI.FT_STATUS ftdiStatus;
            string Response = String.Empty;

            ErrorMessage = String.Empty;
            this._inCalibMode = false; // Assume that when you call this function the encoder needs resetting


            try
            {
                if (this.EncoderConnected)
                {
                    if (!FTDIDevice.IsOpen)
                    {
                        ftdiStatus = OpenInitializeFTDIDevice(this.FTDISerialNumber);
                        if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);
                    }

                    ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN2123.EEPROM.Reset_enc, ref Response);
                    if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);

                    FTDIDevice.Close();
                    System.Threading.Thread.Sleep(EncoderResources.ELREVAN2123.PowerOnTime);
                    connectionEstablished = this.CheckConnection(out ErrorMessage, out _);
                }
                else
                {
                    FTDIDevice.Close();
                    System.Threading.Thread.Sleep(EncoderResources.ELREVAN2123.DefaultSleepTime);
                }

            }
            catch (System.Exception ex)
            {
                FTDIDevice.Close();
                System.Threading.Thread.Sleep(EncoderResources.ELREVAN2123.DefaultSleepTime);
                if (ex is FTDIResources.FTDIException)
                    ErrorMessage = "FTDI Error: " + ex.Message;
                else
                    ErrorMessage = ex.Message;
            }

            return connectionEstablished;
        }

        /// <summary>
        /// Returns 0 both when no encoder is connected and after a failure, so only ErrorMessage
        /// tells an error from a real zero position.
        /// </summary>
        public int GetPosition(out string ErrorMessage)
        {
            int position = 0;
            ErrorMessage = String.Empty;
            FTDI.FT_STATUS ftdiStatus;
            string Response = String.Empty;

            try
            {
                if (this.EncoderConnected)
                {
                    // Position readings are taken outside calibration mode, so the encoder is
                    // reset first; the reset clears _inCalibMode, so this happens once until
                    // something reenters calibration mode.
                    if (_inCalibMode)
                    { // Position will always be absolute igoring turns
                        ResetEncoder(out _);
                    }

                    if (!FTDIDevice.IsOpen)
                    {
                        ftdiStatus = OpenInitializeFTDIDevice(this.FTDISerialNumber);
                        if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);

                    }

                    // The fixed-length read waits for 2 bytes, polling up to about eleven times.
                    ftdiStatus = FTDI_WriteReadLength(EncoderResources.ELREVAN2123.EEPROM.Get_pos, 2, ref Response);
                    if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);
                    Response = EncoderResources.NormalizeStringResponse(Response);
                    position = Int32.Parse(Response, NumberStyles.HexNumber);

                    // Only the low 14 bits are kept, then the zero is removed with wraparound: raw
                    // 100 with ZeroOffset 300 gives -200, and adding 16384 gives 16184.
                    position &= 0x3FFF;
                    position -= this.ZeroOffset;
                    if (position < 0) position += 16384;
                    // For a 12-bit model the 14-bit value is divided by 4, so 16184 becomes 4046.
                    if (this.Resolution == 12)
                        position = position >> 2;
                }
            }
            catch (System.Exception ex)
            {
                FTDIDevice.Close();
                System.Threading.Thread.Sleep(EncoderResources.ELREVAN2123.DefaultSleepTime);
                if (ex is FTDIResources.FTDIException)
                    ErrorMessage = "FTDI Error: " + ex.Message;
                else
                    ErrorMessage = ex.Message;
            }

            return position;
        }

        /// <summary>
        /// Turns are a signed 14-bit count. Like GetPosition it resets out of calibration mode
        /// first, and it returns 0 both when not connected and after a failure.
        /// </summary>
        public int GetTurns(out string ErrorMessage)
        {
            int turns = 0;
            ErrorMessage = String.Empty;
            short sturns; // So that the c# language will realize I want a signed conversion
            FTDI.FT_STATUS ftdiStatus;
            string Response = String.Empty;


            try
            {
                if (this.EncoderConnected)
                {
                    if (this._inCalibMode)
                    { // Position will always be absolute igoring turns
                        ResetEncoder(out _);
                    }

                    if (!FTDIDevice.IsOpen)
                    {
                        ftdiStatus = OpenInitializeFTDIDevice(this.FTDISerialNumber);
                        if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);

                    }

                    ftdiStatus = FTDI_WriteReadLength(EncoderResources.ELREVAN2123.EEPROM.Get_turns, 2, ref Response);
                    if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);
                    Response = EncoderResources.NormalizeStringResponse(Response);

                    turns = Int32.Parse(Response, NumberStyles.HexNumber);
                    // Shifting left by 2 puts bit 13 in the sign position of a 16-bit value, and
                    // the arithmetic shift back restores the magnitude: 0x3FFF gives 65532, then
                    // -4 as a short, then -1; 0x1FFF stays 8191. Bits above the 14th fall away in
                    // the short cast.
                    turns <<= 2;
                    sturns = (short)turns;
                    turns = sturns; //Sign Extended
                    turns >>= 2; // We only want the 14 bit to be signed so we shift 2
                }
            }
            catch (System.Exception ex)
            {
                FTDIDevice.Close();
                System.Threading.Thread.Sleep(EncoderResources.ELREVAN2123.DefaultSleepTime);
                if (ex is FTDIResources.FTDIException)
                    ErrorMessage = "FTDI Error: " + ex.Message;
                else
                    ErrorMessage = ex.Message;
            }

            return turns;
        }

        /// <summary>
        /// Resets the encoder, rebuilds the current raw position, sends Set_zero, lets the encoder
        /// power-cycle and then rereads everything through GetData, which also refreshes
        /// ZeroOffset. It succeeds only when GetData completes and the new offset lies near the raw
        /// position taken before the command.
        /// </summary>
        public bool SetZero(out string ErrorMessage)
        {
            bool ZeroCompleted = false;
            FTDI.FT_STATUS ftdiStatus;
            string Response = String.Empty;

            ErrorMessage = String.Empty;
            this._inCalibMode = false; // Assume that when you call this function the encoder needs resetting

            try
            {
                if (this.EncoderConnected)
                {
                    if (!FTDIDevice.IsOpen)
                    {
                        ftdiStatus = OpenInitializeFTDIDevice(this.FTDISerialNumber);
                        if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);
                    }

                    int currentZero; // Need to always get the current zero position which is X and set this value X+Y

                    // The encoder is reset first, so the position is read and the zero set outside
                    // calibration mode.
                    ResetEncoder(out Response);

                    // The raw zero is rebuilt by adding the offset back onto the corrected
                    // position, modulo 16384; a 12-bit position is first scaled back to 14 bits.
                    currentZero = GetPosition(out Response);
                    // Worked trace: a 14-bit position of 16184 with offset 300 gives (16184 + 300)
                    // % 16384 = 100; a 12-bit position of 4046 is first shifted to 16184, so its
                    // lowest two bits are lost and the tolerance check below absorbs that.
                    if (this.Resolution == 12) currentZero <<= 2;
                    currentZero = (currentZero + this.ZeroOffset)%16384;

                    ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN2123.EEPROM.Set_zero, ref Response);
                    if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);

                    // The EEPROM is now written so it goes through a power cycle and returns the current zero offset based on the zero offset
                    FTDIDevice.Close();
                    // GetData below reenters calibration mode because the reset at the start
                    // cleared _inCalibMode.
                    System.Threading.Thread.Sleep(EncoderResources.ELREVAN2123.PowerOnTime);

                    // Update zero offset from the encoder (also has to get model number after reset.. so just get data)
                    ZeroCompleted = this.GetData(out ErrorMessage);

                    // Last second check: the new offset must lie within 5 counts of the expected zero.
                    if (!Enumerable.Contains(Enumerable.Range(currentZero - 5, 11), this.ZeroOffset))
                        ZeroCompleted = false;

                }
                else
                {
                    FTDIDevice.Close();
                    System.Threading.Thread.Sleep(EncoderResources.ELREVAN2123.DefaultSleepTime);
                }

            }
            catch (System.Exception ex)
            {
                FTDIDevice.Close();
                System.Threading.Thread.Sleep(EncoderResources.ELREVAN2123.DefaultSleepTime);
                if (ex is FTDIResources.FTDIException)
                    ErrorMessage = "FTDI Error: " + ex.Message;
                else
                    ErrorMessage = ex.Message;
            }

            return ZeroCompleted;
        }

        /// <summary>
        /// Performs a live probe each time it is called, writing to the port and possibly closing
        /// it and clearing EncoderConnected; on success it returns Model, which is empty when no
        /// model entry has been found.
        /// </summary>
        public override string ToString()
        {
            string ErrorMessage;
            FTDI.FT_STATUS _ftdiStatus;

            if (this.CheckConnection(out ErrorMessage, out _ftdiStatus))
                return this.Model;
            else
                return "No encoder connected";
        }

        /// <summary>
        /// Opens the device by serial number and applies baud rate, data format, flow control and
        /// timeouts in that order, returning the first non-OK status; each helper below calls it
        /// whenever the port is closed.
        /// </summary>
        private FTDI.FT_STATUS OpenInitializeFTDIDevice(string serialNumber)
        {
            FTDI.FT_STATUS ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            ftdiStatus = FTDIDevice.OpenBySerialNumber(serialNumber);
            if (ftdiStatus != FTDI.FT_STATUS.FT_OK) return ftdiStatus;

            ftdiStatus = FTDIDevice.SetBaudRate(EncoderResources.ELREVAN2123.BaudRate);
            if (ftdiStatus != FTDI.FT_STATUS.FT_OK) return ftdiStatus;

            ftdiStatus = FTDIDevice.SetDataCharacteristics(EncoderResources.ELREVAN2123.BitLength, EncoderResources.ELREVAN2123.StopBits, EncoderResources.ELREVAN2123.Parity);
            if (ftdiStatus != FTDI.FT_STATUS.FT_OK) return ftdiStatus;

            ftdiStatus = FTDIDevice.SetFlowControl(EncoderResources.ELREVAN2123.FlowControl, EncoderResources.ELREVAN2123.Xon, EncoderResources.ELREVAN2123.Xoff);
            if (ftdiStatus != FTDI.FT_STATUS.FT_OK) return ftdiStatus;
            
            ftdiStatus = FTDIDevice.SetTimeouts(EncoderResources.ELREVAN2123.ReadTimeout, EncoderResources.ELREVAN2123.WriteTimeout);
            if (ftdiStatus != FTDI.FT_STATUS.FT_OK) return ftdiStatus;

            return ftdiStatus;
        }

        /// <summary>
        /// Writes the string as given, with no terminator added, opening the port first when
        /// needed.
        /// </summary>
        private FTDI.FT_STATUS FTDI_Write(string DataToWrite)
        {
            FTDI.FT_STATUS ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            uint NumBytesWritten = 0;

            if (!FTDIDevice.IsOpen)
            {
                ftdiStatus = OpenInitializeFTDIDevice(this.FTDISerialNumber);
                if (ftdiStatus != FTDI.FT_STATUS.FT_OK) return ftdiStatus;
            }

            ftdiStatus = FTDIDevice.Write(DataToWrite, DataToWrite.Length, ref NumBytesWritten);

            return ftdiStatus;
        }

        /// <summary>
        /// Writes the data. Waits for the Encoder to process the command. Reads back without specifying the number of bytes. If no bytes then clears field.  
        /// </summary>
        /// <param name="DataToWrite">The data to write. Does not append termination so you would have to add /n or /r if required</param>
        /// <param name="Response">The response as a string. If it was unsuccessful in reading it may be an empty string</param>
        /// <returns>FT_STATUS of the current port</returns>
        private FTDI.FT_STATUS FTDI_WriteReadExisting(string DataToWrite, ref string Response)
        {
            FTDI.FT_STATUS ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;

            ftdiStatus = FTDI_Write(DataToWrite);
            Thread.Sleep(EncoderResources.ELREVAN2123.DefaultSleepTime);
             
            if (ftdiStatus == FTDI.FT_STATUS.FT_OK)
                ftdiStatus = FTDI_Read_Existing(ref Response);

            return ftdiStatus;
        }

        /// <summary>
        /// Writes the data. Waits for the Encoder to process the command. Reads back specificed bytes and times out if takes too long  
        /// </summary>
        /// <param name="DataToWrite">The data to write. Does not append termination so you would have to add /n or /r if required</param>
        /// <param name="Length">The number of bytes to expect back</param>
        /// <param name="Response">The response as a string. If it was unsuccessful in reading it may be an empty string</param>
        /// <returns>FT_STATUS of the current port</returns>
        private FTDI.FT_STATUS FTDI_WriteReadLength(string DataToWrite, int Length, ref string Response)
        {
            FTDI.FT_STATUS ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;

            // There is no fixed pause here; FTDI_Read_Length's polling, with a limit of 10 passes,
            // supplies the wait.
            ftdiStatus = FTDI_Write(DataToWrite);

            if (ftdiStatus == FTDI.FT_STATUS.FT_OK)
                ftdiStatus = FTDI_Read_Length(ref Response, Length, 10);

            return ftdiStatus;
        }

        /// <summary>
        /// Reads from the COM Port until a certain number of bytes are built up and then combines them as a string 
        /// </summary>
        /// <param name="Response">The newly constructed string of bytes as chars that was read from the Port</param>
        /// <param name="ExpectedBytes">The number of bytes you expect to read (2 for position and turns)</param>
        /// <returns>FT_STATUS of the current port</returns>
        private FTDI.FT_STATUS FTDI_Read_Length(ref string Response, int ExpectedBytes, int TimeoutCounterLimit)
        {
            FTDI.FT_STATUS ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            uint ReadArraySize = 0;
            uint ActualArraySize = 0;

            Response = "";

            // Returning a expected Number of Bytes, will blocking for a number of attempts until the buffer is filled
            int i = 0;

            if (!FTDIDevice.IsOpen)
            {
                ftdiStatus = OpenInitializeFTDIDevice(this.FTDISerialNumber);
                if (ftdiStatus != FTDI.FT_STATUS.FT_OK) return ftdiStatus;
            }

            // Trace when the bytes never arrive: each pass polls and sleeps, and the check i++ <
            // 10 fails on the eleventh pass, leaving i at 11. When the bytes arrive, the length
            // test fails first, so i is not incremented and stays at 10 or less.
            do
            {
                ftdiStatus = FTDIDevice.GetRxBytesAvailable(ref ReadArraySize);
                if (ftdiStatus != FTDI.FT_STATUS.FT_OK) return ftdiStatus;
                Thread.Sleep(EncoderResources.ELREVAN2123.DefaultSleepTime);
            } while (ReadArraySize < ExpectedBytes && i++ < TimeoutCounterLimit);

            // i exceeds the limit only when the loop ended by count, so this marks a timeout with
            // an empty reply and FT_EEPROM_READ_FAILED.
            if (i > TimeoutCounterLimit)
            {
                Response = "";
                ftdiStatus = FTDI.FT_STATUS.FT_EEPROM_READ_FAILED;
            }
            else
            {
                // Reads every byte available at the last poll, which may be more than
                // ExpectedBytes.
                ftdiStatus = FTDIDevice.Read(out Response, ReadArraySize, ref ActualArraySize);
            }

            return ftdiStatus;
        }

        /// <summary>
        /// Reads any bytes that is currently in the buffer and populates the response string.
        /// </summary>
        /// <param name="Response">Contains the string that was read from the FTDI hardware</param>
        /// <returns>FT_STATUS of the current port</returns>
        private FTDI.FT_STATUS FTDI_Read_Existing(ref string Response)
        {
            FTDI.FT_STATUS ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;            
            uint ReadArraySize = 0;
            uint ActualArraySize = 0;

            Response = "";

            if (!FTDIDevice.IsOpen)
            {
                ftdiStatus = OpenInitializeFTDIDevice(this.FTDISerialNumber);
                if (ftdiStatus != FTDI.FT_STATUS.FT_OK) return ftdiStatus;
            }

            // A single snapshot of the receive queue with no waiting; the caller's sleep decides
            // how much of the reply has arrived.
            ftdiStatus = FTDIDevice.GetRxBytesAvailable(ref ReadArraySize);
            if (ftdiStatus != FTDI.FT_STATUS.FT_OK) return ftdiStatus;

            ftdiStatus = FTDIDevice.Read(out Response, ReadArraySize, ref ActualArraySize);
            
            return ftdiStatus;
        }

        /// <summary>
        /// Returns a string up until the \r or \n is detected allowing for variable string response size but all responses must be enclosed with \r (but actually \n\r is prefered)
        /// </summary>
        /// <param name="Response">Contains the string response</param>
        /// <param name="Completed">If a termination is recognized (\r, or \n) this will return true asserting the full response string was read</param>
        /// <returns>FT_STATUS of the current port</returns>
        private FTDI.FT_STATUS FTDI_Read_Line(ref string Response, out bool Completed)
        {
            FTDI.FT_STATUS ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            uint ReadArraySize = 0;
            uint ActualArraySize = 0;
            Response = "";
            Completed = false;

            StringBuilder sb = new StringBuilder();
            string ReadBuffer = "";

            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();

            if (!FTDIDevice.IsOpen)
            {
                ftdiStatus = OpenInitializeFTDIDevice(this.FTDISerialNumber);
                if (ftdiStatus != FTDI.FT_STATUS.FT_OK) return ftdiStatus;
            }

            while (stopWatch.ElapsedMilliseconds < 1000 && !Completed) // Realistically the ELREVANEncoder Should respond
            {
                Thread.Sleep(EncoderResources.ELREVAN2123.DefaultSleepTime);

                ftdiStatus = FTDIDevice.GetRxBytesAvailable(ref ReadArraySize); // (outvalue represents number of bytes available)
                if (ftdiStatus != FTDI.FT_STATUS.FT_OK) return ftdiStatus;
                
                if (ReadArraySize != 0)
                {
                    ftdiStatus = FTDIDevice.Read(out ReadBuffer, ReadArraySize, ref ActualArraySize);
                    sb.Append(ReadBuffer); //generation of the response using size of bytes read
                }
                
                // Completion is judged on the most recent chunk read, not on the accumulated text.
                if (ReadBuffer.Contains(EncoderResources.ELREVAN2123.EEPROM.Return_Line))
                {
                    Completed = true;
                }
            }

            Response = sb.ToString();

            return ftdiStatus;
        }

        /// <summary>
        /// Flashes new firmware: it probes the encoder, clears the shared flag, frees the COM port,
        /// decrypts the chosen hex file into the bootloader folder, runs the bootloader against
        /// that port, deletes the decrypted file and restores the flag. A successful flash is
        /// followed either by rewriting the EEPROM or by rereading the encoder's data.
        /// </summary>
        public bool Program(out string ErrorMessage, bool WriteEEPROM, string hexFile, string guiVersion, string rs485Address)
        {
            string _outputDirectory, _bootLoaderDirectory, _bootLoaderExe, _bootLoaderArgs, _loadablePath, _hexFilePath, message;
            bool success, filesPresent;
            Process process;
            int ExitCode = 0;

            string port = String.Empty;
            FTDI.FT_STATUS ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            FTDI.FT_STATUS _ftdiStatus;
            
          

            // The probe runs before the flag is cleared, since CheckConnection refuses to talk
            // while it is false.
            if (!CheckConnection(out message, out _ftdiStatus))
            {
                success = false;
                ErrorMessage = message;
                ELREVAN2123.AllowSerialSemaphore = true;
                return success;
            }

            // From here until the flag is restored, CheckConnection on every instance returns
            // false; each return below sets it back to true first.
            ELREVAN2123.AllowSerialSemaphore = false;
            ExitCode = 0;
            ErrorMessage = "";
            filesPresent = true;
            success = false;

            // Ensures we decrypt to the correct hex file
            _hexFilePath = CryptoResources.GetHashedHexFile(hexFile);

            //Turn Off USB Events
            ftdiStatus = FTDIDevice.GetCOMPort(out port);
            // The port name is read while the device is still open; the device is then stopped and
            // closed with short pauses so the bootloader can open that COM port itself.
            System.Threading.Thread.Sleep(50);
            ftdiStatus = FTDIDevice.StopInTask();
            System.Threading.Thread.Sleep(50);
            ftdiStatus = FTDIDevice.Close();
            System.Threading.Thread.Sleep(200);


            _outputDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            // This changes the working directory for the whole process, so the relative bootloader
            // path, its working directory and the bare "loadable.hex" argument all resolve under
            // the program's folder.
            Directory.SetCurrentDirectory(_outputDirectory);
            string[] requiredFiles = {@"sqldrivers\qsqlite4.dll",
                                            @"AN1310cl.exe",
                                            @"devices.db",
                                            @"libgcc_s_dw2-1.dll",
                                            @"mingwm10.dll",
                                            @"QtCore4.dll",
                                            @"QtSql4.dll"};
            _bootLoaderDirectory = "bootloader"; //Not from the constructor because it may change in the future
            _bootLoaderExe = _bootLoaderDirectory + "\\An1310cl.exe";
            _loadablePath = "bootloader\\loadable.hex";

            // Decrypt the correct hex file into the loadable hex before trying to flash
            string EncryptedHexFile = Path.Combine(_outputDirectory,
                                                   EncoderResources.ELREVAN2123_Hex_Location,
                                                   _hexFilePath);
            string HexFilePath = Path.Combine(_outputDirectory, _loadablePath);

            // The decrypted file is plain firmware on disk; every path below this point deletes it
            // before returning.
            CryptoResources.DecryptFile(EncryptedHexFile, HexFilePath, EncoderResources.passPhrase, EncoderResources.saltKey);
 
            // With port "COM5" the arguments read "-d COM5 -b " then the baud rate, then " -p -m
            // -v -r loadable.hex"; the file name resolves against the bootloader working
            // directory.
            _bootLoaderArgs = "-d " + port +
                                     " -b " + EncoderResources.ELREVAN2123.BaudRate +
                                     " -p -m -v -r loadable.hex";

            // After Close the device should no longer be open; if it still is, the port is reset
            // and, when it stays open, flashing is abandoned.
            if (FTDIDevice.IsOpen)
            {
                ftdiStatus = FTDIDevice.ResetPort();
                System.Threading.Thread.Sleep(1000);

                if (FTDIDevice.IsOpen)
                {
                    success = false;
                    ErrorMessage = "FTDI device wouldn't close";
                    ELREVAN2123.AllowSerialSemaphore = true;
                    File.Delete(HexFilePath);
                    return success;
                }
            }
            

            // Every helper file must exist under the bootloader folder, and the decrypted hex as
            // well; any missing one ends with "Files missing".
            foreach (String file in requiredFiles)
            {
                if (!File.Exists(_outputDirectory + "\\" + _bootLoaderDirectory + "\\" + file))
                    filesPresent = false;
            }

            //Ensure the hex file is present and decrypted
            if (!File.Exists(_outputDirectory + "\\" + _loadablePath))
                filesPresent = false;
            

            // Check for programming files
            if (filesPresent)
            {
                //Generate process for bootloader
                process = new Process();
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.FileName = _bootLoaderExe;
                process.StartInfo.WorkingDirectory = _bootLoaderDirectory; //Used so that I don't have to add full path to arguments which don't work in Mono
                process.StartInfo.Arguments = _bootLoaderArgs;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                try
                {
                        process.Start();
                        // Stdout is drained in the background while waiting for exit, so a full
                        // output pipe cannot block the child process.
                        process.StandardOutput.ReadToEndAsync();
                        // If the bootloader has not exited after 30 seconds, reading ExitCode
                        // throws InvalidOperationException, which the catch reports as "Issue
                        // calling bootloader exe".
                        process.WaitForExit(30000);
                        ExitCode = process.ExitCode;
                }
                catch (Exception)
                {
                    success = false;
                    ErrorMessage = "Issue calling bootloader exe";
                }
                process.Close();

                // ExitCode stays 0 when the catch ran, so then the catch's message stands.
                if (ExitCode != 0)
                {
                    success = false;
                    // A nonzero exit code is reported as its number in text form.
                    ErrorMessage = ExitCode.ToString();
                }
                else if (ErrorMessage.Equals(""))
                {
                    success = true;
                    ErrorMessage = "";
                }
                

                //always clean up decrypted hex file after program
                File.Delete(HexFilePath);
            }
            else
            {
                success = false;
                ErrorMessage = "Files missing";
                try
                {
                    File.Delete(HexFilePath);
                }
                catch (Exception)
                {
                    
                }
            }

            // Restored before the EEPROM step because SetEEPROM resets the encoder and that reset
            // reprobes through CheckConnection, which would fail while the flag is cleared.
            ELREVAN2123.AllowSerialSemaphore = true;

            // After a good flash SetEEPROM rewrites the model, factory and date code read before
            // flashing together with the new GUI version and address, and its result becomes the
            // overall result; otherwise GetData only refreshes the properties, and its result does
            // not change success.
            if (success & WriteEEPROM)
            {
                success = this.SetEEPROM(out ErrorMessage, this.Model, this.Factory, this.DateCode, guiVersion, rs485Address);
            }
            else if (success)
            {
                //Just in case the encoder has to get reset (was not done during set eeprom....)
                this.GetData(out message);
            }

            return success;
        }

        public bool Program(out string ErrorMessage, bool WriteEEPROM, string guiVersion)
        {

            // Must keep the RS485 Address the same as was programmed for RS485 Daisychain
            if (Int32.Parse(this.ProgrammedRevision, NumberStyles.HexNumber) < 0x0F)
            {
                // The revision is parsed as hex: "0E" is 14, below 0x0F, so the fixed address "54"
                // is written; "0F" and above keep the address read from the encoder. Both branches
                // need a model entry for the default hex file.
                return Program(out ErrorMessage, WriteEEPROM, this.ModelEEPROMClass.DefaultHexFile, guiVersion, "54");
            }
            else

                return Program(out ErrorMessage, WriteEEPROM, this.ModelEEPROMClass.DefaultHexFile, guiVersion, this.RS485Address);
            
        }

        /// <summary>
        /// Keeps every field but the GUI version as currently read.
        /// </summary>
        private bool SetEEPROM(out string ErrorMessage, string GUI_ID) // To be called if you only need to change ID
        {
            return this.SetEEPROM(out ErrorMessage, this.Model, this.Factory, this.DateCode, GUI_ID, this.RS485Address);
        }

        /// <summary>
        /// Writes only the RS485 address, and only for encoder type "B0"; other types just get
        /// reset and reread. It tries up to three times and succeeds when GetData completes, so a
        /// model entry must already be present.
        /// </summary>
        public bool SetEEPROMRS485(out string ErrorMessage, string GUI_ID, string rs485Address) // To be called to change RS485 Address
        {

            bool success;
            string Response = String.Empty;
            string message = String.Empty;
            int loops = 0;
            FTDI.FT_STATUS ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;

            success = false;
            ErrorMessage = "Error verifying programming";

            this.SetCalibMode(out message);

            try
            {
                if (!FTDIDevice.IsOpen)
                {
                    ftdiStatus = OpenInitializeFTDIDevice(this.FTDISerialNumber);
                    if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);
                }

                //Sometimes needs two-three attempts at writing eeprom settings for unknown reason
                while (loops++ < 3 && !success)
                {
                    if (this.ModelEEPROMClass.EncoderType.Equals("B0"))
                    {
                        ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN2123.EEPROM.EE_set_RS485_address + rs485Address, ref Response);
                        if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);
                    }

                    // The reset leaves calibration mode and GetData reenters it, so a second
                    // pass's write goes to an encoder in calibration mode again.
                    ResetEncoder(out message);
                    success = this.GetData(out ErrorMessage);
                    if(success)
                        ErrorMessage = "";
                }
            }
            catch (System.Exception ex)
            {
                success = false;
                if (ex is FTDIResources.FTDIException)
                    ErrorMessage = "FTDI Error: " + ex.Message;
                else
                    ErrorMessage = "Error with serial connection.";
            }

            return success;
        }


        /// <summary>
        /// Note the argument order: GUI_ID comes before model here, unlike the full overload.
        /// </summary>
        public bool SetEEPROM(out string ErrorMessage, string GUI_ID, string model)
        {
            return this.SetEEPROM(out ErrorMessage,model, this.Factory, this.DateCode, GUI_ID, this.RS485Address);
        }

        /// <summary>
        /// Writes model code, type, date code, factory, programming date, GUI version and, for type
        /// "B0", the RS485 address, then resets and rereads with GetData to verify; the write
        /// sequence is repeated up to three times until GetData reports complete data.
        /// </summary>
        public bool SetEEPROM(out string ErrorMessage, string model, string factory, string datecode, string gui_ID, string rs485Address)
        {
            bool success;
            string Response = String.Empty;
            string message = String.Empty;
            string modelNumber = String.Empty;
            string encoderType = String.Empty;

            string nistDate = String.Empty;
            int loops = 0;
            FTDI.FT_STATUS ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;

            success = false;
            ErrorMessage = "Error verifying programming";

            // Exact, case-sensitive match on the model name; the first match replaces
            // ModelEEPROMClass before any device write, so later reads use the new entry.
            foreach(EncoderResources.ModelEEPROMClass entry in EncoderResources.ELREVANEncoderModelLookup)
            {
                if (entry.Model.Equals(model))
                {
                    this.ModelEEPROMClass = entry;
                    modelNumber = this.ModelEEPROMClass.MemoryValue;
                    encoderType = this.ModelEEPROMClass.EncoderType;
                    break;
                }
            }

            // With no matching entry the method returns before touching the device and the current
            // model entry is left as it was.
            if (String.IsNullOrEmpty(modelNumber))
            {
                success = false;
                ErrorMessage = "Encoder missing model number.";
                return success;
            }

            this.SetCalibMode(out message);

            try
            {
                if (!FTDIDevice.IsOpen)
                {
                    ftdiStatus = OpenInitializeFTDIDevice(this.FTDISerialNumber);
                    if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);
                }

                //Sometimes needs two-three attempts at writing eeprom settings for unknown reason
                while (loops++ < 3 && !success)
                {
                    // Every pass rewrites all fields, not only the one that failed to verify.
                    ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN2123.EEPROM.EE_set_model + modelNumber, ref Response);
                    if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);

                    ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN2123.EEPROM.EE_set_type + encoderType, ref Response);
                    if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);
                    
                    // datecode must have at least four characters: "ABCD" is written as "AB" then
                    // "CD"; a shorter string throws ArgumentOutOfRangeException, which the catch
                    // reports as "Error with serial connection."
                    ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN2123.EEPROM.EE_set_date_code_hi + datecode.Substring(0, 2), ref Response);
                    if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);

                    ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN2123.EEPROM.EE_set_date_code_lo + datecode.Substring(2, 2), ref Response);
                    if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);
                    
                    ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN2123.EEPROM.EE_set_factory + factory, ref Response);
                    if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);

                    // The programming date is fetched again on each pass and split into
                    // two-character halves the same way as the date code.
                    nistDate = EncoderResources.GetNistDateToString();
                    ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN2123.EEPROM.EE_set_program_date_hi + nistDate.Substring(0,2), ref Response);
                    if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);

                    ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN2123.EEPROM.EE_set_program_date_lo + nistDate.Substring(2, 2), ref Response);
                    if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);

                    ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN2123.EEPROM.EE_set_GUI + gui_ID, ref Response);
                    if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);

                    if (this.ModelEEPROMClass.EncoderType.Equals("B0"))
                    {
                        ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN2123.EEPROM.EE_set_RS485_address + rs485Address, ref Response);
                        if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);
                    }
                    
                    // The reset leaves calibration mode and GetData reenters it, so the next
                    // pass's writes again reach an encoder in calibration mode.
                    ResetEncoder(out message);
                    success = this.GetData(out ErrorMessage);
                    if(success)
                        ErrorMessage = "";
                }
            }
            catch (System.Exception ex)
            {
                success = false;
                if (ex is FTDIResources.FTDIException)
                    ErrorMessage = "FTDI Error: " + ex.Message;
                else
                    ErrorMessage = "Error with serial connection.";
            }

            return success;
        }

        /// <summary>
        /// Used to retrieve file revision from hex file. Decrypts the hex file into a temporary loadable.hex to read the revision.
        /// </summary>
        /// <param name="ErrorMessage">Description of the error that occurred</param>
        /// <param name="HexFile">The name of hex file you want to get the revision from (do not include the directory).</param>
        /// <returns>A string of the 2 byte revision number</returns>
        public static String GetFileRevision(out String ErrorMessage, String HexFile)
        {
            ErrorMessage = "";
            // Returned unchanged, with an empty error, when the encrypted file does not exist;
            // parsed as hex it is 0, so GetData reports no update.
            String revision = "00";

            String CurrentDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            string _hexDirectory = EncoderResources.ELREVAN2123_Hex_Location;
            string _hexPath = CryptoResources.GetHashedHexFile(HexFile);  // Get the right file
            _hexPath = Path.Combine(CurrentDirectory,
                                    _hexDirectory,
                                    _hexPath);
            // This decrypted copy sits beside the encrypted files, apart from the bootloader
            // folder's loadable.hex used by Program.
            string _loadablePath = Path.Combine(CurrentDirectory,
                                  _hexDirectory,
                                  "loadable.hex");

            if (File.Exists(_hexPath))
            {
                CryptoResources.DecryptFile(_hexPath, _loadablePath, EncoderResources.passPhrase, EncoderResources.saltKey);

                String[] Lines = File.ReadAllLines(_loadablePath);
                bool found = false;
                int line = 1;

                try
                {
                    // Lines are scanned from the end backwards: with 5 lines the indices visited
                    // are 4, 3, 2 and 1, and the scan stops at the first tagged line.
                    while (!found && line < Lines.Length)
                    {
                        String HexLine = Lines[Lines.Length - line++];
                        // After the first three characters are dropped, the next eight are
                        // compared with a fixed tag and the two characters after it become the
                        // revision; a line too short for these Substring calls throws, and the
                        // catch then returns "00".
                        HexLine = HexLine.Substring(3, HexLine.Length - 3); // Get rid of the :, and the 2bytes representing the length

                        if (HexLine.Substring(0, 8).Equals("00800007")) // Revision is 6 characters from the end
                        {
                            revision = HexLine.Substring(8, 2);
                            found = true;
                        }
                    }
                    File.Delete(_loadablePath); // Always delete the file we wrote
                }
                catch (Exception) 
                { 
                    return "00";  // IF error be safe and assume no update available
                }
            }
            return revision;
        }

        /// <summary>
        /// Only closes the FTDI device; the static flag and the read properties are left as they
        /// are.
        /// </summary>
        public void Dispose()
        {
            FTDIDevice.Close();
        }

    }
}
