using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using FTD2XX_NET;
using System.Linq;

namespace PriveTix {
    public class ELREVAN22 : IAMTEncoder, IDisposable {
        
        #region public members

        public string ProgrammedRevision { get; private set; }
        public string Model { get { return ModelEEPROMClass == null ? String.Empty : ModelEEPROMClass.Model; } }
        public string Protocol { get { return ModelEEPROMClass.Protocol; } }
        public string DeviceVariation { get { return ModelEEPROMClass.DeviceVariation; } }
        public int Resolution { get { return ModelEEPROMClass.AbsResolution; } }
        public string EncoderType { get { return ModelEEPROMClass.EncoderType; } }
        public string DateCode { get; private set; }
        public string Factory { get; private set; }
        public DateTime ProgramDate { get; private set; }
        public string GUIVersion { get; private set; }
        public bool EncoderConnected { get; private set; }
        public EncoderResources.ModelEEPROMClass ModelEEPROMClass { get; private set; }
        public string ComPort { get; private set; }
        public string FTDISerialNumber { get; private set; }
        public bool UpdateAvailable { get; private set; }
        public string FileVersion {
            get{
                string errorMessage;
                // Each access decrypts and scans the hex file on disk. The result is "00" if the
                // file is missing.
                return GetFileRevision(out errorMessage, ModelEEPROMClass.DefaultHexFile);
            }
        }
        #endregion

        #region private members

        private bool _inCalibMode;
        private FTDI FTDIDevice;
        /// <summary>
        /// The flag is static, so a flash in progress on any instance blocks connection checks on
        /// every instance.
        /// </summary>
        private static bool AllowSerialSemaphore;
        #endregion

        public ELREVAN22() {
            InitializeAllVariables();
        }

        private void InitializeAllVariables() {
            DateCode = "0000";
            ProgrammedRevision = String.Empty;
            GUIVersion = String.Empty;
            _inCalibMode = false;
            ComPort = String.Empty;
            FTDIDevice = new FTDI();
            EncoderConnected = false;
            // Construction clears the static flag for all instances, including one that is in the
            // middle of flashing.
            AllowSerialSemaphore = true;
        }

        /// <summary>
        /// Initializes the ELREVAN22 encoder. All public members carry information only after this method has been called.
        /// </summary>
        /// <param name="ErrorMessage">This method provides a descriptive message to the user.</param>
        /// <returns>Returns true when an encoder has been identified.</returns>
        public bool Initialize(out string ErrorMessage, out bool ModelDatePresent) {
            ErrorMessage = "No encoder found";
            ModelDatePresent = false;
            FTDI.FT_STATUS ftdiStatus;
            uint numdevs = 0;
            //make an array to hold the device information nodes returned from GetNumberOfDevices method (dependent on numdevs)
            FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList;
            // This is a default for when no type name in the list matches. It is reset for each
            // chip, so a chip that does not match does not keep the previous chip's type.
            FTDIResources.FT_DEVICE_TYPE ftdiDeviceType = FTDIResources.FT_DEVICE_TYPE_LIST[4];

            ftdiStatus = FTDIDevice.GetNumberOfDevices(ref numdevs);
            if (numdevs == 0) {
                ErrorMessage = "No programming devices found";
                return EncoderConnected;
            }

            ftdiDeviceList = new FTDI.FT_DEVICE_INFO_NODE[numdevs];
            ftdiStatus = FTDIDevice.GetDeviceList(ftdiDeviceList);
            if (ftdiStatus == FTDI.FT_STATUS.FT_OK) {
                for (uint i = 0; i < numdevs; i++) {
                    ftdiDeviceType = FTDIResources.FT_DEVICE_TYPE_LIST[4];
                    // The driver's device type is matched to the resource table by the enum's
                    // string name.
                    foreach (FTDIResources.FT_DEVICE_TYPE tempType in  FTDIResources.FT_DEVICE_TYPE_LIST) {
                        if (ftdiDeviceList[i].Type.ToString().Equals(tempType.FT_DEVICE_TYPE_NAME)) {
                            ftdiDeviceType = tempType;
                            break;
                        }
                    }
                    // Only UART-capable chips without MPSSE can be the serial bridge to an
                    // encoder. The first such chip that answers with the expected ID is used.
                    if (ftdiDeviceType.UART && !ftdiDeviceType.MPSSE) {
                        EncoderConnected = FindEncoders(ftdiDeviceList[i].SerialNumber, out ErrorMessage);
                        if (EncoderConnected) {
                            ModelDatePresent = GetData(out ErrorMessage);
                            break;
                        }
                    }
                }
            }

            return EncoderConnected;
        }

        /// <summary>
        /// Initializes the ELREVAN22 encoder using a knoen FTDI device serial number
        /// </summary>
        /// <param name="ErrorMessage">This method provides a descriptive message to the user.</param>
        /// <param name="FTDI_Serial_Number">The FTDI device serial number.</param>
        /// <param name="FoundModelDate">Reports whether a model and date are present.</param>
        /// <returns>Returns true when an encoder has been identified.</returns>
        public bool Initialize(out string ErrorMessage, string FTDI_Serial_Number, out bool FoundModelDate) {
            ErrorMessage = "No encoder found";
            FoundModelDate = false;
            // The serial number is used as given, with no check of device type.
            EncoderConnected = FindEncoders(FTDI_Serial_Number,out ErrorMessage);

            if (EncoderConnected) FoundModelDate = GetData(out ErrorMessage);

            return EncoderConnected;
        }

