/*
 * Drives one encoder attached through an FTDI USB serial adapter: finding it, reading its identity
 * and calibration data from EEPROM, reporting position and turn count, setting zero, writing
 * EEPROM fields, and reflashing firmware through an external bootloader tool. Command exchanges go
 * through the private FTDI helpers, which open and configure the port on demand, write a command
 * string and read back either whatever is buffered or a minimum number of bytes. Initialize or
 * FindEncoders must come first, since they record the adapter serial number that every later open
 * uses and confirm the device ID. GetData then fills ModelEEPROMClass and the other properties
 * that most later calls rely on. EEPROM reads and writes happen in calibration mode, tracked by
 * _inCalibMode and entered by SetCalibMode, while position and turn reads first reset the encoder
 * out of it.
 */
using FTD2XX_NET;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using static FTD2XX_NET.FTDI;
using static PriveTix.EncoderResources;
using static PriveTix.EncoderResources.ELREVAN2425;
using static PriveTix.FTDIResources;
using static PriveTix.CryptoResources;
namespace PriveTix
{
    /// <summary>
    /// Implements IAMTEncoder for one adapter at a time. The FTDI handle, adapter serial number and
    /// calibration-mode flag belong to the instance, and most operations reopen the port with the
    /// stored serial number when they find it closed. The serial-access flag is static and so is
    /// shared with every other instance.
    /// </summary>
    public class ELREVAN2425 : IAMTEncoder,IDisposable
    {
        #region Class Variables

        // Standard object Properties
        public string ProgrammedRevision { get;private set; }
        /// <summary>
        /// Model, Protocol, DeviceVariation, Resolution, EncoderType and FileVersion read through
        /// ModelEEPROMClass, which stays null until GetData or SetEEPROM matches a lookup entry.
        /// Model is empty before that; the others throw.
        /// </summary>
        public string Model => ModelEEPROMClass == null ? string.Empty : ModelEEPROMClass.Model;
        public string Protocol => ModelEEPROMClass.Protocol;
        public string DeviceVariation => ModelEEPROMClass.DeviceVariation;
        public int Resolution => ModelEEPROMClass.AbsResolution;
        /// <summary>
        /// Read from the encoder only when the model's device variation is 05 or 06, and parsed as
        /// hex, so "1F" gives 31. Other models keep 0 or the value from an earlier read.
        /// </summary>
        public int Datarate { get; private set; }
        public string EncoderType=> ModelEEPROMClass.EncoderType;
        public string DateCode { get; private set; }
        public string Factory { get; private set; }
        public DateTime ProgramDate { get; private set; }
        public string GUIVersion { get; private set; }
        /// <summary>
        /// FindEncoders and CheckConnection clear this at their start and set it only when the
        /// device answers as expected. While it is false, ResetEncoder, GetPosition, GetTurns and
        /// SetZero send no commands to the encoder.
        /// </summary>
        public bool EncoderConnected { get;private set; }
        public ModelEEPROMClass ModelEEPROMClass { get; private set; }
        public string ComPort { get; private set; }
        public string FTDISerialNumber { get;private set; }
        /// <summary>
        /// Each read decrypts and scans the hex file again through GetFileRevision, and yields "00"
        /// when that file is missing.
        /// </summary>
        public string FileVersion => GetFileRevision(out var _, ModelEEPROMClass.DefaultHexFile);
        /// <summary>
        /// Set by GetData, which compares the revision read from the encoder with the revision
        /// found in the model's default hex file, both taken as hex numbers.
        /// </summary>
        public bool UpdateAvailable { get; private set; }
        /// <summary>
        /// Read from the encoder only for models whose EncoderType is "B0". SetEEPROM and
        /// SetEEPROMRS485 also write it only for those models.
        /// </summary>
        public string RS485Address { get;private set; }


        // Private Members
        private bool _inCalibMode;

        // Interop properties
        private FTDI FTDIDevice;
        /// <summary>
        /// Raw zero count read from the EEPROM by GetData. GetPosition subtracts it from every
        /// reading, and SetZero compares the value read back after zeroing with the value it
        /// expects.
        /// </summary>
        private int ZeroOffset;
        /// <summary>
        /// Static, so one value serves every instance. Program clears it while the bootloader tool
        /// holds the COM port, and CheckConnection then sends nothing and reports no connection.
        /// Each constructor call sets it back to true, including for instances that already exist.
        /// </summary>
        private static bool AllowSerialSemaphore;
        #endregion

        #region Class Methods

        public ELREVAN2425()
        {
            InitializeAllVariables();
        }

        #region Private Methods
        /// <summary>
        /// Creates the FTDI wrapper without opening any port. DateCode starts at "0000", the same
        /// value GetData substitutes when the stored date code reads as unprogrammed.
        /// FTDISerialNumber stays null until FindEncoders sets it.
        /// </summary>
        private void InitializeAllVariables()
        {
            ProgrammedRevision = string.Empty;
            GUIVersion = string.Empty;
            _inCalibMode = false;
            ComPort = string.Empty;
            FTDIDevice = new FTDI();
            RS485Address = string.Empty;
            EncoderConnected = false;
            UpdateAvailable = false;
            AllowSerialSemaphore = true;
            DateCode = "0000";
            Datarate = 0;
        }

        /// <summary>
        /// Opens the adapter by serial number and then applies the shared baud rate, framing,
        /// flow-control and timeout settings in that order. It stops at the first step whose status
        /// is not FT_OK and returns that status, so a caller sees only the code of the step that
        /// failed.
        /// </summary>
        private FT_STATUS OpenInitializeFTDIDevice(string serialNumber)
        {
            var ftdiStatus = FT_STATUS.FT_OTHER_ERROR;
            ftdiStatus = FTDIDevice.OpenBySerialNumber(serialNumber);
            if (ftdiStatus != FT_STATUS.FT_OK) return ftdiStatus;

            ftdiStatus = FTDIDevice.SetBaudRate(BaudRate);
            if (ftdiStatus != FT_STATUS.FT_OK) return ftdiStatus;


            ftdiStatus = FTDIDevice.SetDataCharacteristics(BitLength, StopBits, Parity);
            if (ftdiStatus != FT_STATUS.FT_OK) return ftdiStatus;

            ftdiStatus = FTDIDevice.SetFlowControl(FlowControl, Xon, Xoff);
            if (ftdiStatus != FT_STATUS.FT_OK) return ftdiStatus;

            ftdiStatus = FTDIDevice.SetTimeouts(ReadTimeout, WriteTimeout);
            if (ftdiStatus != FT_STATUS.FT_OK) return ftdiStatus;

            return ftdiStatus;
        }
        /// <summary>
        /// Opens the port on demand with the stored serial number and then sends the command
        /// string. The byte count passed to the driver is the string's character count.
        /// </summary>
        private FT_STATUS FTDI_Write(string DataToWrite)
        {
            var ftdiStatus = FT_STATUS.FT_OTHER_ERROR;
            uint NumBytesWritten = 0;
            if (!FTDIDevice.IsOpen)
            {
                // try to open it up
                ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                if (ftdiStatus != FT_STATUS.FT_OK) return ftdiStatus;
            }
            ftdiStatus = FTDIDevice.Write(DataToWrite, DataToWrite.Length, ref NumBytesWritten);
            return ftdiStatus;
        }

