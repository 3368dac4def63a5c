/*
 * Drives one encoder over an FTDI USB serial chip: it finds and opens the chip, switches the
 * encoder into calibration mode with text commands, and reads or writes EEPROM fields through
 * short write-then-read exchanges. Every I/O helper reopens the shared FTDIDevice with
 * FTDISerialNumber when it is closed, so FindEncoders (directly or through Initialize) must set
 * that serial number before anything else talks to the device. EEPROM reads and writes go through
 * SetCalibMode, which sends its commands only while _inCalibMode is false. ResetEncoder clears
 * that flag, closes the port, waits for power-on and re-checks the link. Firmware updates close
 * the port and hand it to an external loader process fed with a decrypted hex image, then
 * optionally rewrite the EEPROM identity fields.
 */
using FTD2XX_NET;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

namespace PriveTix
{
    /// <summary>
    /// ELREVAN1131Quad object
    /// </summary>
    public class ELREVAN1131 : IAMTEncoder, IDisposable
    {
        #region Constructor and Class Properties

        /// <summary>
        /// Set true by SetCalibMode only after both of its commands return FT_OK. While true,
        /// SetCalibMode returns at once without touching the port. ResetEncoder and a failed
        /// identity check in FindEncoders set it back to false, so the next SetCalibMode sends the
        /// calibration commands again.
        /// </summary>
        private bool _inCalibMode;

        /// <summary>
        /// Last programmed firmware revision
        /// </summary>
        public string ProgrammedRevision { get; private set; }
        /// <summary>
        /// Encoder model
        /// </summary>
        public string Model { get { return ModelEEPROMClass == null ? string.Empty : ModelEEPROMClass.Model; } }
        /// <summary>
        /// Resolution of Encoder
        /// </summary>
        public int Resolution { get; private set; }
        /// <summary>
        /// Poles of encoder
        /// </summary>
        public int Poles { get; private set; }
        /// <summary>
        /// Direction of Motion
        /// </summary>
        public int Direction { get; private set; }
        /// <summary>
        /// U programmed value
        /// </summary>
        public int U { get; private set; }
        /// <summary>
        /// V programmed value
        /// </summary>
        public int V { get; private set; }
        /// <summary>
        /// W programmed value
        /// </summary>
        public int W { get; private set; }
        /// <summary>
        /// Datecode
        /// </summary>
        public string DateCode { get; private set; }
        /// <summary>
        /// Factory ID
        /// </summary>
        public string Factory { get; private set; }
        /// <summary>
        /// Last programming date
        /// </summary>
        public DateTime ProgramDate { get; private set; }
        /// <summary>
        /// Last programmed GUI version
        /// </summary>
        public string GUIVersion { get; private set; }
        /// <summary>
        /// Error data decoded from EEPROM
        /// </summary>
        public EncoderResources.ELREVAN1131.ErrorData Errors { get; private set; }
        /// <summary>
        /// Connection Status
        /// </summary>
        public bool EncoderConnected { get; private set; }
        /// <summary>
        /// Model data from the library
        /// </summary>
        public EncoderResources.ModelEEPROMClass ModelEEPROMClass { get; private set; }
        /// <summary>
        /// Serial Port Encoder is connected to
        /// </summary>
        public string ComPort { get; private set; }
        /// <summary>
        /// FTDI chip serial number
        /// </summary>
        public string FTDISerialNumber { get; private set; }
        /// <summary>
        /// File firmware version
        /// </summary>
        public string FileVersion { get { return GetFileRevision(out _); } }
        /// <summary>
        /// Update is available
        /// </summary>
        public bool UpdateAvailable { get; private set; }

        /// <summary>
        /// Default Encoder constructor
        /// </summary>
        public ELREVAN1131()
        {
            // No port is opened here. FTDISerialNumber is still unset, so the public I/O methods
            // need Initialize or FindEncoders to run first.
            InitializeAllVariables();
        }

        /// <summary>
        /// Called only from the constructor. It puts every cached property into its unread state
        /// and creates the FTDI wrapper that all later helpers share.
        /// </summary>
        private void InitializeAllVariables()
        {
            // The -1 values and empty strings mean "not read yet", and "0000" is the blank date
            // code that SetEEPROM can still split. Model stays empty until ModelEEPROMClass is
            // set by GetData or SetEEPROM.
            DateCode = "0000";
            ProgrammedRevision = string.Empty;
            GUIVersion = string.Empty;
            Factory = string.Empty;
            Resolution = -1;
            Poles = -1;
            Direction = -1;
            U = -1;
            V = -1;
            W = -1;
            _inCalibMode = false;
            ComPort = string.Empty;
            // Only one FTDI wrapper exists per instance. Open, close and every transfer go through
            // this object, and Dispose closes it.
            FTDIDevice = new FTDI();
            EncoderConnected = false;
        }
        #endregion

        #region Serial chip information
        /// <summary>
        /// The single device handle shared by all helpers. Each helper checks IsOpen and, when it
        /// is closed, reopens it through OpenInitializeFTDIDevice with FTDISerialNumber.
        /// </summary>
        private FTDI FTDIDevice;
        #endregion

        #region Core functions

        /// <summary>
        /// Initializes Encoder object by finding and opening Encoder, and loading in variables/properties from the EEPROM
        /// </summary>
        /// <param name="ErrorMessage">Error message</param>
        /// <param name="ModelDatePresent">Model Date EEPROM variables present</param>
        /// <returns></returns>
        public bool Initialize(out string ErrorMessage, out bool ModelDatePresent)
        {
            // These defaults are what the caller sees when no chip qualifies or no probe succeeds.
            // FindEncoders overwrites ErrorMessage each time it probes a chip.
            ErrorMessage = "No encoder found";
            ModelDatePresent = false;
            var _ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            uint devCount = 0;
            FTDI.FT_DEVICE_INFO_NODE[] infoNode;
            // Entry 4 of the type list is the fallback descriptor for a chip whose type name
            // matches no entry. Whether a chip is probed then depends on that entry's UART and
            // MPSSE flags.
            FTDIResources.FT_DEVICE_TYPE _device = FTDIResources.FT_DEVICE_TYPE_LIST[4];

            // Only the count is checked here. A count of zero returns early, before the reset that
            // the rest of this method performs.
            _ftdiStatus = FTDIDevice.GetNumberOfDevices(ref devCount);
            if (devCount == 0)
            {
                ErrorMessage = "No programming devices found";
                return EncoderConnected;
            }

            // The node array is sized from the count, and GetDeviceList fills it. Chips are probed
            // only when the list call returns FT_OK.
            infoNode = new FTDI.FT_DEVICE_INFO_NODE[devCount];
            _ftdiStatus = FTDIDevice.GetDeviceList(infoNode);

            if (_ftdiStatus == FTDI.FT_STATUS.FT_OK)
            {
                for (uint i = 0; i < devCount; i++)
                {
                    // The fallback is restored on every pass, so a match found for an earlier chip
                    // cannot carry over to this one. Matching compares the enum name of the chip's
                    // reported type with each entry's FT_DEVICE_TYPE_NAME.
                    _device = FTDIResources.FT_DEVICE_TYPE_LIST[4];
                    foreach (FTDIResources.FT_DEVICE_TYPE dev in FTDIResources.FT_DEVICE_TYPE_LIST)
                    {
                        if (infoNode[i].Type.ToString().Equals(dev.FT_DEVICE_TYPE_NAME))
                        {
                            _device = dev;
                            break;
                        }
                    }
                    // Only chips whose descriptor is UART and not MPSSE are probed. The first chip
                    // that answers with the encoder's device ID stops the search, and GetData's
                    // result becomes ModelDatePresent.
                    if (_device.UART && !_device.MPSSE)
                    {
                        // Each probe replaces ErrorMessage, so after the loop it holds the message
                        // from the last chip probed, or from GetData when an encoder was found.
                        EncoderConnected = FindEncoders(infoNode[i].SerialNumber, out ErrorMessage);
                        if (EncoderConnected)
                        {
                            ModelDatePresent = GetData(out ErrorMessage);
                            break;
                        }
                    }
                }
            }
            // The reset always runs and takes the encoder out of calibration mode. Its message
            // is kept only when nothing before it reported one.
            ResetEncoder(out string resetMessage);
            // The check uses Equals on the string, so only an empty message is replaced by the
            // reset's message.
            if (ErrorMessage.Equals(""))
                ErrorMessage = resetMessage;
            return EncoderConnected;
        }