        public bool FindEncoders(string FTDI_Serial_Number,out string ErrorMessage) {
            string  response;
            string tempString = String.Empty;
            FTDI.FT_STATUS ftStatus;
            int timeoutCounter = 0;

            ErrorMessage = "";
            EncoderConnected = false;
            FTDISerialNumber = FTDI_Serial_Number;

            ftStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
            if (ftStatus != FTDI.FT_STATUS.FT_OK) {
                EncoderConnected = false;
                ErrorMessage = "FTDI Error: " + ftStatus;
            } else {
                ftStatus = FTDIDevice.GetCOMPort(out tempString);
                ComPort = tempString;
                // This tries up to ConnectionAttemptsLimit + 1 times. After each failed attempt
                // the port is closed and the device is given a sleep to settle before calibration
                // mode is entered again.
                do {
                    if (SetCalibMode(out response)) {
                        ftStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN22.EEPROM.EE_dev, ref tempString);
                        if (EncoderResources.NormalizeStringResponse(tempString).Equals(EncoderResources.ELREVAN22.DeviceID)) EncoderConnected = true;
                        else {
                            if (FTDIDevice.IsOpen) {
                                FTDIDevice.Close();
                                Thread.Sleep(EncoderResources.ELREVAN22.DefaultSleepTime);
                            }
                            // The calibration flag is cleared so that the next pass actually sends
                            // the calibration command again, instead of returning the cached true.
                            _inCalibMode = false;
                        }
                    } else {
                        if (FTDIDevice.IsOpen) {
                            FTDIDevice.Close();
                            Thread.Sleep(EncoderResources.ELREVAN22.DefaultSleepTime);
                        }
                        ErrorMessage = "Problem setting calibration mode.\n" + response;
                    }
                } while (timeoutCounter++ < EncoderResources.ELREVAN22.ConnectionAttemptsLimit && !EncoderConnected);
            }
            return EncoderConnected;
        }

        /// <summary>
        /// Verifies that an encoder is connected and that a serial connection can be established.
        /// </summary>
        private bool CheckConnection(out string ErrorMessage, out FTDI.FT_STATUS _ftdiStatus) {
            _ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            string response = String.Empty;
            EncoderConnected = false;
            ErrorMessage = "";
            // While firmware is being flashed the flag is false. This overload then returns false
            // without touching the port.
            if (AllowSerialSemaphore) {
                try {
                    if (!FTDIDevice.IsOpen) {
                        _ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                        if (_ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new Exception();
                    }
                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN22.EEPROM.Term_mode, ref response);
                    // If we can communicate with the Encoder, we know if its setup OK.
                    if (response.Equals(EncoderResources.ELREVAN22.EEPROM.Return_Line, StringComparison.InvariantCultureIgnoreCase))
                        EncoderConnected = true;
                    else {
                        EncoderConnected = false;
                        _ftdiStatus = FTDIDevice.Close();
                    }
                } catch (Exception e) {
                    EncoderConnected = false;
                    if (e is FTDIResources.FTDIException) ErrorMessage = "FTDI Error: " + e.Message;
                    else ErrorMessage = "Error with serial connection.";
                }
            }
            return EncoderConnected;
        }

        /// <summary>
        /// Verifies that an encoder is connected and that a serial connection can be established.
        /// </summary>
        /// <param name="ErrorMessage">This method provides a descriptive message to the user.</param>
        /// <returns>Returns true if communication is established with the encoder.</returns>
        public bool CheckConnection(out string ErrorMessage) {
            FTDI.FT_STATUS ftdiStatus;
            return CheckConnection(out ErrorMessage, out ftdiStatus);
        }

        /// <summary>
        /// Gets the model number and date code from the memory of the encoder. Puts the encoder into calibration mode first.
        /// Intended for initialization purposes.
        /// </summary>
        /// <param name="ErrorMessage">This method provides a descriptive message to the user.</param>
        /// <returns>Returns true if the model number and date code are retrieved successfully.</returns>
        private bool GetData(out string ErrorMessage) {
            FTDI.FT_STATUS ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            string response;
            string tempResponse = String.Empty;
            bool returnValue = true;
            ErrorMessage = "";
            // "FFFF" is a placeholder that is kept only if the read fails before the date code is
            // fetched.
            DateCode = "FFFF";

            if (SetCalibMode(out response)) {
                try {
                    if (!FTDIDevice.IsOpen) {
                        ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                        if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);
                    }
                    //get ProgrammedRevision
                    ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN22.EEPROM.EE_rev, ref tempResponse);
                    if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);
                    ProgrammedRevision = EncoderResources.NormalizeStringResponse(tempResponse);