        /// <summary>
        /// The command-and-reply exchange used for almost every EEPROM command: write, wait one
        /// DefaultSleepTime, then take whatever has arrived. Nothing waits beyond that single
        /// pause, so a slow device can leave the reply empty or partial. Callers normalize the
        /// reply before they compare or parse it.
        /// </summary>
        private FT_STATUS FTDI_WriteReadExisting(string DataToWrite, ref string Response)
        {
            var ftdiStatus = FT_STATUS.FT_OTHER_ERROR;
            ftdiStatus = FTDI_Write(DataToWrite);
            // The pause runs even when the write fails. In that case the read is skipped and the
            // write status is returned.
            Thread.Sleep(DefaultSleepTime);
            if (ftdiStatus == FT_STATUS.FT_OK) ftdiStatus = FTDI_Read_Existing(ref Response);

            return ftdiStatus;
        }

        /// <summary>
        /// Used where the reply has a known minimum size, as for position, turns and zero offset.
        /// It polls until that many bytes are buffered instead of relying on one pause, with 10 as
        /// the poll limit.
        /// </summary>
        private FT_STATUS FTDI_WriteReadLength(string DataToWrite, int Length, ref string Response)
        {
            var ftdiStatus = FT_STATUS.FT_OTHER_ERROR;
            ftdiStatus = FTDI_Write(DataToWrite);
            if (ftdiStatus == FT_STATUS.FT_OK) ftdiStatus = FTDI_Read_Length(ref Response, Length, 10);
            return ftdiStatus;
        }

        /// <summary>
        /// Polls the receive queue, sleeping DefaultSleepTime after each check, until at least
        /// ExpectedBytes are waiting. With a limit of 10 the queue is checked at most 11 times. On
        /// success every buffered byte is read, which can be more than ExpectedBytes.
        /// </summary>
        private FT_STATUS FTDI_Read_Length(ref string Response, int ExpectedBytes, int TimeoutCounterLimit)
        {
            var ftdiStatus = FT_STATUS.FT_OTHER_ERROR;
            uint NumBytesAvail = 0;
            uint NumBytesRead = 0;
            Response = "";
            int counter = 0;
            // make sure it's open
            if (!FTDIDevice.IsOpen)
            {
                // try to open it up
                ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                // if we still didn't open it, return that
                if (ftdiStatus != FT_STATUS.FT_OK) return ftdiStatus;
            }
            do
            {
                ftdiStatus = FTDIDevice.GetRxBytesAvailable(ref NumBytesAvail);
                if (ftdiStatus != FT_STATUS.FT_OK) return ftdiStatus;
                Thread.Sleep(DefaultSleepTime);
            } while ((NumBytesAvail < ExpectedBytes) && counter++ < TimeoutCounterLimit);

            // The counter exceeds the limit only when the last check still found too few bytes.
            // With a limit of 10 it is post-incremented after each short check and reaches 11
            // after the eleventh. A check that finds enough bytes ends the loop before the
            // increment. A timeout returns an empty reply and FT_EEPROM_READ_FAILED.
            if (counter > TimeoutCounterLimit)
            {
                Response = "";
                ftdiStatus = FT_STATUS.FT_EEPROM_READ_FAILED;
            }
            else
            {
                ftdiStatus = FTDIDevice.Read(out Response, NumBytesAvail, ref NumBytesRead);
            }

            return ftdiStatus;
        }

        /// <summary>
        /// Reads whatever is in the receive queue at this moment, without waiting for more to
        /// arrive.
        /// </summary>
        private FT_STATUS FTDI_Read_Existing(ref string Response)
        {
            var ftdiStatus = FT_STATUS.FT_OTHER_ERROR;
            uint NumBytesAvail = 0;
            uint NumBytesRead = 0;
            Response = "";
            if (!FTDIDevice.IsOpen)
            {
                // try to open it up
                ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                // if we still didn't open it, return that
                if (ftdiStatus != FT_STATUS.FT_OK) return ftdiStatus;
            }

            ftdiStatus = FTDIDevice.GetRxBytesAvailable(ref NumBytesAvail);
            if (ftdiStatus != FT_STATUS.FT_OK) return ftdiStatus;

            ftdiStatus = FTDIDevice.Read(out Response, NumBytesAvail, ref NumBytesRead);

            return ftdiStatus;
        }

        /// <summary>
        /// Collects reply chunks for up to one second, sleeping DefaultSleepTime before each poll.
        /// It stops early once the chunk read most recently contains EEPROM.Return_Line. Completed
        /// tells the caller whether that terminator was seen; after a timeout, Response still holds
        /// everything that arrived.
        /// </summary>
        private FT_STATUS FTDI_Read_Line(ref string Response, out bool Completed)
        {
            var ftdiStatus = FT_STATUS.FT_OTHER_ERROR;
            uint NumBytesAvail = 0;
            uint NumBytesRead = 0;
            Response = "";
            Completed = false;
            var resBuilder = new System.Text.StringBuilder();
            string tempResponse = "";
            var sw = new Stopwatch();
            sw.Start();
            if (!FTDIDevice.IsOpen)
            {
                // try to open it up
                ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                // if we still didn't open it, return that
                if (ftdiStatus != FT_STATUS.FT_OK) return ftdiStatus;
            }

            while (sw.ElapsedMilliseconds < 1000 && !Completed)
            {
                Thread.Sleep(DefaultSleepTime);

                ftdiStatus = FTDIDevice.GetRxBytesAvailable(ref NumBytesAvail);
                if (ftdiStatus != FT_STATUS.FT_OK) return ftdiStatus;
                if (NumBytesAvail != 0)
                {
                    // if we got bytes, read them and put them in the response string
                    ftdiStatus = FTDIDevice.Read(out tempResponse, NumBytesAvail, ref NumBytesRead);
                    resBuilder.Append(tempResponse);
                }
                // tempResponse keeps the previous chunk when a poll finds no bytes, so this test
                // looks at the latest chunk read and not at the whole accumulated reply.
                if (tempResponse.Contains(EEPROM.Return_Line))
                {
                    // if we got the end of line char, we've got everything
                    Completed = true;
                }
            }

            Response = resBuilder.ToString();
            return ftdiStatus;
        }
        #endregion