        /// <summary>
        /// Initializes Encoder object by finding and opening Encoder, and loading in variables/properties from the EEPROM
        /// </summary>
        /// <param name="ErrorMessage">Error message</param>
        /// <param name="FTDI_Serial_Number">FTDI Serial Number</param>
        /// <param name="FoundModelDate">Model Date EEPROM variables present</param>
        /// <returns>Encoder Connected</returns>
        public bool Initialize(out string ErrorMessage, string FTDI_Serial_Number, out bool FoundModelDate)
        {
            // Skips enumeration and probes only the given serial number. The device type is not
            // checked here, unlike the other overload.
            ErrorMessage = "No encoder found";
            FoundModelDate = false;
            EncoderConnected = FindEncoders(FTDI_Serial_Number, out ErrorMessage);
            if (EncoderConnected)
                FoundModelDate = GetData(out ErrorMessage);
            // As in the other overload, the final reset's message does not replace an earlier one.
            ResetEncoder(out string resetMessage);
            if (ErrorMessage.Equals(""))
                ErrorMessage = resetMessage;
            return EncoderConnected;
        }

        /// <summary>
        /// Finds, opens, and initalizes serial port connected to Encoder
        /// </summary>
        /// <param name="ErrorMessage">Error Message Out</param>
        /// <param name="FTDI_Serial_Number">FTDI chip serial number</param>
        /// <returns>Connection status</returns>
        public bool FindEncoders(string FTDI_Serial_Number, out string ErrorMessage)
        {
            // Receives SetCalibMode's message on each identity attempt. It is copied into
            // ErrorMessage only when calibration mode cannot be entered.
            string calibMessage;
            string response = string.Empty;
            FTDI.FT_STATUS ftStatus;
            int counter = 0;

            ErrorMessage = "";
            EncoderConnected = false;
            // Stored before any I/O, because every later reopen uses this serial number.
            FTDISerialNumber = FTDI_Serial_Number;


            // Open by serial number
            do
            {
                // Post-increment in the loop condition allows up to four open attempts: the first
                // try, then retries while counter is 0, 1 and 2. The 500 ms sleep also follows a
                // successful open.
                ftStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                Thread.Sleep(500);
            } while (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK && counter++ < 3);

            // The counter is reused to count identity attempts.
            counter = 0;
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                EncoderConnected = false;
                ErrorMessage = "FTDI Error: " + ftStatus.ToString();
            }
            else
            {
                // Get COM Port
                ftStatus = FTDIDevice.GetCOMPort(out response);
                // The COM name is kept for callers. The status of GetCOMPort is not examined.
                ComPort = response;

                // Check if encoder responds
                do
                {
                    // Loops while counter++ is below ConnectionAttemptsLimit and no encoder has
                    // answered, so at most ConnectionAttemptsLimit + 1 attempts run. Each attempt
                    // enters calibration mode before asking for the device ID.
                    if (SetCalibMode(out calibMessage))
                    {
                        // The EE_dev reply is normalized and must equal DeviceID exactly. Any
                        // other reply counts as no encoder.
                        ftStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1131.EEPROM.EE_dev, ref response);
                        if (EncoderResources.NormalizeStringResponse(response).Equals(EncoderResources.ELREVAN1131.DeviceID))
                            EncoderConnected = true;
                        else
                        {
                            // Closing the port and clearing _inCalibMode makes the next attempt
                            // reopen the port and send the calibration commands again.
                            if (FTDIDevice.IsOpen)
                                FTDIDevice.Close();
                            _inCalibMode = false;
                        }

                    }
                    else
                    {
                        // SetCalibMode has already cleared _inCalibMode in its catch. Closing the
                        // port here makes the next attempt start from a fresh open.
                        if (FTDIDevice.IsOpen)
                            FTDIDevice.Close();
                        ErrorMessage = "Problem setting calibration mode.\n" + calibMessage;
                    }
                } while (counter++ < EncoderResources.ELREVAN1131.ConnectionAttemptsLimit && !EncoderConnected);
            }