                    //get Model
                    ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN22.EEPROM.EE_get_model, ref tempResponse);
                    if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);
                    tempResponse = EncoderResources.NormalizeStringResponse(tempResponse);
                    // An earlier match is cleared first, so a code not in the table is caught below.
                    ModelEEPROMClass = null;
                    foreach (EncoderResources.ModelEEPROMClass model in EncoderResources.ELREVANEncoderModelLookup) {
                        if (model.MemoryValue.Equals(tempResponse, StringComparison.InvariantCultureIgnoreCase)) {
                            ModelEEPROMClass = model;
                            break;
                        }
                    }
                    // the catch for non-programmed encoders is if the model eeprom is blank,
                    // check the protocol or the device variation to setup the encoder
                    if (ModelEEPROMClass == null) {
                        returnValue = false;
                        ErrorMessage = ErrorMessage + "EEPROM data missing. ";

                        // At or above RevisionChange, a blank model is recovered by reading the
                        // device variation. Below it, the protocol is read instead. Both revisions
                        // are parsed as hex strings.
                        if (int.Parse(ProgrammedRevision, NumberStyles.HexNumber) >= int.Parse(EncoderResources.ELREVAN22.RevisionChange, NumberStyles.HexNumber)) {
                            // so in this case it must have device variation
                            ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN22.EEPROM.EE_device_variation, ref tempResponse);
                            if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);
                            tempResponse = EncoderResources.NormalizeStringResponse(tempResponse);
                            foreach (EncoderResources.ModelEEPROMClass model in EncoderResources.ELREVANEncoderModelLookup) {
                                // Only models whose name starts with "ELREVAN22" are matched, because
                                // a device-variation value could be shared with other encoder
                                // families.
                                if (model.Model.Substring(0,9).Equals("ELREVAN22")) {
                                    if (model.DeviceVariation.Equals(tempResponse, StringComparison.InvariantCultureIgnoreCase)) {
                                        ModelEEPROMClass = model;
                                        break;
                                    }
                                }
                            }

                        } else {
                            // so in this case it must have protocol
                            ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN22.EEPROM.EE_protocol, ref tempResponse);
                            if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);
                            tempResponse = EncoderResources.NormalizeStringResponse(tempResponse);
                            foreach (EncoderResources.ModelEEPROMClass model in EncoderResources.ELREVANEncoderModelLookup) {
                                if (model.Protocol.Equals(tempResponse, StringComparison.InvariantCultureIgnoreCase)) {
                                    ModelEEPROMClass = model;
                                    break;
                                }
                            }
                        }
                    }

                    //Get Date Code
                    ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN22.EEPROM.EE_get_date_code, ref tempResponse);
                    if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);
                    DateCode = EncoderResources.NormalizeStringResponse(tempResponse);
                    // "FFFF" is the value read from an erased date-code cell. It counts as missing
                    // and is replaced with "0000", so a later SetEEPROM still has four characters
                    // to split.
                    if (DateCode.Equals("FFFF", StringComparison.InvariantCultureIgnoreCase)) {
                        returnValue = false;
                        ErrorMessage = ErrorMessage + "Datecode missing. ";
                        DateCode = "0000";
                    }
                    // get GUI version
                    ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN22.EEPROM.EE_get_GUI, ref tempResponse);
                    if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);
                    GUIVersion = EncoderResources.NormalizeStringResponse(tempResponse);

                    //get factory
                    ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN22.EEPROM.EE_get_factory, ref tempResponse);
                    if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);
                    Factory = EncoderResources.NormalizeStringResponse(tempResponse);

                    //get Program Date
                    ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN22.EEPROM.EE_get_program_date, ref tempResponse);
                    if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);
                    tempResponse = EncoderResources.NormalizeStringResponse(tempResponse);
                    ProgramDate = EncoderResources.DecodeDateString(tempResponse, out _);


                    //compare revisions
                    if (int.Parse(ProgrammedRevision, NumberStyles.HexNumber) < int.Parse(GetFileRevision(out _, ModelEEPROMClass.DefaultHexFile), NumberStyles.HexNumber)) {
                        UpdateAvailable = true;
                    } else {
                        UpdateAvailable = false;
                    }

                } catch (Exception e) {
                    returnValue = false;
                    if (e is FTDIResources.FTDIException) ErrorMessage = "FTDI Error: " + e.Message;
                    else ErrorMessage = "Error with serial connection.";
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Puts the encoder into calibration mode.
        /// </summary>
        /// <param name="ErrorMessage">This method provides a descriptive message to the user.</param>
        /// <returns>Returns true if calibration mode is active.</returns>
        private bool SetCalibMode(out string ErrorMessage) {
            FTDI.FT_STATUS ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            string response = String.Empty;
            ErrorMessage = "";

            // Calibration mode is cached. Commands that leave it (reset, zero) have to clear
            // _inCalibMode, or this method will skip re-entering it.
            if (!_inCalibMode) {
                try {
                    if (!FTDIDevice.IsOpen) {
                        ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                        if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);
                    }

                    // empty the buffers
                    ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN22.EEPROM.Term_mode, ref response);
                    if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);
                    // try to get calibration mode
                    ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN22.EEPROM.Calib_mode, ref response);
                    if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);

                    _inCalibMode = true;

                } catch (Exception e) {
                    _inCalibMode = false;
                    if (e is FTDIResources.FTDIException) ErrorMessage = "FTDI Error: " + e.Message;
                    else ErrorMessage = e.Message;

                }
            }
            return _inCalibMode;
        }

        /// <summary>
        /// Performs an encoder reset.
        /// </summary>
        /// <param name="ErrorMessage">This method provides a descriptive message to the user.</param>
        /// <returns>Returns true if the encoder was reset successfully.</returns>
        public bool ResetEncoder(out string ErrorMessage) {
            bool returnValue = false;
            FTDI.FT_STATUS ftdiStatus;
            string response = String.Empty;
            ErrorMessage = String.Empty;
            // A reset takes the encoder out of calibration mode, so the cached flag is cleared
            // first.
            _inCalibMode = false;
            try {
                if (EncoderConnected) {
                    if (!FTDIDevice.IsOpen) {
                        ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                        if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);
                    }

                    ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN22.EEPROM.Reset_enc, ref response);
                    if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);
                    // The port is closed and left closed for the power-on time while the encoder
                    // reboots. The reconnect check then reopens it.
                    FTDIDevice.Close();
                    Thread.Sleep(EncoderResources.ELREVAN22.PowerOnTime);

                    returnValue = CheckConnection(out ErrorMessage, out _);
                } else {
                    FTDIDevice.Close();
                    Thread.Sleep(EncoderResources.ELREVAN22.DefaultSleepTime);
                }
            } catch (Exception e) {
                FTDIDevice.Close();
                Thread.Sleep(EncoderResources.ELREVAN22.DefaultSleepTime);
                if (e is FTDIResources.FTDIException) ErrorMessage = "FTDI Error: " + e.Message;
                else ErrorMessage = e.Message;
            }
            return returnValue;
        }

        /// <summary>
        /// Gets the encoder position.
        /// </summary>
        /// <param name="ErrorMessage">This method provides a descriptive message to the user.</param>
        /// <returns>Returns the raw encoder position.</returns>
        public int GetPosition(out string ErrorMessage) {
            int rawPosition = 0;
            ErrorMessage = String.Empty;
            FTDI.FT_STATUS ftdiStatus;
            String response = String.Empty;
            try {
                if (EncoderConnected) {
                    // Position and turns cannot be read in calibration mode, so the encoder is
                    // reset first.
                    if (_inCalibMode) {
                        string errorMessage;
                        ResetEncoder(out errorMessage);
                    }
                    if (!FTDIDevice.IsOpen) {
                        ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                        if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);
                    }

                    // The position reply is 2 bytes, which is parsed as hex.
                    ftdiStatus = FTDI_WriteReadLength(EncoderResources.ELREVAN22.EEPROM.Get_Pos, 2, ref response);
                    if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);
                    response = EncoderResources.NormalizeStringResponse(response);
                    rawPosition = int.Parse(response, NumberStyles.HexNumber);
                    //Keep only the lower 14 bits
                    rawPosition &= 0x3FFF;
                    //Convert 14 -bit to 12-bit
                    if (Resolution == 12) rawPosition>>=2;
                }
            } catch (Exception e) {
                FTDIDevice.Close();
                Thread.Sleep(EncoderResources.ELREVAN22.DefaultSleepTime);
                if (e is FTDIResources.FTDIException) ErrorMessage = "FTDI Error: " + e.Message;
                else ErrorMessage = e.Message;
            }
            return rawPosition;
        }

        /// <summary>
        /// Gets the encoder turns count.
        /// </summary>
        /// <param name="ErrorMessage">This method provides a descriptive message to the user.</param>
        /// <returns>Returns the raw turns count.</returns>
        public int GetTurns(out string ErrorMessage) {
            int rawPosition = 0;
            ErrorMessage = String.Empty;
            short tempShort;
            FTDI.FT_STATUS ftdiStatus;
            String response = String.Empty;

            try {
                if (EncoderConnected) {
                    if (_inCalibMode) {
                        string errorMessage;
                        ResetEncoder(out errorMessage);
                    }
                    if (!FTDIDevice.IsOpen) {
                        ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                        if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);
                    }


                    ftdiStatus = FTDI_WriteReadLength(EncoderResources.ELREVAN22.EEPROM.Get_turns, 2, ref response);
                    if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);
                    response = EncoderResources.NormalizeStringResponse(response);
                    rawPosition = int.Parse(response, NumberStyles.HexNumber);
                    // sign-extend the 14-bit turns count
                    rawPosition <<= 2;
                    tempShort = (short)rawPosition;
                    rawPosition = tempShort;
                    rawPosition >>= 2;
                }
            } catch (Exception e) {
                FTDIDevice.Close();
                Thread.Sleep(EncoderResources.ELREVAN22.DefaultSleepTime);
                if (e is FTDIResources.FTDIException) ErrorMessage = "FTDI Error: " + e.Message;
                else ErrorMessage = e.Message;
            }
            return rawPosition;
        }

        /// <summary>
        /// Sets the encoder zero reference.
        /// </summary>
        /// <param name="ErrorMessage">This method provides a descriptive message to the user.</param>
        /// <returns>Returns true if the zero reference was set successfully.</returns>
        public bool SetZero(out string ErrorMessage) {
            bool returnValue = false;
            FTDI.FT_STATUS ftdiStatus;
            string response = String.Empty;
            ErrorMessage = String.Empty;
            // Setting zero leaves calibration mode as well, so the flag is cleared before the
            // command is sent.
            _inCalibMode = false;
            try {
                if (EncoderConnected) {
                    if (!FTDIDevice.IsOpen) {
                        ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                        if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);
                    }
                    ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN22.EEPROM.Set_zero, ref response);
                    if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);
                    FTDIDevice.Close();
                    // The encoder restarts after a zero is set, so the power-on time is waited
                    // before the result is checked.
                    Thread.Sleep(EncoderResources.ELREVAN22.PowerOnTime);

                    int position;
                    returnValue = CheckConnection(out ErrorMessage, out _);
                    if (returnValue) {
                        string errorMessage;
                        position = GetPosition(out errorMessage);
                        // After zeroing, the position is expected to sit near 0 or just below full
                        // scale, because it wraps. A reading well inside the range means the zero
                        // did not take, so success is withdrawn. The 14-bit window is 100 to 16300
                        // and the other window is 50 to 4050.
                        if (position >= 100 && position <= 16300 && this.Resolution == 14) returnValue = false;
                        else if (position >= 50 && position <= 4050 && this.Resolution != 14) returnValue = false;

                    }
                } else {
                    FTDIDevice.Close();
                    Thread.Sleep(EncoderResources.ELREVAN22.DefaultSleepTime);
                }
            } catch (Exception e) {
                FTDIDevice.Close();
                Thread.Sleep(EncoderResources.ELREVAN22.DefaultSleepTime);

                if (e is FTDIResources.FTDIException) ErrorMessage = "FTDI Error: " + e.Message;
                else ErrorMessage = e.Message;
            }
            return returnValue;
        }

        public override string ToString() {
            string errorMessage;
            FTDI.FT_STATUS ftdiStatus;
            if (CheckConnection(out errorMessage, out ftdiStatus)) return this.Model;
            else return "No encoder connected";
        }

        /// <summary>
        /// Each setting is applied in order and the method stops at the first failure. A port left
        /// open by a failed step stays open.
        /// </summary>
        private FTDI.FT_STATUS OpenInitializeFTDIDevice(String serialNumber) {
            FTDI.FT_STATUS ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            if ((ftdiStatus = FTDIDevice.OpenBySerialNumber(serialNumber)) != FTDI.FT_STATUS.FT_OK) return ftdiStatus;
            if ((ftdiStatus = FTDIDevice.SetBaudRate(EncoderResources.ELREVAN22.BaudRate)) != FTDI.FT_STATUS.FT_OK) return ftdiStatus;
            if ((ftdiStatus = FTDIDevice.SetDataCharacteristics(EncoderResources.ELREVAN22.BitLength, EncoderResources.ELREVAN22.StopBits, EncoderResources.ELREVAN22.Parity)) != FTDI.FT_STATUS.FT_OK) return ftdiStatus;
            if ((ftdiStatus = FTDIDevice.SetFlowControl(EncoderResources.ELREVAN22.FlowControl, EncoderResources.ELREVAN22.Xon, EncoderResources.ELREVAN22.Xoff)) != FTDI.FT_STATUS.FT_OK) return ftdiStatus;
            if ((ftdiStatus = FTDIDevice.SetTimeouts(EncoderResources.ELREVAN22.ReadTimeout, EncoderResources.ELREVAN22.WriteTimeout)) != FTDI.FT_STATUS.FT_OK) return ftdiStatus;
            return ftdiStatus;
        }

        /// <summary>
        /// Every send reopens and reconfigures the port if it was closed, so callers can close
        /// freely between commands.
        /// </summary>
        private FTDI.FT_STATUS FTDI_Write(string DataToWrite) {
            FTDI.FT_STATUS ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            uint numBytesWritten = 0;
            if (!FTDIDevice.IsOpen) {
                ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                if (ftdiStatus != FTDI.FT_STATUS.FT_OK) return ftdiStatus;
            }

            ftdiStatus = FTDIDevice.Write(DataToWrite, DataToWrite.Length, ref numBytesWritten);
            return ftdiStatus;
        }

        /// <summary>
        /// Generic method that writes the encoder and returns existing buffer.
        /// </summary>
        /// <param name="DataToWrite">Valid Encoder command.</param>
        /// <param name="Response">Encoder response.</param>
        /// <returns>Returns an FTDI status code.</returns>
        private FTDI.FT_STATUS FTDI_WriteReadExisting(string DataToWrite, ref string Response) {
            FTDI.FT_STATUS ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            ftdiStatus = FTDI_Write(DataToWrite);
            // The encoder needs time to answer before the buffer is read. Without this sleep the
            // read could return only part of the reply, or nothing.
            Thread.Sleep(EncoderResources.ELREVAN22.DefaultSleepTime);
            if (ftdiStatus == FTDI.FT_STATUS.FT_OK)
                ftdiStatus = FTDI_Read_Existing(ref Response);
            return ftdiStatus;

        }

        /// <summary>
        /// Generic method that writes the encoder and returns specifid data length.
        /// </summary>
        /// <param name="DataToWrite">Valid Encoder command.</param>
        /// <param name="Length">Number of bytes expected in response.</param>
        /// <param name="Response">Encoder response.</param>
        /// <returns>Returns an FTDI status code.</returns>
        private FTDI.FT_STATUS FTDI_WriteReadLength(string DataToWrite, int Length, ref string Response) {
            FTDI.FT_STATUS ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            ftdiStatus = FTDI_Write(DataToWrite);
            if (ftdiStatus == FTDI.FT_STATUS.FT_OK)
                ftdiStatus = FTDI_Read_Length(ref Response, Length, 10);
            return ftdiStatus;
        }

        /// <summary>
        /// Generic method that reads a specifid data length.
        /// </summary>
        /// <param name="Response">Encoder response.</param>
        /// <param name="ExpectedBytes">Number of bytes expected in response.</param>
        /// <param name="TimeoutCounterLimit">Number of cycles before timeout.</param>
        /// <returns>Returns an FTDI status code.</returns>
        private FTDI.FT_STATUS FTDI_Read_Length(ref string Response, int ExpectedBytes, int TimeoutCounterLimit) {
            FTDI.FT_STATUS ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            uint numBytesAvailable = 0;
            uint numBytesRead = 0;
            Response = "";
            int timeoutCounter = 0;

            if (!FTDIDevice.IsOpen) {
                ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                if (ftdiStatus != FTDI.FT_STATUS.FT_OK) return ftdiStatus;
            }

            // Each pass sleeps DefaultSleepTime, so the longest total wait is about
            // (TimeoutCounterLimit + 1) times that sleep.
            do {
                ftdiStatus = FTDIDevice.GetRxBytesAvailable(ref numBytesAvailable);
                if (ftdiStatus != FTDI.FT_STATUS.FT_OK) return ftdiStatus;
                Thread.Sleep(EncoderResources.ELREVAN22.DefaultSleepTime);
            } while (numBytesAvailable<ExpectedBytes && timeoutCounter++ < TimeoutCounterLimit);

            // The loop ends either when enough bytes have arrived or when the counter passes the
            // limit. Only the second case leaves timeoutCounter above TimeoutCounterLimit,
            // so it is treated as a read failure.
            if (timeoutCounter > TimeoutCounterLimit) {
                Response = "";
                ftdiStatus = FTDI.FT_STATUS.FT_EEPROM_READ_FAILED;
            } else {
                // This reads every byte that is available, not only ExpectedBytes, so extra bytes
                // still in the buffer become part of the response.
                ftdiStatus = FTDIDevice.Read(out Response, numBytesAvailable, ref numBytesRead);
            }

            return ftdiStatus;
        }

        /// <summary>
        /// Generic method that returns whatever is in the encoder buffers at the time.
        /// </summary>
        /// <param name="Response">Encoder response.</param>
        /// <returns>Returns an FTDI status code.</returns>
        private FTDI.FT_STATUS FTDI_Read_Existing(ref string Response) {
            FTDI.FT_STATUS ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            uint numBytesAvailable = 0;
            uint numBytesRead = 0;
            Response = "";

            if (!FTDIDevice.IsOpen) {
                ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                if (ftdiStatus != FTDI.FT_STATUS.FT_OK) return ftdiStatus;
            }

            ftdiStatus = FTDIDevice.GetRxBytesAvailable(ref numBytesAvailable);
            if (ftdiStatus != FTDI.FT_STATUS.FT_OK) return ftdiStatus;
            ftdiStatus = FTDIDevice.Read(out Response, numBytesAvailable, ref numBytesRead);
            return ftdiStatus;

        }

        /// <summary>
        /// Generic method that reads a response until sees Em (end Medium)
        /// </summary>
        /// <param name="Response">Encoder response.</param>
        /// <param name="Completed">whether the read was successful </param>
        /// <returns>Returns an FTDI status code.</returns>
        private FTDI.FT_STATUS FTDI_Read_Line(ref string Response, out bool Completed) {
            FTDI.FT_STATUS ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            uint numBytesAvailable = 0;
            uint numBytesRead = 0;
            Response = "";
            Completed = false;
            StringBuilder readBuffer = new StringBuilder();
            string tempString = "";
            Stopwatch Timer = new Stopwatch();
            Timer.Start();
            if (!FTDIDevice.IsOpen) {
                ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                if (ftdiStatus != FTDI.FT_STATUS.FT_OK) return ftdiStatus;
            }

            while (Timer.ElapsedMilliseconds < 1000 && !Completed) {
                // The 1000 ms Stopwatch limits the whole wait. A terminator that is split across
                // two reads will not be seen, because the check looks only at the most recent
                // chunk.
                Thread.Sleep(EncoderResources.ELREVAN22.DefaultSleepTime);
                ftdiStatus = FTDIDevice.GetRxBytesAvailable(ref numBytesAvailable);
                if (ftdiStatus != FTDI.FT_STATUS.FT_OK) return ftdiStatus;
                if (numBytesAvailable != 0) {
                    ftdiStatus = FTDIDevice.Read(out tempString, numBytesAvailable, ref numBytesRead);
                    readBuffer.Append(tempString);
                }
                // tempString keeps the previous chunk when no bytes arrived, so one chunk that
                // held the terminator is enough to finish.
                if (tempString.Contains(EncoderResources.ELREVAN22.EEPROM.Return_Line)) {
                    Completed = true;
                }

            }
            Response = readBuffer.ToString();
            return ftdiStatus;
        }

        /// <summary>
        /// Programs encoder using a hexfile stored internally.
        /// </summary>
        /// <param name="ErrorMessage">This method provides a descriptive message to the user.</param>
        /// <param name="WriteEEPROM">Boolean indicating whether to write EEPROM with program call.</param>
        /// <param name="hexFile">Hexfile used. (i.e. "AM22_ABS_12.hex", "AM22_INC_10R2.hex")</param>
        /// <param name="guiVersion">GUI version.</param>
        /// <returns>Returns true if the program was successful.</returns>
        public bool Program(out string ErrorMessage, bool WriteEEPROM, string hexFile, string guiVersion) {
            bool returnValue = false;
            FTDI.FT_STATUS ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            string currentDir;
            string bootLoaderDir;
            string bootLoaderExe;
            String tempString;
            String currentHexname;
            String OriginalHexPath;
            String DecryptedHexPath;
            List<string> filesNeeded = new List<string>() { "sqldrivers\\qsqlite4.dll", "AN1310cl.exe", "devices.db", "libgcc_s_dw2-1.dll", "mingwm10.dll", "QtCore4.dll", "QtSql4.dll" };
            string SerialPortName;
            String Arguments;
            int processExitCode = 0;
            FTDI.FT_STATUS tempftdiStatus;
            Process flashProcess;
            if (!CheckConnection(out tempString, out tempftdiStatus)) {
                returnValue = false;
                ErrorMessage = tempString;
                AllowSerialSemaphore = true;
                return returnValue;
            }
            // While this flag is false, CheckConnection does no serial I/O. That stops other calls
            // from reopening the port while the bootloader process owns the COM port. Every exit
            // after this point has to set it back to true.
            AllowSerialSemaphore = false;
            processExitCode = 0;
            ErrorMessage = "";
            bool allFilesPresent = true;
            returnValue = false;
            currentHexname = CryptoResources.GetHashedHexFile(hexFile);

            ftdiStatus = FTDIDevice.GetCOMPort(out SerialPortName);      //Get the COM port that corresponds to the connected encoder
            Thread.Sleep(50);
            // The driver's background IN task is stopped and the device is closed, so the COM port
            // is free for the external bootloader to open. The sleeps give the driver time to
            // settle between these steps.
            ftdiStatus = FTDIDevice.StopInTask();         //Stop the FTDI driver's background task that sends IN requests to the IC (as opposed to OUT requests using FT_Write())
            Thread.Sleep(50);
            ftdiStatus = FTDIDevice.Close();              //Close connection to FTDI part
            Thread.Sleep(200);
            // The bootloader paths are relative, so the working directory is set to the entry
            // assembly's folder first.
            currentDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            Directory.SetCurrentDirectory(currentDir);
            bootLoaderDir = "bootloader";
            bootLoaderExe = bootLoaderDir + "\\An1310cl.exe";
            string decryptedHexFile = string.Format("{0}\\loadable.hex", bootLoaderDir);
            OriginalHexPath = Path.Combine(currentDir, EncoderResources.ELREVAN22_Hex_Location, currentHexname);
            DecryptedHexPath = Path.Combine(currentDir, decryptedHexFile);
            //decrypt the file
            CryptoResources.DecryptFile(OriginalHexPath, DecryptedHexPath, EncoderResources.passPhrase, EncoderResources.saltKey);
            // The image is referred to by its bare name. This works because the process's working
            // directory is the bootloader folder.
            Arguments = "-d " + SerialPortName + " -b " + EncoderResources.ELREVAN22.BaudRate + " -p -m -v -r loadable.hex";
            if (FTDIDevice.IsOpen) {
                returnValue = false;
                ErrorMessage = "FTDI device wouldn't close";
                AllowSerialSemaphore = true;
                File.Delete(DecryptedHexPath);
                return returnValue;

            }
            foreach (string file in filesNeeded) {
                if (!File.Exists(currentDir + "\\" + bootLoaderDir + "\\" + file)) allFilesPresent = false;
            }
            if (!File.Exists(currentDir + "\\" + decryptedHexFile)) allFilesPresent = false;

            if (allFilesPresent) {
                flashProcess = new Process();
                flashProcess.StartInfo.CreateNoWindow = true;
                flashProcess.StartInfo.FileName = bootLoaderExe;
                flashProcess.StartInfo.WorkingDirectory = bootLoaderDir;
                flashProcess.StartInfo.Arguments = Arguments;
                flashProcess.StartInfo.UseShellExecute = false;
                flashProcess.StartInfo.RedirectStandardOutput = true;

                try {
                    flashProcess.Start();
                    // Standard output is drained in the background while waiting. If nothing read
                    // it and its output pipe filled up, the two processes could deadlock.
                    flashProcess.StandardOutput.ReadToEndAsync();
                    // If the 30-second wait runs out, reading ExitCode throws because the process
                    // is still running. The catch then reports a bootloader failure.
                    flashProcess.WaitForExit(30000);
                    processExitCode = flashProcess.ExitCode;
                } catch (Exception) {
                    returnValue = false;
                    ErrorMessage = "Issue calling bootloader exe";
                }
                flashProcess.Close();

                // If the process failed to start or did not finish, processExitCode is still 0 and
                // the catch's message stands.
                if (processExitCode != 0) {
                    returnValue = false;
                    ErrorMessage = processExitCode.ToString();
                } else if (ErrorMessage.Equals("")) {
                    returnValue = true;
                    ErrorMessage = "";
                }
                //delete the temporary decrypted file
                File.Delete(DecryptedHexPath);

            } else {
                returnValue = false;
                ErrorMessage = "Files missing";
                //delete the temporary decrypted file
                try {
                    File.Delete(DecryptedHexPath);
                } catch (Exception) { }
            }
            AllowSerialSemaphore = true;
            // The EEPROM is either written afresh, and the write is checked by reading it back, or
            // it is reread. Either way the cached properties reflect the newly flashed firmware.
            if (returnValue & WriteEEPROM) returnValue = SetEEPROM(out ErrorMessage, guiVersion);
            else if (returnValue) {
                string errorTemp;
                GetData(out errorTemp);
            }
            return returnValue;
        }

        /// <summary>
        /// Programs encoder using a hexfile stored internally based on the model type.
        /// </summary>
        /// <param name="ErrorMessage">This method provides a descriptive message to the user.</param>
        /// <param name="WriteEEPROM">Boolean indicating whether to write EEPROM with program call.</param>
        /// <param name="guiVersion">GUI version.</param>
        /// <returns>Returns true if the program was successful.</returns>
        public bool Program(out string ErrorMessage, bool WriteEEPROM, string guiVersion) {
            return Program(out ErrorMessage, WriteEEPROM, ModelEEPROMClass.DefaultHexFile, guiVersion);
        }

        /// <summary>
        /// Writes the encoder EEPROM, information like date code and model number.
        /// </summary>
        /// <param name="ErrorMessage">This method provides a descriptive message to the user.</param>
        /// <param name="GUI_ID">GUI version.</param>
        /// <returns>Returns true if the program was successful.</returns>
        private bool SetEEPROM(out string ErrorMessage, string GUI_ID) {
            return SetEEPROM(out ErrorMessage, this.Model, this.Factory, DateCode, GUI_ID);
        }

        /// <summary>
        /// Writes the encoder EEPROM, information like date code and model number, using the last factory and datecode parameters.
        /// </summary>
        /// <param name="ErrorMessage">This method provides a descriptive message to the user.</param>
        /// <param name="GUI_ID">GUI version.</param>
        ///<param name="model">Encoder model number.</param>
        /// <returns>Returns true if the program was successful.</returns>
        public bool SetEEPROM(out string ErrorMessage, string GUI_ID, string model) {
            return SetEEPROM(out ErrorMessage, model, Factory, DateCode, GUI_ID);
        }

        /// <summary>
        /// Writes the encoder EEPROM, information like date code and model number.
        /// </summary>
        /// <param name="ErrorMessage">This method provides a descriptive message to the user.</param>
        /// <param name="model">Encoder model number.</param>
        /// <param name="factory">Factory.</param>
        /// <param name="datecode">Manufacture date code.</param>
        /// <param name="gui_ID">GUI version.</param>
        /// <returns>Returns true if the program was successful.</returns>
        public bool SetEEPROM(out string ErrorMessage, string model, string factory, string datecode, string gui_ID) {
            bool returnValue;
            String response = String.Empty;
            string tempModel = String.Empty;
            string tempType = String.Empty;
            string tempProgramDate = String.Empty;
            int tries = 0;
            FTDI.FT_STATUS ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;

            returnValue = false;
            ErrorMessage = "Error verifying programming";

            foreach (EncoderResources.ModelEEPROMClass m in EncoderResources.ELREVANEncoderModelLookup) {
                if (m.Model.Equals(model)) {
                    this.ModelEEPROMClass = m;
                    tempModel = ModelEEPROMClass.MemoryValue;
                    tempType = ModelEEPROMClass.EncoderType;
                    break;
                }
            }

            // An unknown model name leaves tempModel empty, and nothing is written in that case.
            if (string.IsNullOrEmpty(tempModel)) {
                returnValue = false;
                ErrorMessage = "Encoder missing model number.";
                return returnValue;
            }

            // The result is ignored. If calibration mode was not entered, the write commands below
            // go out anyway.
            SetCalibMode(out response);

            try {
                if (!FTDIDevice.IsOpen) {
                    ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                    if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);
                }

                // At most three write-and-verify rounds are made. A round ends early only when
                // GetData reads back a complete model and date code.
                while (tries++ < 3 && !returnValue) {	// allow three tries to set the model and date code correctly
                    // set the model number and type
                    ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN22.EEPROM.EE_set_model + tempModel, ref response);
                    if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);
                    ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN22.EEPROM.EE_set_type + tempType, ref response);
                    if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);

                    // Set the date code
                    ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN22.EEPROM.EE_set_date_code_hi + datecode.Substring(0, 2), ref response);
                    if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);
                    ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN22.EEPROM.EE_set_date_code_lo + datecode.Substring(2, 2), ref response);
                    if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);

                    // Set the factory
                    ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN22.EEPROM.EE_set_factory + factory, ref response);
                    if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);

                    //  Set the program date code
                    tempProgramDate = EncoderResources.GetNistDateToString();
                    ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN22.EEPROM.EE_set_program_date_hi + tempProgramDate.Substring(0, 2), ref response);
                    if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);
                    ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN22.EEPROM.EE_set_program_date_lo + tempProgramDate.Substring(2, 2), ref response);
                    if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);

                    // Set the GUI version
                    ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN22.EEPROM.EE_set_GUI + gui_ID, ref response);
                    if (ftdiStatus != FTDI.FT_STATUS.FT_OK) throw new FTDIResources.FTDIException(ftdiStatus);

                    // Read out the data and verify it matches what was written
                    ResetEncoder(out response);
                    returnValue = GetData(out ErrorMessage);
                    if (returnValue) ErrorMessage = "";
                }
            } catch (Exception e) {
                returnValue = false;
                if (e is FTDIResources.FTDIException) ErrorMessage = "FTDI Error: " + e.Message;
                else ErrorMessage = "Error with serial connection.";
            }

            return returnValue;
        }

        public static string GetFileRevision(out string ErrorMessage, string HexFile) {
            ErrorMessage = "";
            string hexrevFound = "00";
            string currentDir;
            string hexLocation;
            string OriginalHexPath;
            string DecryptedHexPath;
            string[] hexFileLines = null;

            // Set the path variable
            currentDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            // This is where the original hex files are located.
            hexLocation = EncoderResources.ELREVAN22_Hex_Location;
            //get the new file hashed name
            string currentHexname = CryptoResources.GetHashedHexFile(HexFile);
            // get the whole path to the original encrypted hex files
            OriginalHexPath = Path.Combine(currentDir, hexLocation, currentHexname);
            // This is the temporary decrypted file location
            DecryptedHexPath = Path.Combine(currentDir, hexLocation, "loadable.hex");
            // A missing hex file gives "00", so every programmed revision compares as up to date.
            if (File.Exists(OriginalHexPath)) {
                // decrypt the file from the encrypted path to the new plain text decrypted path
                CryptoResources.DecryptFile(OriginalHexPath, DecryptedHexPath, EncoderResources.passPhrase, EncoderResources.saltKey);
                // If found, read whole file into this array of strings.
                hexFileLines = File.ReadAllLines(DecryptedHexPath);
                // Starting from the end of the file, look for the line that holds the revision.
                bool foundLine = false;
                // Starting at 1 and indexing Length minus loopCounter walks backwards from the
                // last line. The first line, index 0, is never examined.
                int loopCounter = 1;
                try {
                    while (!foundLine && loopCounter < hexFileLines.Length) {
                        string line = hexFileLines[hexFileLines.Length - loopCounter++];
                        // Record lines begin with ':' and a two-character byte count, so three
                        // characters are removed before the address and type are checked.
                        line = line.Substring(3, line.Length - 3);	// Get rid of the number of bytes and ':'
                        // The first match from the end wins, and its next byte is taken as the
                        // revision. If no match is found the result is "00".
                        if (line.Substring(0, 8).Equals("00800007")) {
                            hexrevFound = line.Substring(8, 2);	// It does, so save the version.
                            foundLine = true;
                        }
                    }
                    // Get rid of the temporary file
                    File.Delete(DecryptedHexPath);
                } catch (Exception) {
                    // A malformed short line throws here. "00" is returned and the decrypted file
                    // is not deleted.
                    return "00";
                }
            }
            return hexrevFound;
        }

        public void Dispose() {
            // This only closes the port; calibration mode is not exited.
            FTDIDevice.Close();
        }
    }
}