        // Other functions
        /// <summary>
        /// This method searches USB devices for an ELREVAN25 encoder.
        /// </summary>
        /// <param name="ErrorMessage">Returns an error message in case of an error</param>
        /// <param name="ModelDatePresent">determines whether the EEPROM has valid Model, Date, and Program Date Codes</param>
        /// <returns>Returns True if an encoder is found. False is returned otherwise</returns>
        public bool Initialize(out string ErrorMessage, out bool ModelDatePresent)
        {
            ErrorMessage = "No encoder found";
            ModelDatePresent = false;
            FT_STATUS ftStatus;
            var ftDeviceCount = 0u;
            // Fallback entry used when a device's type name matches nothing in the list. It is
            // reset for each device, so an unmatched device is not judged by stale capabilities.
            FT_DEVICE_TYPE deviceType = FT_DEVICE_TYPE_LIST[4];
            // Only a zero device count ends the search here. The status of this count call is
            // overwritten by the list call below.
            ftStatus = FTDIDevice.GetNumberOfDevices(ref ftDeviceCount);
            if (ftDeviceCount == 0)
            {
                ErrorMessage = "No programming devices found";
                return EncoderConnected;
            }
            var ftDevice = new FT_DEVICE_INFO_NODE[ftDeviceCount];
            ftStatus = FTDIDevice.GetDeviceList(ftDevice);
            if (ftStatus == FT_STATUS.FT_OK)
            {
                // Devices are tried in list order, and the search stops at the first one
                // FindEncoders accepts. ErrorMessage ends up holding the message from the last
                // device probed, or the initial text if no device qualified.
                for (uint index = 0; index < ftDeviceCount; index++)
                {
                    deviceType = FT_DEVICE_TYPE_LIST[4];
                    foreach (var listedType in FT_DEVICE_TYPE_LIST)
                    {
                        // The name of the device's type enum value is compared with each listed
                        // name. An unknown type keeps the fallback entry.
                        if (ftDevice[index].Type.ToString().Equals(listedType.FT_DEVICE_TYPE_NAME))
                        {
                            deviceType = listedType;
                            break;
                        }
                    }

                    // Only UART adapters without MPSSE are probed; all others are skipped without
                    // being opened.
                    if (!deviceType.UART || deviceType.MPSSE) continue;
                    EncoderConnected = FindEncoders(ftDevice[index].SerialNumber, out ErrorMessage);
                    if (!EncoderConnected) continue;
                    // This reflects GetData's pass flag, so an encoder can be found with
                    // ModelDatePresent false when its stored model or date code is missing.
                    ModelDatePresent = GetData(out ErrorMessage);
                    break;
                }
            }

            return EncoderConnected;
        }

        /// <summary>
        /// This method searches USB devices for an ELREVAN25 encoder.
        /// </summary>
        /// <param name="ErrorMessage">Returns an error message in case of an error</param>
        /// <param name="FTDI_Serial_Number">Reference serial number of desired device</param>
        /// <param name="FoundModelDate">Returns whether a valid model and date were found in the current encoder</param>
        /// <returns>Returns True if an encoder is found. False is returned otherwise</returns>
        public bool Initialize(out string ErrorMessage, string FTDI_Serial_Number, out bool FoundModelDate)
        {
            ErrorMessage = "No encoder found";
            FoundModelDate = false;
            // Skips enumeration and probes only the given adapter. GetData runs only when the
            // device answered with the expected ID.
            EncoderConnected = FindEncoders(FTDI_Serial_Number,out ErrorMessage);
            if (EncoderConnected) FoundModelDate = GetData(out ErrorMessage);
            return EncoderConnected;
        }