            // Also reflected in the EncoderConnected property, which the reset and read methods
            // check.
            return EncoderConnected;
        }

        /// <summary>
        /// Opens and initiates FTDI USB device with encoder-defined parameters
        /// </summary>
        /// <param name="serialNumber">FTDI chip's serial number</param>
        /// <returns></returns>
        private FTDI.FT_STATUS OpenInitializeFTDIDevice(string serialNumber)
        {
            // Opens by serial number, then applies baud rate, data bits/stop bits/parity, flow
            // control and timeouts, all taken from the ELREVAN1131 constants. The steps run in
            // that order and stop at the first status that is not FT_OK, which is then returned.
            FTDI.FT_STATUS ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;

            ftdiStatus = FTDIDevice.OpenBySerialNumber(serialNumber);
            if (ftdiStatus != FTDI.FT_STATUS.FT_OK)
                return ftdiStatus;
            ftdiStatus = FTDIDevice.SetBaudRate(EncoderResources.ELREVAN1131.BaudRate);
            if (ftdiStatus != FTDI.FT_STATUS.FT_OK)
                return ftdiStatus;
            ftdiStatus = FTDIDevice.SetDataCharacteristics(EncoderResources.ELREVAN1131.BitLength, EncoderResources.ELREVAN1131.StopBits, EncoderResources.ELREVAN1131.Parity);
            if (ftdiStatus != FTDI.FT_STATUS.FT_OK)
                return ftdiStatus;
            ftdiStatus = FTDIDevice.SetFlowControl(EncoderResources.ELREVAN1131.FlowControl, EncoderResources.ELREVAN1131.Xon, EncoderResources.ELREVAN1131.Xoff);
            if (ftdiStatus != FTDI.FT_STATUS.FT_OK)
                return ftdiStatus;
            ftdiStatus = FTDIDevice.SetTimeouts(EncoderResources.ELREVAN1131.ReadTimeout, EncoderResources.ELREVAN1131.WriteTimeout);
            if (ftdiStatus != FTDI.FT_STATUS.FT_OK)
                return ftdiStatus;
            return ftdiStatus;
        }

        /// <summary>
        /// Reopens and configures the device if it is closed, then writes the whole string. The
        /// status of the write, or of a failed reopen, is returned.
        /// </summary>
        private FTDI.FT_STATUS FTDI_Write(string DataToWrite)
        {
            FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            uint numBytesWritten = 0;

            if (!FTDIDevice.IsOpen)
            {
                ftStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    return ftStatus;
            }

            ftStatus = FTDIDevice.Write(DataToWrite, DataToWrite.Length, ref numBytesWritten);
            return ftStatus;
        }

        /// <summary>
        /// Sleeps DefaultSleepTime after the write, even when the write failed, and then reads
        /// whatever bytes are queued. Nothing waits for a terminator, so a reply only counts as
        /// complete if it arrived within that delay. Most EEPROM exchanges in this class use this
        /// helper.
        /// </summary>
        private FTDI.FT_STATUS FTDI_WriteReadExisting(string DataToWrite, ref string Response)
        {
            var ftStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            ftStatus = FTDI_Write(DataToWrite);

            Thread.Sleep(EncoderResources.ELREVAN1131.DefaultSleepTime);
            if (ftStatus == FTDI.FT_STATUS.FT_OK)
                ftStatus = FTDI_Read_Existing(ref Response);

            return ftStatus;
        }

        /// <summary>
        /// The write status gates the read. The read polls up to ten times for Length bytes.
        /// </summary>
        private FTDI.FT_STATUS FTDI_WriteReadLength(string DataToWrite, int Length, ref string Response)
        {
            var ftStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            ftStatus = FTDI_Write(DataToWrite);
            if (ftStatus == FTDI.FT_STATUS.FT_OK)
                ftStatus = FTDI_Read_Length(ref Response, Length, 10);
            return ftStatus;
        }

        /// <summary>
        /// Polls the receive queue, sleeping DefaultSleepTime after each poll, until at least
        /// ExpectedBytes are queued or the poll limit passes. It then reads everything queued,
        /// which can be more than ExpectedBytes.
        /// </summary>
        private FTDI.FT_STATUS FTDI_Read_Length(ref string Response, int ExpectedBytes, int TimeoutCounterLimit)
        {
            FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            uint numBytesToRead = 0, numBytesRead = 0;
            Response = "";

            int counter = 0;
            if (!FTDIDevice.IsOpen)
            {
                ftStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                    return ftStatus;
            }
            // With a limit of 10: if fewer than ExpectedBytes are ever queued, the eleventh poll
            // fails the counter++ < 10 test and leaves counter at 11. If the bytes are queued by
            // the eleventh poll, the length test stops the loop first and counter stays at 10.
            do
            {
                ftStatus = FTDIDevice.GetRxBytesAvailable(ref numBytesToRead);
                if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK) return ftStatus;
                Thread.Sleep(EncoderResources.ELREVAN1131.DefaultSleepTime);
            } while (numBytesToRead < ExpectedBytes && counter++ < TimeoutCounterLimit);

            // Counter above the limit means the data never arrived. The timeout is reported as
            // FT_EEPROM_READ_FAILED with an empty Response.
            if (counter > TimeoutCounterLimit)
            {
                Response = "";
                ftStatus = FTD2XX_NET.FTDI.FT_STATUS.FT_EEPROM_READ_FAILED;
            }
            else
            {
                ftStatus = FTDIDevice.Read(out Response, numBytesToRead, ref numBytesRead);
            }

            return ftStatus;
        }
        /// <summary>
        /// Takes one snapshot of the queue length and reads exactly that many bytes, with no wait
        /// of its own. Callers do the waiting beforehand.
        /// </summary>
        private FTDI.FT_STATUS FTDI_Read_Existing(ref string Response)
        {
            FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            uint numBytesToRead = 0, numBytesRead = 0;
            Response = "";

            if (!FTDIDevice.IsOpen)
            {
                ftStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                    return ftStatus;
            }
            ftStatus = FTDIDevice.GetRxBytesAvailable(ref numBytesToRead);
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                return ftStatus;
            else
            {
                ftStatus = FTDIDevice.Read(out Response, numBytesToRead, ref numBytesRead);
            }
            return ftStatus;
        }

        /// <summary>
        /// Collects chunks for up to one second until the latest chunk contains Return_Line. On
        /// timeout Completed stays false and Response holds whatever arrived.
        /// </summary>
        private FTDI.FT_STATUS FTDI_Read_Line(ref string Response, out bool Completed)
        {
            FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            uint queueStatus = 0;
            uint bytesRead = 0;
            Response = "";
            Completed = false;
            var builder = new StringBuilder();
            string tempString = "";
            Stopwatch sw = new Stopwatch();
            // The stopwatch starts before any reopen, so the time taken to open counts toward the
            // one-second budget.
            sw.Start();
            if (!FTDIDevice.IsOpen)
            {
                ftStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                    return ftStatus;
            }
            while (sw.ElapsedMilliseconds < 1000 && !Completed)
            {
                Thread.Sleep(EncoderResources.ELREVAN1131.DefaultSleepTime);
                ftStatus = FTDIDevice.GetRxBytesAvailable(ref queueStatus);
                if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                    return ftStatus;
                if (queueStatus != 0)
                {
                    ftStatus = FTDIDevice.Read(out tempString, queueStatus, ref bytesRead);
                    builder.Append(tempString);
                }
                // Only the most recently read chunk is searched for the terminator, not the whole
                // accumulated text.
                if (tempString.Contains(EncoderResources.ELREVAN1131.EEPROM.Return_Line))
                {
                    Completed = true;
                }
            }
            Response = builder.ToString();
            return ftStatus;
        }

        /// <summary>
        /// Sends Term_mode and treats the link as alive only when the raw, unnormalized reply
        /// equals Return_Line, ignoring case. Any other reply closes the port. EncoderConnected is
        /// cleared first, so every failure path leaves it false.
        /// </summary>
        private bool CheckConnection(out string ErrorMessage, out FTDI.FT_STATUS _ftdiStatus)
        {
            _ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            string tempString = string.Empty;
            EncoderConnected = false;
            ErrorMessage = "";
            try
            {
                if (!FTDIDevice.IsOpen)
                {
                    _ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                    if (_ftdiStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                        throw new Exception();
                }

                _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1131.EEPROM.Term_mode, ref tempString);

                if (tempString.Equals(EncoderResources.ELREVAN1131.EEPROM.Return_Line, StringComparison.InvariantCultureIgnoreCase))
                    EncoderConnected = true;
                else
                {
                    EncoderConnected = false;
                    _ftdiStatus = FTDIDevice.Close();
                }
            }
            catch (Exception ex)
            {
                EncoderConnected = false;
                if (ex is FTDIResources.FTDIException)
                    ErrorMessage = "FTDI Error: " + ex.Message;
                else
                    ErrorMessage = "Error with serial connection.";
            }
            return EncoderConnected;
        }

        /// <summary>
        /// Check Encoder connection
        /// </summary>
        /// <param name="ErrorMessage">Error Message out</param>
        /// <returns>Encoder connected</returns>
        public bool CheckConnection(out string ErrorMessage)
        {
            // The status from the private overload is discarded. The result is read back from
            // EncoderConnected, which that overload has just set.
            CheckConnection(out ErrorMessage, out FTDI.FT_STATUS _ftdiStatus);
            return EncoderConnected;
        }

        /// <summary>
        /// Enters calibration mode, then reads each EEPROM field in a fixed order into the public
        /// properties. Failed transfers throw FTDIException, and a failed parse throws from
        /// int.Parse. A missing model or date code sets success to false but does not stop the
        /// remaining reads.
        /// </summary>
        private bool GetData(out string ErrorMessage)
        {
            var _ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            string calibMessage;
            string response = string.Empty;
            string storedErrors = string.Empty;
            string blockingErrors = string.Empty;
            int UVW;
            bool success = true;

            ErrorMessage = "";
            // Until the date-code reply is parsed, DateCode holds the same value the check below
            // treats as unprogrammed. A read that throws before that point leaves "FFFF" in place.
            DateCode = "FFFF";

            if (SetCalibMode(out calibMessage))
            {
                try
                {
                    if (!FTDIDevice.IsOpen)
                    {
                        _ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                        if (_ftdiStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                            throw new FTDIResources.FTDIException(_ftdiStatus);
                    }

                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1131.EEPROM.EE_get_model, ref response);
                    if (_ftdiStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);
                    response = EncoderResources.NormalizeStringResponse(response);
                    // The model is found by comparing the normalized reply with each lookup
                    // entry's MemoryValue. No match leaves ModelEEPROMClass null, so Model returns
                    // an empty string.
                    ModelEEPROMClass = null;
                    foreach (EncoderResources.ModelEEPROMClass model in EncoderResources.ELREVANEncoderModelLookup)
                    {
                        if (model.MemoryValue.Equals(response))
                        {
                            ModelEEPROMClass = model;
                            break;
                        }
                    }
                    if (ModelEEPROMClass == null)
                    {
                        success = false;
                        ErrorMessage += "EEPROM data missing. ";
                    }


                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1131.EEPROM.EE_get_date_code, ref response);
                    if (_ftdiStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);
                    DateCode = EncoderResources.NormalizeStringResponse(response);
                    if (DateCode.Equals("FFFF", StringComparison.InvariantCultureIgnoreCase))
                    {
                        success = false;
                        ErrorMessage += "Datecode missing. ";
                        // An unprogrammed date code is stored as "0000", so SetEEPROM can still
                        // split it into two two-character halves.
                        DateCode = "0000";
                    }


                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1131.EEPROM.EE_rev, ref response);
                    if (_ftdiStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);
                    ProgrammedRevision = EncoderResources.NormalizeStringResponse(response);

                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1131.EEPROM.EE_get_GUI, ref response);
                    if (_ftdiStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);
                    GUIVersion = EncoderResources.NormalizeStringResponse(response);

                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1131.EEPROM.EE_get_factory, ref response);
                    if (_ftdiStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);
                    Factory = EncoderResources.NormalizeStringResponse(response);


                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1131.EEPROM.EE_reshi, ref response);
                    if (_ftdiStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);
                    // The resolution is built from two hex bytes: the high byte shifted left by 8,
                    // then the low byte added. For example, replies "10" and "00" give 0x10 << 8 =
                    // 4096, plus 0 = 4096. A reply that is not hex throws and ends the read.
                    Resolution = (int.Parse(EncoderResources.NormalizeStringResponse(response), NumberStyles.HexNumber) << 8);


                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1131.EEPROM.EE_reslo, ref response);
                    if (_ftdiStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);
                    Resolution += int.Parse(EncoderResources.NormalizeStringResponse(response), NumberStyles.HexNumber);


                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1131.EEPROM.EE_poles, ref response);
                    if (_ftdiStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);
                    Poles = int.Parse(EncoderResources.NormalizeStringResponse(response), NumberStyles.HexNumber);


                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1131.EEPROM.EE_resflags, ref response);
                    if (_ftdiStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);
                    // Direction holds the whole resflags byte as an integer, not a single
                    // extracted bit.
                    Direction = int.Parse(EncoderResources.NormalizeStringResponse(response), NumberStyles.HexNumber);


                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1131.EEPROM.Get_port_A, ref response);
                    if (_ftdiStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);
                    // The port value is written in binary and left-padded to eight characters.
                    // Character 7 is bit 0, character 0 is bit 7 and character 1 is bit 6. For
                    // example, reply "41" gives 65, then "1000001", padded to "01000001", so U=1,
                    // V=0 and W=1. This mapping holds for one-byte replies 00 to FF.
                    UVW = int.Parse(EncoderResources.NormalizeStringResponse(response), NumberStyles.HexNumber);
                    response = Convert.ToString(UVW, 2);
                    for (int i = response.Length; i < 8; i++)
                        response = "0" + response;
                    U = Int32.Parse(response.Substring(7, 1));
                    V = Int32.Parse(response.Substring(0, 1));
                    W = Int32.Parse(response.Substring(1, 1));

                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1131.EEPROM.EE_get_enabled_checks, ref response);
                    if (_ftdiStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);
                    // The enabled-checks, stored-errors and blocking-errors bytes are fetched in
                    // that order and decoded together. DecodeErrorData's own message is discarded.
                    // If it fails to parse, Errors gets an ErrorData object whose flags are all
                    // false.
                    response = EncoderResources.NormalizeStringResponse(response);
                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1131.EEPROM.EE_get_stored_errors, ref storedErrors);
                    if (_ftdiStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);
                    storedErrors = EncoderResources.NormalizeStringResponse(storedErrors);
                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1131.EEPROM.EE_get_blocking_errors, ref blockingErrors);
                    if (_ftdiStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);
                    blockingErrors = EncoderResources.NormalizeStringResponse(blockingErrors);
                    Errors = DecodeErrorData(response, storedErrors, blockingErrors, out _);


                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1131.EEPROM.EE_get_program_date, ref response);
                    if (_ftdiStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);
                    response = EncoderResources.NormalizeStringResponse(response);
                    // The decode message from DecodeDateString is discarded.
                    ProgramDate = EncoderResources.DecodeDateString(response, out _);
                    // Both revisions are compared as hex numbers. For example, programmed "0A"
                    // (10) against file "0C" (12) sets UpdateAvailable. GetFileRevision decrypts
                    // the firmware image on each call and returns "00" when the image is absent. A
                    // revision that is not hex throws, and the catch below reports it as a serial
                    // error.
                    if (int.Parse(ProgrammedRevision, NumberStyles.HexNumber) < int.Parse(GetFileRevision(out _), NumberStyles.HexNumber))
                    {
                        UpdateAvailable = true;
                    }
                    else
                    {
                        UpdateAvailable = false;
                    }
                }
                catch (Exception ex)
                {
                    // The catch replaces any messages built up earlier, such as the missing-model
                    // text, with a single message.
                    success = false;
                    if (ex is FTDIResources.FTDIException)
                        ErrorMessage = "FTDI Error: " + ex.Message;
                    else
                        ErrorMessage = "Error with serial connection.";
                }
            }

            return success;
        }

        /// <summary>
        /// Programs Encoder
        /// </summary>
        /// <param name="resolution">Programming resolution</param>
        /// <param name="poles">Programming poles</param>
        /// <param name="direction">Programming direction</param>
        /// <param name="ErrorMessage">Error message out</param>
        /// <param name="WriteEEPROM">Should update EEPROM</param>
        /// <param name="guiVersion">GUI version</param>
        /// <returns>Programming Success</returns>
        public bool Program(int resolution, int poles, int direction, out string ErrorMessage, bool WriteEEPROM, string guiVersion)
        {
            bool success, filesPresent;
            Process bootloader;
            string starter, bootloaderFolder, hexFile, arguments;
            string[] files;
            int result_code = 0;
            string _com = string.Empty;
            FTDI.FT_STATUS _ftStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            FTDI.FT_STATUS ftStatus;
            string result;

            // The private CheckConnection sends Term_mode. When it fails, its message is returned
            // and nothing else runs.
            if (!this.CheckConnection(out result, out ftStatus))
            {
                success = false;
                ErrorMessage = result;
            }
            else
            {
                result_code = 0;
                ErrorMessage = "";
                filesPresent = true;
                success = false;

                // The three settings form the key passed to GetHashedHexFile. For example, 4096, 4
                // and 0 give "4096_4_0".
                string hexFileName = CryptoResources.GetHashedHexFile($"{resolution}_{poles}_{direction}");

                // The COM name is read while the handle is still open. The device is then stopped
                // and closed so the loader process can open the same port, with short sleeps
                // between steps.
                _ftStatus = FTDIDevice.GetCOMPort(out _com);
                Thread.Sleep(50);
                _ftStatus = FTDIDevice.StopInTask();
                Thread.Sleep(50);
                _ftStatus = FTDIDevice.Close();
                Thread.Sleep(200);

                if (FTDIDevice.IsOpen)
                {
                    success = false;
                    ErrorMessage = "FTDI device wouldn't close";
                    return success;
                }

                // Sets the process-wide current directory to the entry assembly's folder. The
                // relative loader path and working directory below resolve against it.
                starter = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                Directory.SetCurrentDirectory(starter);

                // These names are checked inside the bootloader folder. The decrypted hex image is
                // checked separately.
                files = new[] { @"sqldrivers\qsqlite4.dll", @"AN1310cl.exe", "devices.db", @"libgcc_s_dw2-1.dll", @"mingwm10.dll", @"QtCore4.dll", @"QtSql4.dll" };

                //Bootloader
                bootloaderFolder = "bootloader";
                string an1310clImportFile = $"{bootloaderFolder}\\An1310cl.exe";
                hexFile = @"bootloader\loadable.hex";

                var currentEncoderHexFile = Path.Combine(starter, EncoderResources.ELREVAN1131_Hex_Location, hexFileName);
                var unhashedEncoderHexFile = Path.Combine(starter, hexFile);

                // Decryption runs before the file check, so the decrypted image can exist even
                // when a loader file is missing. Both branches below therefore delete it.
                CryptoResources.DecryptFile(currentEncoderHexFile, unhashedEncoderHexFile, EncoderResources.passPhrase, EncoderResources.saltKey);

                // The loader arguments are built from the COM name read before closing. The baud
                // rate comes from the ELREVAN1333 constants.
                arguments = "-d " + _com + " -b " + EncoderResources.ELREVAN1333.BaudRate.ToString() + " -p -m -v -r loadable.hex";


                foreach (string file in files)
                {
                    if (!File.Exists(starter + "\\" + bootloaderFolder + "\\" + file))
                        filesPresent = false;
                }
                if (!File.Exists(starter + "\\" + hexFile))
                    filesPresent = false;

                // if all files are present, start upgrade program
                if (filesPresent)
                {
                    bootloader = new Process();
                    bootloader.StartInfo.CreateNoWindow = true;
                    bootloader.StartInfo.FileName = an1310clImportFile;
                    bootloader.StartInfo.WorkingDirectory = bootloaderFolder;
                    bootloader.StartInfo.Arguments = arguments;
                    bootloader.StartInfo.UseShellExecute = false;
                    // Redirecting standard output requires UseShellExecute to be false. The output
                    // is redirected only so it can be drained.
                    bootloader.StartInfo.RedirectStandardOutput = true;

                    try
                    {
                        bootloader.Start();
                        // Standard output is drained in the background, so a full pipe cannot
                        // block the loader. Exit is then awaited for up to 30 s; a loader still
                        // running makes ExitCode throw.
                        bootloader.StandardOutput.ReadToEndAsync();
                        bootloader.WaitForExit(30000);
                        result_code = bootloader.ExitCode;
                    }
                    catch (Exception)
                    {
                        success = false;
                        ErrorMessage = "Issue calling bootloader exe";
                    }

                    // Releases the Process object's resources. The loader is not killed if it is
                    // still running.
                    bootloader.Close();

                    // A non-zero loader exit code is returned as the error message text. A loader
                    // that could not be run or did not finish has already set ErrorMessage.
                    if (result_code != 0)
                    {
                        // When the loader exits with a non-zero code, the error message is the
                        // exit code as text, for example "3". Success is set only when the code is
                        // 0 and no earlier error message exists.
                        success = false;
                        ErrorMessage = result_code.ToString();
                    }
                    else if (ErrorMessage.Equals(""))
                    {
                        success = true;
                        ErrorMessage = "";
                    }

                    File.Delete(unhashedEncoderHexFile);
                }
                else
                {
                    success = false;
                    ErrorMessage = "Files missing";
                    try
                    {
                        // Deletion failures here are swallowed, so the "Files missing" message is
                        // what the caller sees.
                        File.Delete(unhashedEncoderHexFile);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Both operands are plain booleans, so `&` behaves like `&&` here. SetEEPROM's message
            // replaces the empty success message.
            if (success & WriteEEPROM)
                success = SetEEPROM(out ErrorMessage, guiVersion);

            return success;
        }

        /// <summary>
        /// Programs Model, date code, and factory Id to EEPROM
        /// </summary>
        /// <param name="ErrorMessage">Error Message out</param>
        /// <param name="GUI_ID">GUI ID string</param>
        /// <returns>Programming success</returns>
        private bool SetEEPROM(out string ErrorMessage, string GUI_ID)
        {
            // Writes back the cached Model, Factory and DateCode. An empty Model, with no
            // ModelEEPROMClass set, ends in "Encoder missing model number."
            return SetEEPROM(out ErrorMessage, Model, Factory, DateCode, GUI_ID);
        }
        /// <summary>
        /// Programs Model, date code, and factory Id to EEPROM
        /// </summary>
        /// <param name="ErrorMessage">Error Message out</param>
        /// <param name="GUI_ID">GUI ID string</param>
        /// <param name="model">Model string</param>
        /// <returns>Programming success</returns>
        public bool SetEEPROM(out string ErrorMessage, string GUI_ID, string model)
        {
            // Only the model is supplied by the caller. Factory and date code come from the last
            // GetData.
            return SetEEPROM(out ErrorMessage, model, Factory, DateCode, GUI_ID);
        }
        /// <summary>
        /// Programs Model, date code, and factory Id to EEPROM
        /// </summary>
        /// <param name="ErrorMessage">Error Message out</param>
        /// <param name="model">Model string</param>
        /// <param name="factory">Factory Id string</param>
        /// <param name="datecode">Datecode string</param>
        /// <param name="gui_ID">GUI ID string</param>
        /// <returns>Programming success</returns>
        public bool SetEEPROM(out string ErrorMessage, string model, string factory, string datecode, string gui_ID)
        {
            string response = string.Empty;
            string calibMessage = string.Empty;
            string eeModel = string.Empty;
            string encType = string.Empty;
            string programDate = string.Empty;
            int counter = 0;
            FTDI.FT_STATUS _ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            bool success = false;
            ErrorMessage = "Error verifying programming";

            // Matching is by Model name, unlike GetData, which matches by MemoryValue. A match
            // also replaces the cached ModelEEPROMClass before anything is written.
            foreach (EncoderResources.ModelEEPROMClass entry in EncoderResources.ELREVANEncoderModelLookup)
            {
                if (entry.Model.Equals(model))
                {
                    ModelEEPROMClass = entry;
                    eeModel = ModelEEPROMClass.MemoryValue;
                    encType = ModelEEPROMClass.EncoderType;
                    break;
                }
            }

            if (string.IsNullOrEmpty(eeModel))
            {
                success = false;
                ErrorMessage = "Encoder missing model number.";
            }
            else
            {
                SetCalibMode(out calibMessage);

                try
                {
                    if (!FTDIDevice.IsOpen)
                    {
                        _ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                        if (_ftdiStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                            throw new FTDIResources.FTDIException(_ftdiStatus);
                    }
                    // Post-increment allows three write-and-verify passes, with counter at 0, 1
                    // and 2. If all three verifications fail, ErrorMessage keeps its "Error
                    // verifying programming" default.
                    while (counter++ < 3 && !success)
                    {
                        _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1131.EEPROM.EE_set_model + eeModel, ref response);
                        if (_ftdiStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                            throw new FTDIResources.FTDIException(_ftdiStatus);
                        _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1131.EEPROM.EE_set_type + encType, ref response);
                        if (_ftdiStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                            throw new FTDIResources.FTDIException(_ftdiStatus);
                        // The date code is split into two two-character halves, so it needs at
                        // least four characters. For example, "0000" sends "00" twice. A shorter
                        // string throws in Substring, and the catch reports "Error with serial
                        // connection."
                        _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1131.EEPROM.EE_set_date_code_hi + datecode.Substring(0, 2), ref response);
                        if (_ftdiStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                            throw new FTDIResources.FTDIException(_ftdiStatus);
                        _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1131.EEPROM.EE_set_date_code_lo + datecode.Substring(2, 2), ref response);
                        if (_ftdiStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                            throw new FTDIResources.FTDIException(_ftdiStatus);
                        _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1131.EEPROM.EE_set_factory + factory, ref response);
                        if (_ftdiStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                            throw new FTDIResources.FTDIException(_ftdiStatus);

                        // The date is fetched again on each pass and split the same way as the
                        // date code.
                        programDate = EncoderResources.GetNistDateToString();
                        _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1131.EEPROM.EE_set_program_date_hi + programDate.Substring(0, 2), ref response);
                        if (_ftdiStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                            throw new FTDIResources.FTDIException(_ftdiStatus);

                        _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1131.EEPROM.EE_set_program_date_lo + programDate.Substring(2, 2), ref response);
                        if (_ftdiStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                            throw new FTDIResources.FTDIException(_ftdiStatus);
                        _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1131.EEPROM.EE_set_GUI + gui_ID, ref response);
                        if (_ftdiStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                            throw new FTDIResources.FTDIException(_ftdiStatus);

                        // The reset clears _inCalibMode, so GetData's SetCalibMode sends the
                        // calibration commands again before it verifies the written fields.
                        ResetEncoder(out calibMessage);
                        success = GetData(out string dataMessage);
                        if (success)
                            ErrorMessage = "";
                    }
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

            return success;
        }

        /// <summary>
        /// Sets specified EEPROM location to value.  Assumes value is 1 byte
        /// </summary>
        /// <param name="ErrorMessage">Error message out</param>
        /// <param name="location">Address in EEPROM</param>
        /// <param name="value">Location's value</param>
        /// <param name="reset">Perform encoder reset after write</param>
        /// <returns>Success</returns>
        public bool SetEEPROMLocation(out string ErrorMessage, string location, string value, bool reset)
        {
            bool success = false;
            string response = string.Empty;
            FTDI.FT_STATUS _ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            ErrorMessage = "Error verifying programming";

            // The initial verification message is replaced here by SetCalibMode's message, which
            // is empty when calibration mode is entered or already active. A readback mismatch
            // therefore returns false with no message unless the reset adds one.
            SetCalibMode(out ErrorMessage);
            _ftdiStatus = FTDI_WriteReadExisting("u" + location + value, ref response);
            if (_ftdiStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                throw new FTDIResources.FTDIException(_ftdiStatus);
            _ftdiStatus = FTDI_WriteReadExisting("e" + location + "01", ref response);
            if (_ftdiStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                throw new FTDIResources.FTDIException(_ftdiStatus);
            if (EncoderResources.NormalizeStringResponse(response).Equals(value, StringComparison.InvariantCultureIgnoreCase))
                success = true;
            if (reset)
                ResetEncoder(out ErrorMessage);

            return success;
        }

        /// <summary>
        /// Gets encoder residual values
        /// </summary>
        /// <param name="ErrorMessage"></param>
        /// <param name="complete">Resets encoder after read</param>
        /// <returns>ResidualValues class</returns>
        public EncoderResources.ResidualValues GetResidual(out string ErrorMessage, bool complete)
        {
            ErrorMessage = string.Empty;
            FTDI.FT_STATUS _ftdiStatus;
            string response = string.Empty;
            string calibMessage = string.Empty;
            int failsafeCoarseCounter = 0;
            var output = new EncoderResources.ResidualValues();
            output.Coarse = 0;

            if (SetCalibMode(out calibMessage))
            {
                try
                {
                    if (EncoderConnected)
                    {
                        if (!FTDIDevice.IsOpen)
                        {
                            _ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                            if (_ftdiStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                                throw new FTDIResources.FTDIException(_ftdiStatus);
                        }
                        //Initialize residual values

                        _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1131.EEPROM.Get_Res, ref response);
                        // Post-increment allows at most 1001 coarse reads. The counter reaches
                        // 1000 only on the last of those reads, and any counter of 1000 or more
                        // takes the timeout path below.
                        do
                        {
                            //Get coarse value and continue until value is valid (not 65455)
                            _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1131.EEPROM.Get_Coarse, ref response);
                            output.Coarse = int.Parse(EncoderResources.NormalizeStringResponse(response), NumberStyles.HexNumber);
                        } while (output.Coarse == 65455 && failsafeCoarseCounter++ < 1000);

                        if (failsafeCoarseCounter >= 1000)
                        {
                            ErrorMessage = "Timeout reached";
                            ResetEncoder(out _);
                            // On timeout the encoder is reset and null is returned, so callers
                            // must handle a null result in addition to the normal object.
                            return null;
                        }

                        _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1131.EEPROM.Get_Fine, ref response);
                        output.Fine = int.Parse(EncoderResources.NormalizeStringResponse(response), NumberStyles.HexNumber);
                        _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1131.EEPROM.Get_Pos, ref response);
                        output.Position = Int32.Parse(EncoderResources.NormalizeStringResponse(response), NumberStyles.HexNumber);
                        _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1131.EEPROM.Get_Res, ref response);
                        output.Residual = Int32.Parse(EncoderResources.NormalizeStringResponse(response), NumberStyles.HexNumber);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including a hex parse error, closes the port and waits
                    // DefaultSleepTime. The exception's own message is then reported.
                    FTDIDevice.Close();
                    Thread.Sleep(EncoderResources.ELREVAN1131.DefaultSleepTime);
                    if (ex is FTDIResources.FTDIException)
                        ErrorMessage = "FTDI Error: " + ex.Message;
                    else
                        ErrorMessage = ex.Message;
                }
                // With complete set, the reset's message is kept only when the read reported none.
                if (complete)
                {
                    ResetEncoder(out string resetMessage);
                    if (ErrorMessage.Equals(""))
                        ErrorMessage = resetMessage;
                }
            }

            return output;
        }

        /// <summary>
        /// Gets Ao information
        /// </summary>
        /// <param name="ErrorMessage"></param>
        /// <param name="pass">Ao success</param>
        /// <returns>Ao class</returns>
        public EncoderResources.Ao GetAo(out string ErrorMessage, out bool pass)
        {
            EncoderResources.Ao output;
            string response = string.Empty;
            string calibMessage = string.Empty;
            string addressToCheck = string.Empty;
            FTDI.FT_STATUS _ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            ErrorMessage = "";
            pass = false;
            addressToCheck = "00";
            output = new EncoderResources.Ao();
            output.CoarseWave = new List<int>();
            output.FineWave = new List<int>();

            if (SetCalibMode(out calibMessage))
            {
                try
                {
                    if (!FTDIDevice.IsOpen)
                    {
                        _ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                        if (_ftdiStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                            throw new FTDIResources.FTDIException(_ftdiStatus);
                    }
                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1131.EEPROM.Data_aquire, ref response);
                    if (_ftdiStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);
                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1131.EEPROM.Read_residual, ref response);
                    if (_ftdiStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);
                    // Clearing the receive buffer drops leftover bytes from the acquisition
                    // commands so the position-ready reply is read alone.
                    _ftdiStatus = FTDIDevice.Purge(FTDI.FT_PURGE.FT_PURGE_RX);
                    if (_ftdiStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);
                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1131.EEPROM.Get_position_ready, ref response);
                    if (_ftdiStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);
                    // If the normalized reply does not equal Position_ready, no samples are read.
                    // pass stays false and ErrorMessage stays empty until the reset's message
                    // fills it.
                    if (EncoderResources.NormalizeStringResponse(response).Equals(EncoderResources.ELREVAN1131.EEPROM.Position_ready))
                    {
                        for (int i = 0; i < 128; i++)
                        {
                            // Sample addresses step by 2 as two-digit hex: i=0 gives "00", i=5
                            // gives "0A" and i=127 gives "FE". Each address is read with the "j03"
                            // and "j04" command forms.
                            addressToCheck = string.Format("{0:X2}", i * 2);
                            _ftdiStatus = FTDI_WriteReadExisting("j03" + addressToCheck + "02", ref response);
                            if (_ftdiStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                                throw new FTDIResources.FTDIException(_ftdiStatus);
                            // Sample replies are parsed raw, without NormalizeStringResponse. A
                            // reply with extra characters throws, and the catch reports "Problem
                            // obtaining Ao".
                            output.CoarseWave.Add(Int32.Parse(response, NumberStyles.HexNumber));

                            _ftdiStatus = FTDI_WriteReadExisting("j04" + addressToCheck + "02", ref response);
                            if (_ftdiStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                                throw new FTDIResources.FTDIException(_ftdiStatus);
                            output.FineWave.Add(Int32.Parse(response, NumberStyles.HexNumber));
                        }
                        string returnMessage;
                        // The analysis messages are not copied into ErrorMessage. pass is set only
                        // when both analyses return an empty message.
                        output.FineResults = EncoderResources.AnalyzeWave(output.FineWave, out returnMessage);
                        if (returnMessage.Equals(""))
                            output.CoarseResults = EncoderResources.AnalyzeWave(output.CoarseWave, out returnMessage);
                        if (returnMessage.Equals(""))
                            pass = true;
                    }
                }
                catch (Exception ex)
                {
                    pass = false;
                    if (ex is FTDIResources.FTDIException)
                        ErrorMessage = "FTDI Error: " + ex.Message;
                    else
                        ErrorMessage = "Problem obtaining Ao";
                }
                // The reset always runs; its message is kept only when sampling reported none.
                ResetEncoder(out string resetMessage);
                if (ErrorMessage.Equals(""))
                    ErrorMessage = resetMessage;
            }
            return output;
        }

        /// <summary>
        /// Parses three hex bytes and splits them into flags. Checks use bits 0 to 4; blocking and
        /// stored use bits 4 to 7, and their low four bits are ignored. For example, checks "13"
        /// (binary 10011) enables residual, low-speed and SPI checks. All three parses run before
        /// any flag is set, so bad input leaves every flag false.
        /// </summary>
        private EncoderResources.ELREVAN1131.ErrorData DecodeErrorData(string enabledChecks, string storedErrors, string blockingErrors, out string ErrorMessage)
        {
            var output = new EncoderResources.ELREVAN1131.ErrorData();
            ErrorMessage = "";

            try
            {
                int checks = int.Parse(enabledChecks, NumberStyles.HexNumber);
                int stored = int.Parse(storedErrors, NumberStyles.HexNumber);
                int blocking = int.Parse(blockingErrors, NumberStyles.HexNumber);
                output.ResidualCheckEnabled = ((checks & 0x01) != 0);
                output.LowSpeedCheckEnabled = (((checks >> 1) & 0x01) != 0);
                output.HighSpeedCheckEnabled = (((checks >> 2) & 0x01) != 0);
                output.StartupDelayEnabled = (((checks >> 3) & 0x01) != 0);
                output.SPICheckEnabled = (((checks >> 4) & 0x01) != 0);
                output.BlockForSPI = (((blocking >> 4) & 0x01) != 0);
                output.BlockForHighSpeed = (((blocking >> 5) & 0x01) != 0);
                output.BlockForResidual = (((blocking >> 6) & 0x01) != 0);
                output.BlockForLowSpeed = (((blocking >> 7) & 0x01) != 0);
                output.SPIError = (((stored >> 4) & 0x01) != 0);
                output.HighSpeedError = (((stored >> 5) & 0x01) != 0);
                output.ResidualError = (((stored >> 6) & 0x01) != 0);
                output.LowSpeedError = (((stored >> 7) & 0x01) != 0);
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.ToString();
            }

            return output;
        }

        /// <summary>
        /// Set encoder's error parameters
        /// </summary>
        /// <param name="errorData">Error data class for reference</param>
        /// <param name="ErrorMessage">Error message out</param>
        /// <returns></returns>
        public bool SetErrors(EncoderResources.ELREVAN1131.ErrorData errorData, out string ErrorMessage)
        {
            ErrorMessage = "";
            int checks, blocking, stored;
            string enabled, block, storeErrors;
            bool success = false;

            // Each flag adds its own bit value. For example, ResidualCheckEnabled plus
            // SPICheckEnabled gives 0x01 + 0x10 = 0x11, written as "11".
            checks = (errorData.ResidualCheckEnabled ? 0x01 : 0x00) + (errorData.LowSpeedCheckEnabled ? 0x02 : 0x00) + (errorData.HighSpeedCheckEnabled ? 0x04 : 0x00) + (errorData.StartupDelayEnabled ? 0x08 : 0x00) + (errorData.SPICheckEnabled ? 0x10 : 0x00);
            // Example: BlockForResidual and BlockForLowSpeed give (1 << 6) + (1 << 7) = 0xC0,
            // written as "C0".
            blocking = ((errorData.BlockForSPI ? 0x01 : 0x00) << 4) + ((errorData.BlockForHighSpeed ? 0x01 : 0x00) << 5) + ((errorData.BlockForResidual ? 0x01 : 0x00) << 6) + ((errorData.BlockForLowSpeed ? 0x01 : 0x00) << 7);
            stored = ((errorData.SPIError ? 0x01 : 0x00) << 4) + ((errorData.HighSpeedError ? 0x01 : 0x00) << 5) + ((errorData.ResidualError ? 0x01 : 0x00) << 6) + ((errorData.LowSpeedError ? 0x01 : 0x00) << 7);

            enabled = checks.ToString("X2");
            block = blocking.ToString("X2");
            storeErrors = stored.ToString("X2");

            try
            {
                // Writes blocking, then enabled checks, then stored errors, each verified by
                // readback, and stops at the first failed write. No reset follows any write.
                // FTDIException thrown by a location write is caught here and reported as its full
                // text.
                success = SetEEPROMLocation(out ErrorMessage, EncoderResources.ELREVAN1131.EEPROM.EE_blocking_errors, block, false);
                if (success)
                    success = SetEEPROMLocation(out ErrorMessage, EncoderResources.ELREVAN1131.EEPROM.EE_enabled_checks, enabled, false);
                if (success)
                    success = SetEEPROMLocation(out ErrorMessage, EncoderResources.ELREVAN1131.EEPROM.EE_stored_errors, storeErrors, false);
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.ToString();
            }
            return success;
        }

        /// <summary>
        /// Sends Term_mode and then Calib_mode, judging each only by transfer status; the reply
        /// text is not examined. When the flag is already set, it returns true with no I/O.
        /// </summary>
        private bool SetCalibMode(out string ErrorMessage)
        {
            FTDI.FT_STATUS _ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            string response = string.Empty;
            ErrorMessage = "";

            if (!_inCalibMode)
            {
                try
                {
                    if (!FTDIDevice.IsOpen)
                    {
                        _ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                        if (_ftdiStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                            throw new FTDIResources.FTDIException(_ftdiStatus);
                    }

                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1131.EEPROM.Term_mode, ref response);
                    if (_ftdiStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);

                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1131.EEPROM.Calib_mode, ref response);
                    if (_ftdiStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);

                    _inCalibMode = true;
                }
                catch (Exception ex)
                {
                    // Failure leaves the flag false, so the next call retries both commands.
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
        /// Reset encoder unit, switches software/calibration mode
        /// </summary>
        /// <param name="ErrorMessage">Error message</param>
        /// <returns>Encoder Connected</returns>
        public bool ResetEncoder(out string ErrorMessage)
        {
            bool success = false;
            FTDI.FT_STATUS _ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            string response = string.Empty;
            ErrorMessage = "";

            _inCalibMode = false;

            try
            {
                if (EncoderConnected)
                {
                    if (!FTDIDevice.IsOpen)
                    {
                        _ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                        if (_ftdiStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                            throw new FTDIResources.FTDIException(_ftdiStatus);
                    }
                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1131.EEPROM.Reset_enc, ref response);
                    if (_ftdiStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);

                    FTDIDevice.Close();

                    Thread.Sleep(EncoderResources.ELREVAN1131.PowerOnTime);
                    // CheckConnection reopens the port and sets EncoderConnected. A failed check
                    // therefore marks the encoder disconnected, and later resets only close the
                    // port.
                    success = CheckConnection(out ErrorMessage, out _);

                }
                else
                    FTDIDevice.Close();
            }
            catch (Exception ex)
            {
                FTDIDevice.Close();
                if (ex is FTDIResources.FTDIException)
                    ErrorMessage = "FTDI Error: " + ex.Message;
                else
                    ErrorMessage = ex.Message;
            }
            return success;
        }

        /// <summary>
        /// Sets encoder zero position
        /// </summary>
        /// <param name="ErrorMessage">Error message out</param>
        /// <returns>Zero set successfully</returns>
        public bool SetZero(out string ErrorMessage)
        {
            bool zero_Success = false;
            FTDI.FT_STATUS _ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            string response = string.Empty;
            ErrorMessage = "";

            // resetEncoder call ensures that when you call this function, the encoder is starting from the same place
            if (ResetEncoder(out ErrorMessage))
            {
                try
                {
                    if (!FTDIDevice.IsOpen)
                    {
                        _ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                        if (_ftdiStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                            throw new FTDIResources.FTDIException(_ftdiStatus);
                    }

                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1131.EEPROM.Set_zero, ref response);
                    if (_ftdiStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);

                    // Closing leaves _inCalibMode false, as the earlier reset set it, so GetData
                    // reopens the port and enters calibration mode again.
                    FTDIDevice.Close();

                    Thread.Sleep(EncoderResources.ELREVAN1131.PowerOnTime);
                    // The GetData and ResetEncoder messages overwrite each other, so only the last
                    // one survives. V and W are cleared first, so a reread that fails cannot pass
                    // on the values of an earlier read.
                    V = -1;
                    W = -1;
                    GetData(out ErrorMessage);
                    ResetEncoder(out ErrorMessage);
                    if (V == 0 && W == 1)
                        zero_Success = true;
                }
                catch (Exception ex)
                {
                    zero_Success = false;
                    if (ex is FTDIResources.FTDIException)
                        ErrorMessage = "FTDI Error: " + ex.Message;
                    else
                        ErrorMessage = ex.Message;
                }
            }
            else
            {
                zero_Success = false;
            }


            return zero_Success;
        }

        #endregion

        /// <summary>
        /// Compiles encoder properties to string
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Calling ToString does serial I/O. A failed check also closes the port and marks the
            // encoder disconnected.
            if (CheckConnection(out _, out _))
                return Model;
            else
                return "No encoder connected";
        }

        #region Static Methods

        /// <summary>
        /// Gets firmware file last revision
        /// </summary>
        /// <param name="ErrorMessage"></param>
        /// <returns></returns>
        static public string GetFileRevision(out string ErrorMessage)
        {
            ErrorMessage = "";
            string rev = "00";
            string starter;
            string hexLocation;
            string hexFileName;
            string defaultFile;
            string[] hexFileLines = null;

            starter = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            hexLocation = EncoderResources.ELREVAN1131_Hex_Location;
            hexFileName = CryptoResources.GetHashedHexFile(EncoderResources.ELREVAN1131.DefaultHexFile);
            hexFileName = Path.Combine(starter, hexLocation, hexFileName);
            defaultFile = Path.Combine(starter, hexLocation, "loadable.hex");

            if (File.Exists(hexFileName))
            {
                CryptoResources.DecryptFile(hexFileName, defaultFile, EncoderResources.passPhrase, EncoderResources.saltKey);
                hexFileLines = File.ReadAllLines(defaultFile);
                try
                {
                    rev = hexFileLines[hexFileLines.Length - 5].Substring(hexFileLines[hexFileLines.Length - 5].IndexOf(EncoderResources.ELREVAN1131.EEPROM.EE_firmware_file_revision_location) + EncoderResources.ELREVAN1131.EEPROM.EE_firmware_file_revision_location.Length, 2);
                    // The decrypted copy is deleted only after the revision has been extracted.
                    File.Delete(defaultFile);
                }
                catch (Exception ex)
                {
                    ErrorMessage = ex.ToString();
                }


            }

            return rev;
        }
        #endregion

        public void Dispose()
        {
            // FTDIDevice is created in the constructor, so it is non-null here and Close can be
            // called on it directly.
            FTDIDevice.Close();
        }
    }

}