        /// <summary>
        /// Stores the serial number used by every later on-demand open, then makes up to three open
        /// attempts 500 ms apart, cycling the USB port after each failure. Once the port is open it
        /// enters calibration mode, sends EE_dev and compares the normalized reply with DeviceID.
        /// Because tries is post-incremented in the do-while test, this repeats up to
        /// ConnectionAttemptsLimit + 1 times.
        /// </summary>
        public bool FindEncoders(string FTDI_Serial_Number,out string ErrorMessage)
        {
            string calibMessage;
            var response = string.Empty;
            var tries = 0;
            ErrorMessage = "";
            EncoderConnected = false;
            FTDISerialNumber = FTDI_Serial_Number;
            var operationStatus = FT_STATUS.FT_OTHER_ERROR;
            while (operationStatus != FT_STATUS.FT_OK && tries++ < 3)
            {
                // open the port
                operationStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                Thread.Sleep(500);
                // CyclePort makes the USB device re-enumerate before the next open attempt.
                if (operationStatus != FT_STATUS.FT_OK) FTDIDevice.CyclePort();
            }
            tries = 0;
            if (operationStatus != FT_STATUS.FT_OK)
            {
                EncoderConnected = false;
                ErrorMessage = "FTDI Error: " + operationStatus;
                FTDIDevice.Close();
                return EncoderConnected;
            }

            // ComPort records the driver's COM port name. Program asks the driver for the name
            // again and does not use this property.
            operationStatus = FTDIDevice.GetCOMPort(out response);
            ComPort = response;
            do
            {
                if (SetCalibMode(out calibMessage))
                {
                    operationStatus = FTDI_WriteReadExisting(EEPROM.EE_dev, ref response);
                    if (NormalizeStringResponse(response).Equals(DeviceID))
                        EncoderConnected = true;
                    else
                    {
                        // On a wrong ID the port is closed and the calibration flag is cleared, so
                        // the next pass reopens the port and sends the calibration commands again.
                        if (FTDIDevice.IsOpen)
                        {
                            FTDIDevice.Close();
                            Thread.Sleep(DefaultSleepTime);
                        }

                        _inCalibMode = false;
                    }
                }
                else
                {
                    if (FTDIDevice.IsOpen)
                    {
                        FTDIDevice.Close();
                        Thread.Sleep(DefaultSleepTime);
                    }
                    // Only a calibration-mode failure writes ErrorMessage. A device that answers
                    // with a different ID leaves the message as it was, which is empty on the
                    // first pass.
                    ErrorMessage = "Problem setting calibration mode.\n" + calibMessage;
                }
            } while (tries++ < ConnectionAttemptsLimit && !EncoderConnected);

            return EncoderConnected;
        }
        /// <summary>
        /// Liveness probe: sends Term_mode and counts the encoder as connected only when the whole
        /// reply equals EEPROM.Return_Line, ignoring case. A mismatch closes the port. While
        /// AllowSerialSemaphore is false nothing is sent and the result is false, because
        /// EncoderConnected is cleared first. _ftdiStatus reports the status of the last step
        /// taken.
        /// </summary>
        private bool CheckConnection(out string ErrorMessage, out FT_STATUS _ftdiStatus)
        {
            _ftdiStatus = FT_STATUS.FT_OTHER_ERROR;
            string Response = string.Empty;
            EncoderConnected = false;
            ErrorMessage = "";
            if (AllowSerialSemaphore)
            {
                try
                {
                    if (!FTDIDevice.IsOpen)
                    {
                        _ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                        // A bare Exception is not an FTDIException, so this path ends in the
                        // generic serial-error message.
                        if (_ftdiStatus != FT_STATUS.FT_OK) throw new Exception();
                    }
                    _ftdiStatus = FTDI_WriteReadExisting(EEPROM.Term_mode, ref Response);
                    if (Response.Equals(EEPROM.Return_Line, StringComparison.InvariantCultureIgnoreCase))
                        EncoderConnected = true;
                    else
                    {
                        EncoderConnected = false;
                        _ftdiStatus = FTDIDevice.Close();
                    }
                }
                catch (Exception e)
                {
                    EncoderConnected = false;
                    FTDIDevice.Close();
                    if (e is FTDIException)
                        ErrorMessage = "FTDI Error: " + e.Message;
                    else
                        ErrorMessage = "Error with serial connection.";
                }
            }
            return EncoderConnected;
        }
        /// <summary>
        /// Public form for callers that need only the yes/no answer; the FTDI status is discarded.
        /// </summary>
        public bool CheckConnection(out string ErrorMessage)
        {
            return CheckConnection(out ErrorMessage, out var _);
        }
        /// <summary>
        /// Gets the EEPROM data and sets the class variables accordingly.
        /// </summary>
        /// <param name="ErrorMessage">Returns String containing parameters that are missing</param>
        private bool GetData(out string ErrorMessage)
        {
            var ftdiStatus = FT_STATUS.FT_OTHER_ERROR;
            string message;
            string response = string.Empty;
            string deviceVariation = string.Empty;
            bool pass = true;

            ErrorMessage = "";
            DateCode = "FFFF"; // fairly arbitrary, but it is the number the EEPROM will have when it has never been programmed.

            // All the reads below run only after calibration mode is reached. Otherwise no
            // property changes except DateCode, which stays "FFFF".
            if (SetCalibMode(out message))
            {
                try
                {
                    if (!FTDIDevice.IsOpen)
                    {
                        ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                        if (ftdiStatus != FT_STATUS.FT_OK) throw new FTDIException(ftdiStatus);
                    }

                    // The revision is read first because it chooses the protocol command used when
                    // the model lookup fails, and because it is compared with the hex file's
                    // revision at the end.
                    ftdiStatus = FTDI_WriteReadExisting(EEPROM.EE_rev, ref response);
                    if (ftdiStatus != FT_STATUS.FT_OK) throw new FTDIException(ftdiStatus);
                    ProgrammedRevision = NormalizeStringResponse(response);
                    ftdiStatus = FTDI_WriteReadExisting(EEPROM.EE_get_model, ref response);
                    if (ftdiStatus != FT_STATUS.FT_OK) throw new FTDIException(ftdiStatus);
                    response = NormalizeStringResponse(response);

                    // The first lookup is by the stored model memory value. ModelEEPROMClass is
                    // cleared first, so a match from an earlier call does not survive a failed lookup.
                    ModelEEPROMClass = null;
                    // Primary lookup: the stored model value is matched against each entry's
                    // MemoryValue, ignoring case, and the first match wins.
                    foreach (var entry in ELREVANEncoderModelLookup)
                    {
                        if (entry.MemoryValue.Equals(response, StringComparison.InvariantCultureIgnoreCase))
                        {
                            ModelEEPROMClass = entry;
                            break;
                        }
                    }

                    // Fallback for an EEPROM without a recognised model value: the entry is chosen
                    // by protocol and device variation instead. pass is already false at this
                    // point, so the caller learns the data is incomplete even when the fallback
                    // finds a match.
                    if (ModelEEPROMClass == null)
                    {
                        pass = false;
                        ErrorMessage += "EEPROM data missing. ";
                        // Revisions 0A to 0D and 10 read the protocol with the old command. Every
                        // other revision string uses the new command, including strings that are
                        // not hex. The comparison is exact and case-sensitive, so "0a" takes the
                        // new path.
                        if (ProgrammedRevision.Equals("10") | ProgrammedRevision.Equals("0A") | ProgrammedRevision.Equals("0B") | ProgrammedRevision.Equals("0C") | ProgrammedRevision.Equals("0D"))
                        {
                            ftdiStatus = FTDI_WriteReadExisting(EEPROM.EE_protocol_old, ref response);
                        }
                        else ftdiStatus = FTDI_WriteReadExisting(EEPROM.EE_protocol_new, ref response);
                        if (ftdiStatus != FT_STATUS.FT_OK) throw new FTDIException(ftdiStatus);
                        response = NormalizeStringResponse(response);

                        ftdiStatus = FTDI_WriteReadExisting(EEPROM.EE_device_variation, ref deviceVariation);
                        if (ftdiStatus != FT_STATUS.FT_OK) throw new FTDIException(ftdiStatus);
                        deviceVariation = NormalizeStringResponse(deviceVariation);

                        // Protocol and device variation must both match, ignoring case; the first
                        // entry that matches both is used.
                        foreach (var entry in ELREVANEncoderModelLookup)
                        {
                            if (entry.Protocol.Equals(response, StringComparison.InvariantCultureIgnoreCase)
                                && entry.DeviceVariation.Equals(deviceVariation, StringComparison.InvariantCultureIgnoreCase))
                            {
                                ModelEEPROMClass = entry;
                                break;
                            }
                        }
                    }
                    // Only the B0 encoder type is asked for an RS485 address. For other types
                    // RS485Address keeps its previous value, which is empty on a new instance.
                    if (ModelEEPROMClass.EncoderType.Equals("B0"))
                    {
                        ftdiStatus = FTDI_WriteReadExisting(EEPROM.EE_get_RS485_address, ref response);
                        if (ftdiStatus != FT_STATUS.FT_OK) throw new FTDIException(ftdiStatus);
                        RS485Address = NormalizeStringResponse(response);
                    }
                    if (ModelEEPROMClass.DeviceVariation == "05" || ModelEEPROMClass.DeviceVariation == "06")
                    {
                        ftdiStatus = FTDI_WriteReadExisting(EEPROM.EE_datarate, ref response);
                        if (ftdiStatus != FT_STATUS.FT_OK) throw new FTDIException(ftdiStatus);
                        // Int32.Parse throws on a reply that is not hex. That exception is not an
                        // FTDIException, so it ends in the catch with the serial-connection
                        // message.
                        Datarate = Int32.Parse(NormalizeStringResponse(response), System.Globalization.NumberStyles.HexNumber);
                    }
                    ftdiStatus = FTDI_WriteReadExisting(EEPROM.EE_get_date_code, ref response);
                    if (ftdiStatus != FT_STATUS.FT_OK) throw new FTDIException(ftdiStatus);
                    DateCode = NormalizeStringResponse(response);
                    
                    // The zero offset uses the length-based helper, which waits for at least two
                    // bytes instead of a single fixed pause.
                    ftdiStatus = FTDI_WriteReadLength(EEPROM.EE_get_zero_offset, 2, ref response);
                    if (ftdiStatus != FT_STATUS.FT_OK) throw new FTDIException(ftdiStatus);
                    // Parsed as hex, so "01F4" gives 500. The value is stored as read; GetPosition
                    // applies it to a 14-bit reading.
                    ZeroOffset = Int32.Parse(NormalizeStringResponse(response),NumberStyles.HexNumber);
                    // FFFF is the unprogrammed value. It marks the data incomplete and is replaced
                    // with "0000", so SetEEPROM calls that pass this DateCode write 00 and 00.
                    if (DateCode.Equals("FFFF", StringComparison.InvariantCultureIgnoreCase))
                    {
                        pass = false;
                        ErrorMessage += "Datecode missing. ";
                        DateCode = "0000";
                    }

                    ftdiStatus = FTDI_WriteReadExisting(EEPROM.EE_get_GUI, ref response);
                    if (ftdiStatus != FT_STATUS.FT_OK) throw new FTDIException(ftdiStatus);
                    GUIVersion = NormalizeStringResponse(response);

                    ftdiStatus = FTDI_WriteReadExisting(EEPROM.EE_get_factory, ref response);
                    if (ftdiStatus != FT_STATUS.FT_OK) throw new FTDIException(ftdiStatus);
                    Factory = NormalizeStringResponse(response);

                    ftdiStatus = FTDI_WriteReadExisting(EEPROM.EE_get_program_date, ref response);
                    if (ftdiStatus != FT_STATUS.FT_OK) throw new FTDIException(ftdiStatus);
                    response = NormalizeStringResponse(response);
                    ProgramDate = DecodeDateString(response, out message);
                    // Both revisions are compared as hex numbers, so a stored "0E" (14) against a
                    // file revision "10" (16) flags an update. GetFileRevision returns "00" when
                    // the hex file is absent or unreadable, so no update is flagged then. A stored
                    // revision that is not hex throws into the catch.
                    if (Int32.Parse(ProgrammedRevision,NumberStyles.HexNumber) < Int32.Parse(GetFileRevision(out message,ModelEEPROMClass.DefaultHexFile),NumberStyles.HexNumber))
                    {
                        UpdateAvailable = true;
                    }
                    else
                    {
                        UpdateAvailable = false;
                    }

                }
                catch (Exception e)
                {
                    // Any exception ends the read with pass set to false and the port closed. This
                    // includes a failed parse and a model lookup that leaves ModelEEPROMClass
                    // null. Properties assigned before the failure keep their new values.
                    pass = false;
                    if (e is FTDIException)
                        ErrorMessage = "FTDI Error: " + e.Message;
                    else
                        ErrorMessage = "Error with serial connection.";
                    FTDIDevice.Close();
                }
            }

            return pass;
        }

        /// <summary>
        /// Sets Calibration mode
        /// </summary>
        /// <param name="ErrorMessage">Returns error message. Empty if no error occurred.</param>
        /// <returns>True or False</returns>
        private bool SetCalibMode(out string ErrorMessage)
        {
            var ftdiStatus = FT_STATUS.FT_OTHER_ERROR;
            string response = string.Empty;
            ErrorMessage = "";
            // The flag acts as a cache: once it is set, no commands are sent until ResetEncoder,
            // SetZero or a wrong ID in FindEncoders clears it.
            if (!_inCalibMode)
            {
                try
                {
                    if (!FTDIDevice.IsOpen)
                    {
                        ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                        if (ftdiStatus != FT_STATUS.FT_OK) throw new FTDIException(ftdiStatus);
                    }
                    // send termination mode
                    ftdiStatus = FTDI_WriteReadExisting(EEPROM.Term_mode, ref response);
                    if (ftdiStatus != FT_STATUS.FT_OK) throw new FTDIException(ftdiStatus);
                    // send calibration mode
                    ftdiStatus = FTDI_WriteReadExisting(EEPROM.Calib_mode, ref response);
                    if (ftdiStatus != FT_STATUS.FT_OK) throw new FTDIException(ftdiStatus);
                    // if it passed, set the calibration flag
                    _inCalibMode = true;
                }
                catch (Exception e)
                {
                    _inCalibMode = false;
                    if (e is FTDIException)
                        ErrorMessage = "FTDI Error: " + e.Message;
                    else
                        ErrorMessage = e.Message;
                }
            }

            return _inCalibMode;
        }

        /// <summary>
        /// Resets the encoder.
        /// </summary>
        /// <returns>True if the encoder responds after the reset</returns>
        public bool ResetEncoder(out string ErrorMessage)
        {
            bool retBool = false;
            FT_STATUS ftdiStatus;
            string response = string.Empty;
            ErrorMessage = string.Empty;
            // The flag is cleared first, even when no encoder is connected, because a reset is how
            // this class leaves calibration mode. GetPosition and GetTurns call this method for
            // exactly that.
            _inCalibMode = false;
            try
            {
                if (EncoderConnected)
                {
                    if (!FTDIDevice.IsOpen)
                    {
                        ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                        if (ftdiStatus != FT_STATUS.FT_OK) throw new FTDIException(ftdiStatus);
                    }
                    ftdiStatus = FTDI_WriteReadExisting(EEPROM.Reset_enc, ref response);
                    if (ftdiStatus != FT_STATUS.FT_OK) throw new FTDIException(ftdiStatus);
                    // The port is closed and the encoder is given PowerOnTime to restart.
                    // CheckConnection then reopens and probes it. Its result is returned and also
                    // updates EncoderConnected.
                    FTDIDevice.Close();
                    Thread.Sleep(PowerOnTime);
                    retBool = CheckConnection(out ErrorMessage, out ftdiStatus);
                }
                else
                {
                    // With no connected encoder the port is only closed, and false is returned
                    // with an empty message.
                    FTDIDevice.Close();
                    Thread.Sleep(DefaultSleepTime);
                }
            }
            catch (Exception e)
            {
                FTDIDevice.Close();
                Thread.Sleep(DefaultSleepTime);
                if (e is FTDIException)
                    ErrorMessage = "FTDI Error: " + e.Message;
                else
                    ErrorMessage = e.Message;
            }
            return retBool;
        }
        /// <summary>
        /// Gets position from encoder
        /// </summary>
        /// <param name="ErrorMessage">Returns an error message in case of an error</param>
        /// <returns>Returns position of encoder</returns>
        public int GetPosition(out string ErrorMessage)
        {
            int retValue = 0;
            ErrorMessage = string.Empty;
            FT_STATUS ftdiStatus;
            string response = string.Empty;
            try
            {
                if (EncoderConnected)
                {
                    // Position reads are made outside calibration mode, so an open calibration
                    // session is ended with a reset first. The reset's error message is discarded.
                    if (_inCalibMode) ResetEncoder(out var _);
                    if (!FTDIDevice.IsOpen)
                    {
                        ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                        if (ftdiStatus != FT_STATUS.FT_OK) throw new FTDIException(ftdiStatus);
                    }
                    ftdiStatus = FTDI_WriteReadLength(EEPROM.Get_pos, 2, ref response);
                    if (ftdiStatus != FT_STATUS.FT_OK) throw new FTDIException(ftdiStatus);
                    response = NormalizeStringResponse(response);
                    retValue = Int32.Parse(response, NumberStyles.HexNumber);
                    // Keeps the low 14 bits, then subtracts the zero offset and wraps the result
                    // into 0 to 0x3FFF. Example: raw 16 with ZeroOffset 100 gives -84, which wraps
                    // to 16300. At 12-bit resolution that value is shifted right by 2, giving
                    // 4075.
                    retValue &= 0x3FFF;
                    retValue -= ZeroOffset;
                    if (retValue < 0) retValue += 0x4000;
                    if (Resolution == 12) retValue >>= 2;
                }
            }
            catch (Exception e)
            {
                // A failure returns 0 with a message, so callers must check ErrorMessage to tell
                // it apart from a real zero position. When EncoderConnected is false, 0 comes back
                // with an empty message.
                FTDIDevice.Close();
                Thread.Sleep(DefaultSleepTime);
                if (e is FTDIException)
                    ErrorMessage = "FTDI Error: " + e.Message;
                else
                    ErrorMessage = e.Message;
            }

            return retValue;
        }
        /// <summary>
        /// Gets turn count from encoder
        /// </summary>
        /// <param name="ErrorMessage">Returns an error message in case of an error</param>
        /// <returns>Returns turncount of encoder</returns>
        public int GetTurns(out string ErrorMessage)
        {
            int retValue = 0;
            ErrorMessage = string.Empty;
            short tempShort;
            FT_STATUS ftdiStatus;
            string response = string.Empty;
            try
            {
                if (EncoderConnected)
                {
                    if (_inCalibMode) ResetEncoder(out var _);
                    // make sure it's open
                    if (!FTDIDevice.IsOpen)
                    {
                        // try to open it up
                        ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                        // if we still didn't open it, return that
                        if (ftdiStatus != FT_STATUS.FT_OK) throw new FTDIException(ftdiStatus);
                    }
                    ftdiStatus = FTDI_WriteReadLength(EEPROM.Get_turns, 2, ref response);
                    if (ftdiStatus != FT_STATUS.FT_OK) throw new FTDIException(ftdiStatus);
                    response = NormalizeStringResponse(response);
                    retValue = Int32.Parse(response, NumberStyles.HexNumber);
                    // Sign-extends a 14-bit turn count. Shifting left by 2 puts bit 13 into the
                    // sign bit of the 16-bit short, and the arithmetic right shift brings it back
                    // down. Raw 0x3FFF becomes 0xFFFC, then short -4, then -1. Raw 0x1FFF becomes
                    // 32764, then 8191. Bits above bit 13 are dropped by the cast.
                    retValue <<= 2;
                    tempShort = (short) retValue;
                    retValue = tempShort;
                    retValue >>= 2;
                }
            }
            catch (Exception e)
            {
                FTDIDevice.Close();
                Thread.Sleep(DefaultSleepTime);
                if (e is FTDIException)
                    ErrorMessage = "FTDI Error: " + e.Message;
                else
                    ErrorMessage = e.Message;
            }

            return retValue;
        }
        /// <summary>
        /// Runs the routine that sets the encoder zero position and save to EEPROM
        /// </summary>
        /// <returns>True if the encoder data was read back after zeroing and the new zero is where the
        /// position was</returns>
        public bool SetZero(out string ErrorMessage)
        {
            bool retBool = false;
            FT_STATUS ftdiStatus;
            string response = string.Empty;
            ErrorMessage = string.Empty;
            _inCalibMode = false;
            try
            {
                if (EncoderConnected)
                {
                    if (!FTDIDevice.IsOpen)
                    {
                        ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                        if (ftdiStatus != FT_STATUS.FT_OK) throw new FTDIException(ftdiStatus);
                    }
                    int old_zero;
                    // The encoder is reset first, so the position is read and the zero set outside
                    // calibration mode.
                    ResetEncoder(out response);
                    // Converts the current zeroed position back to a raw count, which approximates
                    // the offset the encoder should now store; a 12-bit position is first scaled
                    // back to 14 bits.
                    old_zero = GetPosition(out var _);
                    if (Resolution == 12) old_zero <<= 2;
                    // Example at 14-bit resolution: position 200 with ZeroOffset 16300 gives (200
                    // + 16300) % 16384 = 116. At 12-bit resolution the position is first shifted
                    // left by 2, so its low two bits are lost.
                    old_zero = (old_zero + ZeroOffset) % 16384;
                    // Set_zero is sent outside calibration mode, after the reset above. The port
                    // is then closed and the encoder given PowerOnTime before GetData reopens it
                    // and reads the new ZeroOffset.
                    ftdiStatus = FTDI_WriteReadExisting(EEPROM.Set_zero, ref response);
                    if (ftdiStatus != FT_STATUS.FT_OK) throw new FTDIException(ftdiStatus);
                    FTDIDevice.Close();
                    Thread.Sleep(PowerOnTime);
                    // GetData's pass flag is the first condition, so a missing model or date code
                    // after zeroing also makes SetZero return false. Range(old_zero - 5, 11)
                    // covers old_zero - 5 through old_zero + 5; with old_zero 116, a read-back
                    // offset from 111 to 121 passes.
                    retBool = GetData(out ErrorMessage);
                    // The new offset must lie within 5 counts of the expected zero.
                    if (!Enumerable.Contains(Enumerable.Range(old_zero - 5, 11), ZeroOffset)) retBool = false;
                }
                else
                {
                    FTDIDevice.Close();
                    Thread.Sleep(DefaultSleepTime);
                }
            }
            catch (Exception e)
            {
                FTDIDevice.Close();
                Thread.Sleep(DefaultSleepTime);
                if (e is FTDIException)
                    ErrorMessage = "FTDI Error: " + e.Message;
                else
                    ErrorMessage = e.Message;
            }
            return retBool;
        }
        /// <summary>
        /// Returns the encoder model as a string. Checks connection before returning the model.
        /// </summary>
        /// <returns>The encoder model. "No encoder connected" if not connected.</returns>
        public override string ToString()
        {
            // Does serial I/O on every call and closes the port when there is no reply. Model
            // is empty if no model has been identified.
            return CheckConnection(out var _, out var _) ? Model : "No encoder connected";
        }

        #region programmingHelpers
        /// <summary>
        /// Reflashes the encoder in several steps. It confirms the encoder answers and releases the
        /// FTDI handle so the external tool can open the COM port. It then decrypts the chosen hex
        /// file into the bootloader folder, runs the tool with a 30 second limit and deletes the
        /// decrypted image. On success it either rewrites the EEPROM identity fields or only
        /// re-reads them through GetData.
        /// </summary>
        public bool Program(out string ErrorMessage, bool WriteEEPROM, string hexFile, string guiVersion, string rs485Address)
        {
            bool retBool; // the actual return
            ErrorMessage = "";

            // make sure there's an encoder connected to program
            if (!CheckConnection(out var errStr, out var _))
            {
                retBool = false;
                ErrorMessage = errStr;
                // The early return leaves the serial-access flag set to true, so later probes
                // still reach the port.
                AllowSerialSemaphore = true;
                return retBool;
            }

            // From here AllowSerialSemaphore stays false, so CheckConnection on any instance does
            // nothing while the tool uses the port. Both return statements below set it back to
            // true.
            AllowSerialSemaphore = false;
            int exitCode = 0;

            ErrorMessage = "";
            bool filesPresent = true;
            retBool = false;

            // get the stored (hashed) name of the hex file
            var hashedHexFile = GetHashedHexFile(hexFile);


            // close will release the port
            FT_STATUS operationStatus = FTDIDevice.GetCOMPort(out var portName);
            // The port name is read before the handle is closed, because GetCOMPort works through
            // the open handle. The short pauses separate stopping the input task, closing, and the
            // later checks.
            Thread.Sleep(50);
            operationStatus = FTDIDevice.StopInTask();
            Thread.Sleep(50);
            operationStatus = FTDIDevice.Close();
            Thread.Sleep(200);


            // This changes the working directory of the whole process to the executable's folder.
            // The relative bootloader paths below, including the tool path and its working
            // directory, are resolved against it.
            var currentDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            Directory.SetCurrentDirectory(currentDir);
            string[] necessaryFiles =
            {
                Path.Combine("sqldrivers", "qsqlite4.dll"),
                "AN1310cl.exe",
                "devices.db",
                "libgcc_s_dw2-1.dll",
                "mingwm10.dll",
                "QtCore4.dll",
                "QtSql4.dll"
            };

            string bootLocation = "bootloader";
            // build the run details for the bootloader
            string exeFile = bootLocation + "\\An1310cl.exe";
            string decryptHexLocation = "bootloader\\loadable.hex";
            // The encrypted image sits under the hex location. It is decrypted to
            // bootloader\loadable.hex, the name passed to the tool with -r, which the tool finds
            // through its working directory. The COM port name and the shared BaudRate are also
            // put on the command line.
            string hexFilePath = Path.Combine(currentDir, ELREVAN2425_Hex_Location, hashedHexFile);
            string decryptHexFilePath = Path.Combine(currentDir, decryptHexLocation);
            DecryptFile(hexFilePath, decryptHexFilePath, passPhrase, saltKey);
            string exeArgument = "-d " + portName + " -b " + BaudRate + " -p -m -v -r loadable.hex";

            // make sure the port is closed first
            if (FTDIDevice.IsOpen)
            {
                // If the handle still reports open after Close, a port reset and a one-second wait
                // give it one more chance before the update is abandoned.
                operationStatus = FTDIDevice.ResetPort();
                Thread.Sleep(1000);
                // This return sets AllowSerialSemaphore back and deletes the decrypted image.
                if (FTDIDevice.IsOpen)
                {
                    retBool = false;
                    ErrorMessage = "FTDI device wouldn't close";
                    AllowSerialSemaphore = true;
                    File.Delete(decryptHexFilePath);
                    return retBool;
                }
            }

            // make sure all the stuff is there
            foreach (string file in necessaryFiles)
            {
                // Every support file must exist under the bootloader folder, and so must the
                // decrypted image. Any one that is missing skips the tool run.
                if (!File.Exists(currentDir + "\\" + bootLocation + "\\" + file))
                    filesPresent = false;
            }
            if (!File.Exists(currentDir + "\\" + decryptHexLocation)) filesPresent = false;

            // if everything's there, call the executable

            if (filesPresent)
            {
                // make the bootloader process
                var myProcess = new Process();
                // The tool runs with no window and with standard output redirected; the output is
                // not used to decide the result.
                myProcess.StartInfo.CreateNoWindow = true;
                myProcess.StartInfo.FileName = exeFile;
                myProcess.StartInfo.WorkingDirectory = bootLocation;
                myProcess.StartInfo.Arguments = exeArgument;
                myProcess.StartInfo.UseShellExecute = false;
                myProcess.StartInfo.RedirectStandardOutput = true;
                try
                {
                    // run the bootloader
                    myProcess.Start();
                    // Stdout is drained in the background, so the tool cannot stall on a full
                    // pipe and the 30 second wait applies; a tool still running makes ExitCode throw.
                    myProcess.StandardOutput.ReadToEndAsync();
                    myProcess.WaitForExit(30000); // wait 30 seconds
                    exitCode = myProcess.ExitCode;
                }
                catch (Exception)
                {
                    retBool = false;
                    ErrorMessage = "Issue calling bootloader exe";
                }
                // close the bootloader and examine the result/set the error message
                myProcess.Close();
                // When the catch ran, exitCode stays 0 and the catch's message stands.
                if (exitCode != 0)
                {
                    // The non-zero exit code itself, as decimal text, becomes ErrorMessage.
                    retBool = false;
                    ErrorMessage = exitCode.ToString();
                }
                else if (ErrorMessage.Equals(""))
                {
                    // Success needs both exit code 0 and no message set by the catch above.
                    retBool = true;
                    ErrorMessage = "";
                }

                // delete the decrypted file after use
                File.Delete(decryptHexFilePath);
            }
            else
            {
                // something's off, return with an error message
                retBool = false;
                ErrorMessage = "Files missing";
                try
                {
                    // attempt to delete the decrypted file after use
                    File.Delete(decryptHexFilePath);
                }
                catch (Exception)
                {
                    // do nothing... may have failed to decrypt
                }
            }

            AllowSerialSemaphore = true;
            // With WriteEEPROM set, the identity fields are rewritten from this object's Model,
            // Factory and DateCode as read before programming, plus the given GUI version and
            // RS485 address. Without it, a successful run only refreshes the properties through
            // GetData, whose result does not change the return value.
            if (retBool & WriteEEPROM) retBool = SetEEPROM(out ErrorMessage, Model, Factory, DateCode, guiVersion, rs485Address);
            else if (retBool)
            {
                GetData(out errStr);
            }
            return retBool;
        }

        /// <summary>
        /// Needs GetData to have set ProgrammedRevision and ModelEEPROMClass first. An empty
        /// revision makes the hex parse throw, and a null model throws on DefaultHexFile.
        /// </summary>
        public bool Program(out string ErrorMessage, bool WriteEEPROM, string guiVersion)
        {
            // A revision below 0x0F, for example "0E" (14), gets "54" as the RS485 address. Later
            // revisions keep the address read from the encoder.
            if (Int32.Parse(ProgrammedRevision,NumberStyles.HexNumber) < 0x0f)
            {
                // clearly nobody's set it, just set it to the hard coded default as a last resort
                return Program(out ErrorMessage, WriteEEPROM, ModelEEPROMClass.DefaultHexFile, guiVersion, "54");
            }
            return Program(out ErrorMessage, WriteEEPROM, ModelEEPROMClass.DefaultHexFile, guiVersion, RS485Address);
        }

        /// <summary>
        /// Rewrites the identity fields with the current Model, Factory, DateCode and RS485Address,
        /// changing only the GUI ID.
        /// </summary>
        private bool SetEEPROM(out string ErrorMessage, string GUI_ID)
        {
            return SetEEPROM(out ErrorMessage, Model, Factory, DateCode, GUI_ID, RS485Address);
        }
        /// <summary>
        /// Writes the RS485 address to the encoder and reads its data back.
        /// </summary>
        public bool SetEEPROMRS485(out string ErrorMessage, string GUI_ID, string rs485Address)
        {
            bool retBool;
            string response = string.Empty;
            string calibMessage = string.Empty;
            int tries = 0;
            FT_STATUS ftdiStatus = FT_STATUS.FT_OTHER_ERROR;
            retBool = false;
            ErrorMessage = "Error verifying programming";
            // This should put us into FAC mode
            SetCalibMode(out calibMessage);
            try
            {
                if (!FTDIDevice.IsOpen)
                {
                    ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                    if (ftdiStatus != FT_STATUS.FT_OK) throw new FTDIException(ftdiStatus);
                }

                // Up to three passes. Each pass writes the address (for B0 types only), resets the
                // encoder and re-reads it with GetData, stopping once GetData passes. GetData
                // leaves calibration mode set, so any pass after the first sends the address in
                // calibration mode again.
                while (tries++ < 3 & !retBool)
                {
                    if (EncoderType.Equals("B0"))
                    {
                        ftdiStatus = FTDI_WriteReadExisting(EEPROM.EE_set_RS485_address + rs485Address, ref response);
                        if (ftdiStatus != FT_STATUS.FT_OK) throw new FTDIException(ftdiStatus);
                    }

                    ResetEncoder(out response);
                    // re-get the data from encoder
                    retBool = GetData(out ErrorMessage);
                    if (retBool) ErrorMessage = "";
                }
            }
            catch (Exception e)
            {
                retBool = false;
                if (e is FTDIException)
                    ErrorMessage = "FTDI Error: " + e.Message;
                else
                    ErrorMessage = "Error with serial connection.";
            }

            return retBool;
        }

        /// <summary>
        /// Keeps Factory, DateCode and RS485Address as they are and sets only the model and the GUI
        /// ID.
        /// </summary>
        public bool SetEEPROM(out string ErrorMessage, string GUI_ID, string model)
        {
            return SetEEPROM(out ErrorMessage, model, Factory, DateCode, GUI_ID, RS485Address);
        }

        public bool SetEEPROM(out string ErrorMessage, string model, string factory, string datecode, string gui_ID, string rs485Address)
        {
            bool retBool;
            string response = string.Empty;
            string calibMessage = string.Empty;
            string modelNumber = string.Empty;
            string encoderType = string.Empty;
            string nistDate = string.Empty;
            int tries = 0;
            FT_STATUS ftdiStatus = FT_STATUS.FT_OTHER_ERROR;
            retBool = false;
            ErrorMessage = "Error verifying programming";

            // temporary hack to set the model like you want it to be set
            foreach (ModelEEPROMClass entry in ELREVANEncoderModelLookup)
            {
                // The model name is matched exactly and case-sensitively. A match replaces
                // ModelEEPROMClass at once, before anything is written, and supplies the memory
                // value and encoder type to store.
                if (entry.Model.Equals(model))
                {
                    ModelEEPROMClass = entry;
                    modelNumber = ModelEEPROMClass.MemoryValue;
                    encoderType = ModelEEPROMClass.EncoderType;
                    break;
                }
            }

            // An unknown model returns before any serial I/O and leaves ModelEEPROMClass
            // unchanged.
            if (String.IsNullOrEmpty(modelNumber))
            {
                retBool = false;
                ErrorMessage = "Encoder missing model number.";

                return retBool;
            }
            SetCalibMode(out calibMessage);
            try
            {
                if (!FTDIDevice.IsOpen)
                {
                    ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                    if (ftdiStatus != FT_STATUS.FT_OK) throw new FTDIException(ftdiStatus);
                }

                // Up to three write-and-verify passes. Each pass writes every field again, then
                // stops once GetData passes after a reset.
                while (tries++ < 3 & !retBool)
                {
                    ftdiStatus = FTDI_WriteReadExisting(EEPROM.EE_set_model + modelNumber, ref response);
                    if (ftdiStatus != FT_STATUS.FT_OK) throw new FTDIException(ftdiStatus);
                    ftdiStatus = FTDI_WriteReadExisting(EEPROM.EE_set_type + encoderType, ref response);
                    if (ftdiStatus != FT_STATUS.FT_OK) throw new FTDIException(ftdiStatus);
                    // The four-character date code is split into two two-character writes, so
                    // "1234" sends "12" to the high field and "34" to the low one. A shorter
                    // string throws into the catch, which reports a serial-connection error.
                    ftdiStatus = FTDI_WriteReadExisting(EEPROM.EE_set_date_code_hi + datecode.Substring(0, 2), ref response);
                    if (ftdiStatus != FT_STATUS.FT_OK) throw new FTDIException(ftdiStatus);
                    ftdiStatus = FTDI_WriteReadExisting(EEPROM.EE_set_date_code_lo + datecode.Substring(2, 2), ref response);
                    if (ftdiStatus != FT_STATUS.FT_OK) throw new FTDIException(ftdiStatus);
                    ftdiStatus = FTDI_WriteReadExisting(EEPROM.EE_set_factory + factory, ref response);
                    if (ftdiStatus != FT_STATUS.FT_OK) throw new FTDIException(ftdiStatus);
                    nistDate = GetNistDateToString(); //set to today's date
                    // The program date string is split the same way: the first two characters go
                    // to the high field and the next two to the low one.
                    ftdiStatus = FTDI_WriteReadExisting(EEPROM.EE_set_program_date_hi + nistDate.Substring(0, 2), ref response);
                    if (ftdiStatus != FT_STATUS.FT_OK) throw new FTDIException(ftdiStatus);
                    ftdiStatus = FTDI_WriteReadExisting(EEPROM.EE_set_program_date_lo + nistDate.Substring(2, 2), ref response);
                    if (ftdiStatus != FT_STATUS.FT_OK) throw new FTDIException(ftdiStatus);
                    ftdiStatus = FTDI_WriteReadExisting(EEPROM.EE_set_GUI + gui_ID, ref response);
                    if (ftdiStatus != FT_STATUS.FT_OK) throw new FTDIException(ftdiStatus);
                    if (ModelEEPROMClass.EncoderType.Equals("B0"))
                    {
                        ftdiStatus = FTDI_WriteReadExisting(EEPROM.EE_set_RS485_address + rs485Address, ref response);
                        if (ftdiStatus != FT_STATUS.FT_OK) throw new FTDIException(ftdiStatus);
                    }

                    // The reset's message is overwritten by GetData's message, which is then
                    // cleared when verification passes.
                    ResetEncoder(out ErrorMessage);
                    // re-get the data from encoder
                    retBool = GetData(out ErrorMessage);
                    if (retBool) ErrorMessage = "";
                }
            }
            catch (Exception e)
            {
                retBool = false;
                if (e is FTDIException)
                    ErrorMessage = "FTDI Error: " + e.Message;
                else
                    ErrorMessage = "Error with serial connection.";
            }
            return retBool;
        }

        #endregion
        /// <summary>
        /// Static, so it works without an instance and without a connection. It decrypts the
        /// model's hex file beside the encrypted one as loadable.hex, scans it from the end and
        /// returns the two characters that follow a fixed eight-character marker. It returns "00"
        /// when the file is missing, when no line matches, or when a scanned line is too short and
        /// the substring call throws.
        /// </summary>
        public static string GetFileRevision(out string ErrorMessage, string HexFile)
        {
            ErrorMessage = "";
            string revNum = "00";
            // gets the Exe directory
            var currentDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            var hexLocation = ELREVAN2425_Hex_Location;
            // the hex file actually sepecified in file
            var hexFilePath = GetHashedHexFile(HexFile);

            // where it is on the system
            hexFilePath = Path.Combine(currentDir, hexLocation, hexFilePath);
            // decrypted file location
            var decryptedHexFilePath = Path.Combine(currentDir, hexLocation, "loadable.hex");
            string[] hexFileLines = null;
            if (File.Exists(hexFilePath))
            {
                DecryptFile(hexFilePath, decryptedHexFilePath, passPhrase, saltKey);
                hexFileLines = File.ReadAllLines(decryptedHexFilePath);
                bool found = false;
                int counter = 1;
                try
                {
                    // counter starts at 1 and stops before hexFileLines.Length, so line 0 is never
                    // checked.
                    while (!found & counter < hexFileLines.Length)
                    {
                        // Lines are taken from last to first. Each line loses its first three
                        // characters before the next eight are compared with the marker, so the
                        // revision comes from characters 11 and 12 of the original line.
                        var line = hexFileLines[hexFileLines.Length - (counter++)];
                        line = line.Substring(3, line.Length - 3);
                        if (line.Substring(0, 8).Equals("00800007"))
                        {
                            revNum = line.Substring(8, 2);
                            found = true;
                        }

                    }

                    // After a normal scan the decrypted copy is removed, so only the encrypted
                    // file stays in the hex folder.
                    File.Delete(decryptedHexFilePath);
                }
                catch (Exception)
                {
                    return "00";
                }
            }
            return revNum;
        }

        /// <summary>
        /// Only closes the FTDI handle. The static AllowSerialSemaphore and the cached properties
        /// are left as they are.
        /// </summary>
        public void Dispose()
        {
            FTDIDevice.Close();
        }
        #endregion
    }
}
