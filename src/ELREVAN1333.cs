/*
 * Drives an encoder through an FTDI USB-serial adapter. It finds the adapter whose device answers
 * with the expected ID, reads the stored settings, writes new settings, captures wave samples,
 * zeroes the encoder, and reflashes it by running an external bootloader on a decrypted hex file.
 * Every command this class sends goes through the single FTDI handle FTDIDevice, which the write
 * and read helpers reopen and configure by serial number whenever it has been closed. Reading
 * settings, writing settings, sampling and the ID check enter calibration mode first through
 * SetCalibMode, whose _inCalibMode flag skips repeat entry until it is cleared. ResetEncoder
 * clears that flag, closes the handle, waits for power-on and reprobes through CheckConnection,
 * which also updates EncoderConnected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using FTD2XX_NET;

namespace PriveTix
{
    /// <summary>
    /// Class to help communicate with an ELREVAN1333 encoder
    /// </summary>
    public class ELREVAN1333 : IAMTEncoder, IDisposable
    {
        #region Properties

        /// <summary>
        /// Read as a string in GetData, then parsed as hex there and compared with
        /// GetFileRevision's value to set UpdateAvailable; empty until then.
        /// </summary>
        public string ProgrammedRevision { get; private set; }
        /// <summary>
        /// Empty until a model lookup succeeds in GetData or SetEEPROM; the private SetEEPROM
        /// overload writes this value back, so it must name a table entry.
        /// </summary>
        public string Model { get { return ModelEEPROMClass == null ? string.Empty : ModelEEPROMClass.Model; } }
        /// <summary>
        /// Stays -1 until GetData combines the high and low replies as high * 256 + low; replies 01
        /// and F4 give 256 + 244 = 500.
        /// </summary>
        public int Resolution { get; private set; }
        public int Poles { get; private set; }
        /// <summary>
        /// 0 or 1 after GetData, -1 before.
        /// </summary>
        public int Direction { get; private set; }
        /// <summary>
        /// U, V and W each hold one bit of the port A reply, 0 or 1 after GetData and -1 before;
        /// SetZero judges its result by V and W.
        /// </summary>
        public int U { get; private set; }
        public int V { get; private set; }
        public int W { get; private set; }
        /// <summary>
        /// Starts as 0000; GetData sets FFFF before reading and replaces an FFFF reply with 0000.
        /// SetEEPROM sends its first two and next two characters separately.
        /// </summary>
        public string DateCode { get; private set; }
        public string Factory { get; private set; }
        public DateTime ProgramDate { get; private set; }
        public string GUIVersion { get; private set; }
        /// <summary>
        /// Null until GetData decodes the enabled, stored and blocking masks through
        /// DecodeErrorData.
        /// </summary>
        public EncoderResources.ELREVAN1333.ErrorData Errors { get; private set; }
        /// <summary>
        /// Set by FindEncoders, both Initialize overloads and CheckConnection; ResetEncoder only
        /// sends its reset command while this is true.
        /// </summary>
        public bool EncoderConnected { get; private set; }
        public EncoderResources.ModelEEPROMClass ModelEEPROMClass { get; private set; }
        public string ComPort { get; private set; }
        public string FTDISerialNumber { get; private set; }
        /// <summary>
        /// True only when the programmed revision, read as hex, is below the revision found in the
        /// local hex file.
        /// </summary>
        public bool UpdateAvailable { get; private set; }

        /// <summary>
        /// Each read decrypts and scans the hex file again through GetFileRevision, and the error
        /// text is dropped; the value is 00 when the file is absent.
        /// </summary>
        public string FileVersion
        {
            get
            {
                string ErrorMessage;
                return GetFileRevision(out ErrorMessage);
            }
        }

        #endregion

        #region Init

        /// <summary>
        /// ELREVAN1333 Encoder Contructor
        /// </summary>
        public ELREVAN1333() { InitializeAllVariables(); }

        /// <summary>
        /// Puts every reading back to its unread marker (-1, empty or 0000) and creates a fresh
        /// FTDI handle, which stays closed until a helper opens it by serial number.
        /// </summary>
        private void InitializeAllVariables()
        {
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
            FTDIDevice = new FTDI();
            EncoderConnected = false;
        }

        /// <summary>
        /// True after SetCalibMode has sent both mode commands without an FTDI error; SetCalibMode
        /// then sends nothing. ResetEncoder and a failed ID check in FindEncoders clear it, so the
        /// next command re-enters the mode.
        /// </summary>
        private bool _inCalibMode;

        /// <summary>
        /// Tries to initialize an encoder on each attached UART FTDI device.
        /// </summary>
        /// <returns>True if communication was successful</returns>
        public bool Initialize(out string ErrorMessage, out bool ModelDatePresent)
        {
            // These defaults are returned unchanged when the device list cannot be read; once a
            // UART device has been tried, ErrorMessage holds the last tried device's message.
            ErrorMessage = "No encoder found";
            ModelDatePresent = false;
            FTDI.FT_STATUS _ftdiStatus;
            uint DeviceCount = 0;
            FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList;

            // Used as the fallback when a device's type matches no entry in the list. It is reset
            // for each device, so a non-matching device does not keep the previous device's type.
            FTDIResources.FT_DEVICE_TYPE _device = FTDIResources.FT_DEVICE_TYPE_LIST[4];

            // A count of zero ends the search with its own message before any list is allocated.
            _ftdiStatus = FTDIDevice.GetNumberOfDevices(ref DeviceCount);
            if (DeviceCount == 0)
            {
                ErrorMessage = "No programming devices found";
                return EncoderConnected;
            }

            // The array is sized from the count just read, and GetDeviceList fills one node per
            // device.
            ftdiDeviceList = new FTDI.FT_DEVICE_INFO_NODE[DeviceCount];
            _ftdiStatus = FTDIDevice.GetDeviceList(ftdiDeviceList);
            if (_ftdiStatus == FTDI.FT_STATUS.FT_OK)
            {
                for (uint ctr = 0; ctr < ftdiDeviceList.Length; ctr++)
                {
                    _device = FTDIResources.FT_DEVICE_TYPE_LIST[4];
                    foreach (FTDIResources.FT_DEVICE_TYPE ftdi_device_type in FTDIResources.FT_DEVICE_TYPE_LIST)
                        if (ftdiDeviceList[ctr].Type.ToString().Equals(ftdi_device_type.FT_DEVICE_TYPE_NAME))
                        {
                            _device = ftdi_device_type;
                            break;
                        }
                    // Only plain UART adapters are tried; MPSSE-capable parts are skipped. The
                    // search stops at the first adapter whose encoder answers.
                    if (_device.UART && !_device.MPSSE)
                    {
                        // Each candidate is probed by serial number through the second overload,
                        // which also reads the settings and resets the encoder; its outputs
                        // overwrite those of earlier candidates.
                        EncoderConnected = Initialize(out ErrorMessage, ftdiDeviceList[ctr].SerialNumber, out ModelDatePresent);
                        if (EncoderConnected)
                            break;
                    }
                }
            }
            return EncoderConnected;
        }

        /// <summary>
        /// Initializes the encoder attached to the FTDI device with the given serial number.
        /// </summary>
        /// <returns>True if communication was successful</returns>
        public bool Initialize(out string ErrorMessage, string FTDI_Serial_Number, out bool FoundModelDate)
        {
            ErrorMessage = "No encoder found";
            FoundModelDate = false;
            Console.WriteLine("Begin initialize");

            // FindEncoders opens the adapter, enters calibration mode and checks the device ID.
            // Settings are read only if that succeeds, and the reset afterwards clears the
            // calibration flag and sends the reset command.
            EncoderConnected = FindEncoders(FTDI_Serial_Number, out ErrorMessage);

            if (EncoderConnected)
            {
                // FoundModelDate is GetData's result, so it is false when the model is not in the
                // table, when the date code reads FFFF, or when any reply fails.
                FoundModelDate = GetData(out ErrorMessage);
                // The reset's message is kept only when GetData reported none.
                ResetEncoder(out string resetMessage);
                if (ErrorMessage.Equals(""))
                    ErrorMessage = resetMessage;
            }

            return EncoderConnected;
        }

        /// <summary>
        /// Goes through devices attached to the computer, and tried to initialize
        /// the one matching the given serial number
        /// </summary>
        /// <param name="FTDI_Serial_Number">Serial number of FTDI device</param>
        /// <param name="ErrorMessage">empty string unless error</param>
        /// <returns>True if initializes to an ELREVAN encoder</returns>
        public bool FindEncoders( string FTDI_Serial_Number, out string ErrorMessage )
        {
            string ReceivedData;
            string Port = string.Empty;
            FTDI.FT_STATUS _ftdiStatus;
            int openCount = 0;
            
            ErrorMessage = "";
            EncoderConnected = false;
            Console.WriteLine("Find encoders: " + FTDI_Serial_Number);
            // Stored before any I/O because every helper reopens the handle by this serial number.
            FTDISerialNumber = FTDI_Serial_Number;

            // Opening is tried up to four times, because the post-increment compares 0, 1, 2 and 3
            // against 3. Each attempt is followed by a 500 ms pause, even when it succeeds.
            do
            {
                _ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                System.Threading.Thread.Sleep(500);
                Console.WriteLine("Attempts: " + openCount);
            } while (_ftdiStatus != FTDI.FT_STATUS.FT_OK && openCount++ < 3);
            // The counter is reused for the ID probe loop below, so it must restart at zero.
            openCount = 0;

            if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
            {
                EncoderConnected = false;
                Console.WriteLine("loc0");
                ErrorMessage = "FTDI Error: " + _ftdiStatus.ToString();
            }
            else
            {
                // The port name is read once here and kept in ComPort; Program reads it again
                // before it launches the bootloader.
                _ftdiStatus = FTDIDevice.GetCOMPort(out Port);
                ComPort = Port;
                Console.WriteLine("loc1");
                
                // Each pass enters calibration mode and sends the ID query. Because the counter is
                // post-incremented, the loop runs at most ConnectionAttemptsLimit + 1 times, and
                // it stops at the first matching reply.
                do
                {
                    if (SetCalibMode(out ReceivedData))
                    {
                        _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1333.EEPROM.EE_dev, ref Port);
                        // The adapter counts as an ELREVAN1333 only when the normalised ID reply
                        // equals DeviceID exactly. Port is reused here as the reply buffer, so
                        // ComPort keeps the name read above.
                        if (EncoderResources.NormalizeStringResponse(Port).Equals(EncoderResources.ELREVAN1333.DeviceID))
                            EncoderConnected = true;
                        else
                        {
                            // Closing drops the handle, and clearing the flag makes the next pass
                            // resend both mode commands; the write helper reopens the device by
                            // serial number.
                            if (FTDIDevice.IsOpen)
                                FTDIDevice.Close();
                            _inCalibMode = false;
                        }
                    }
                    else
                    {
                        // SetCalibMode has already cleared the flag on failure. Its message is
                        // kept here, so ErrorMessage reflects the most recent failed mode entry.
                        if (FTDIDevice.IsOpen)
                            FTDIDevice.Close();
                        ErrorMessage = "Problem setting calibration mode.\n" + ReceivedData;
                    }
                } while (openCount++ < EncoderResources.ELREVAN1333.ConnectionAttemptsLimit && !EncoderConnected);
            }
            return EncoderConnected;
        }

        #endregion

        #region Serial Port communication

        /// <summary>
        /// Helper function that initializes FTDI for serial communication
        /// </summary>
        /// <param name="serialNumber">FTDI unique number for finding device</param>
        /// <returns>FTDI_Status value.  Can check for 'FT_STATUS.FT_OK.'"/></returns>
        private FTDI.FT_STATUS OpenInitializeFTDIDevice(string serialNumber)
        {
            // Opens the adapter by serial number, then applies baud rate, data format, flow
            // control and timeouts in that order, returning the first status that is not FT_OK.
            // All settings come from the ELREVAN1333 constants, so every reopen restores the same
            // line setup.
            FTDI.FT_STATUS _ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            Console.WriteLine("Open initialize");
            _ftdiStatus = FTDIDevice.OpenBySerialNumber(serialNumber);
            if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
            {
                Console.WriteLine("couldn't open port");
                return _ftdiStatus;
            }

            _ftdiStatus = FTDIDevice.SetBaudRate(EncoderResources.ELREVAN1333.BaudRate);
            if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
            {
                Console.WriteLine("couldn't set baud");
                return _ftdiStatus;
            }

            _ftdiStatus = FTDIDevice.SetDataCharacteristics(EncoderResources.ELREVAN1333.BitLength, EncoderResources.ELREVAN1333.StopBits, EncoderResources.ELREVAN1333.Parity);
            if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
            {
                Console.WriteLine("couldn't set characteristics");
                return _ftdiStatus;
            }

            _ftdiStatus = FTDIDevice.SetFlowControl(EncoderResources.ELREVAN1333.FlowControl, EncoderResources.ELREVAN1333.Xon, EncoderResources.ELREVAN1333.Xoff);
            if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
            {
                Console.WriteLine("couldn't set flow control");
                return _ftdiStatus;
            }

            _ftdiStatus = FTDIDevice.SetTimeouts(EncoderResources.ELREVAN1333.ReadTimeout, EncoderResources.ELREVAN1333.WriteTimeout);
            if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
            {
                Console.WriteLine("couldn't set timeouts");
                return _ftdiStatus;
            }

            return _ftdiStatus;
        }

        /// <summary>
        /// Helper function, writes string to existing FTDIDevice.
        /// </summary>
        /// <param name="DataToWrite">String to be written</param>
        /// <returns>FTDI_Status value.  Can check for 'FT_STATUS.FT_OK.'</returns>
        private FTDI.FT_STATUS FTDI_Write(string DataToWrite)
        {
            FTDI.FT_STATUS _ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            uint DataWritten = 0;

            // A closed handle is reopened and configured here, which lets callers close the device
            // between commands; the string's Length is passed as the byte count.
            if (!FTDIDevice.IsOpen)
            {
                _ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                    return _ftdiStatus;
            }

            _ftdiStatus = FTDIDevice.Write(DataToWrite, DataToWrite.Length, ref DataWritten);
            return _ftdiStatus;
        }

        /// <summary>
        /// Function to write data to an open serial port and read the response.
        /// </summary>
        /// <param name="DataToWrite">string to be written to device</param>
        /// <param name="Response">string to store response from device</param>
        /// <returns>FTDI_Status value.  Can check for 'FT_STATUS.FT_OK.'</returns>
        private FTDI.FT_STATUS FTDI_WriteReadExisting(string DataToWrite, ref string Response)
        {
            FTDI.FT_STATUS _ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;

            _ftdiStatus = FTDI_Write(DataToWrite);
            // The fixed pause gives the device DefaultSleepTime to answer, and then whatever has
            // arrived is read. There is no framing, so bytes that arrive after the pause are not
            // part of this Response. The pause runs even when the write failed.
            Thread.Sleep(EncoderResources.ELREVAN1333.DefaultSleepTime);
            if (_ftdiStatus == FTDI.FT_STATUS.FT_OK)
                _ftdiStatus = FTDI_Read_Existing(ref Response);
            return _ftdiStatus;
        }

        /// <summary>
        /// Helper function to read serial data until the byte length is read, can perform an alternative
        /// time out counter function, but limit must be given.
        /// Either return on FT_STATUS not FT_OK, or a time out.
        /// </summary>
        /// <param name="Response">string to save read buffer</param>
        /// <param name="ExpectedBytes">number of expected bytes that will be returned from device</param>
        /// <param name="TimeoutCounterLimit">number of attempts to wait for expected bytes in device buffer 
        /// before stopping</param>
        /// <returns>FTDI_Status value.  Can check for 'FT_STATUS.FT_OK.'</returns>
        private FTDI.FT_STATUS FTDI_Read_Length(ref string Response, int ExpectedBytes, int TimeoutCounterLimit)
        {
            FTDI.FT_STATUS _ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            uint rxBytes = 0;
            uint bytesRead = 0;
            Response = "";
            int TimeoutCounter = 0;

            if (!FTDIDevice.IsOpen)
            {
                _ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                    return _ftdiStatus;
            }

            // Polls the receive count, pausing DefaultSleepTime after each poll, until
            // ExpectedBytes are waiting or the limit is passed. With a limit of 2 and no data,
            // polls run at counter values 0, 1 and 2, and the last failed comparison leaves the
            // counter at 3.
            do
            {
                _ftdiStatus = FTDIDevice.GetRxBytesAvailable(ref rxBytes);
                if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                    return _ftdiStatus;
                System.Threading.Thread.Sleep(EncoderResources.ELREVAN1333.DefaultSleepTime);
            } while (rxBytes < ExpectedBytes && TimeoutCounter++ < TimeoutCounterLimit);

            // The counter can exceed the limit only when the loop ended for lack of bytes, because
            // a satisfied byte count short-circuits before the increment. That case is reported as
            // FT_EEPROM_READ_FAILED with an empty Response.
            if (TimeoutCounter > TimeoutCounterLimit)
            {
                Response = "";
                _ftdiStatus = FTDI.FT_STATUS.FT_EEPROM_READ_FAILED;
            }
            else    
            {
                // Everything waiting is read, which can be more than ExpectedBytes.
                _ftdiStatus = FTDIDevice.Read(out Response, rxBytes, ref bytesRead);
            }


            return _ftdiStatus;
        }

        /// <summary>
        /// Function to read serial data a device already buffered to the computer.
        /// </summary>
        /// <param name="Response">string to store data read from serial device</param>
        /// <returns>FTDI_Status value.  Can check for 'FT_STATUS.FT_OK.'</returns>
        private FTDI.FT_STATUS FTDI_Read_Existing(ref string Response)
        {
            FTDI.FT_STATUS _ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            uint rxBytes = 0;
            uint bytesRead = 0;
            Response = "";

            if (!FTDIDevice.IsOpen)
            {
                _ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                    return _ftdiStatus;
            }

            // Only bytes already buffered are read, with no waiting; the caller provides the
            // delay, as FTDI_WriteReadExisting does.
            _ftdiStatus = FTDIDevice.GetRxBytesAvailable(ref rxBytes);
            if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                return _ftdiStatus;

            _ftdiStatus = FTDIDevice.Read(out Response, rxBytes, ref bytesRead);
            
            return _ftdiStatus;
        }

        /// <summary>
        /// Collects chunks for up to one second until a chunk contains Return_Line, which sets
        /// Completed. Response holds every chunk read. The returned status is that of the last FTDI
        /// call, so a timeout can still return FT_OK with Completed false.
        /// </summary>
        private FTDI.FT_STATUS FTDI_Read_Line(ref string Response, out bool Completed)
        {
            FTDI.FT_STATUS _ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            uint rxBytes = 0;
            uint bytesRead = 0;
            Response = "";
            Completed = false;

            StringBuilder ans = new StringBuilder();
            string tmp = "";
            Stopwatch stopWatch = new Stopwatch();

            stopWatch.Start();

            if (!FTDIDevice.IsOpen)
            {
                _ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                    return _ftdiStatus;
            }

            while (stopWatch.ElapsedMilliseconds < 1000 && !Completed)
            {
                Thread.Sleep(EncoderResources.ELREVAN1333.DefaultSleepTime);
                _ftdiStatus = FTDIDevice.GetRxBytesAvailable(ref rxBytes);
                if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                    return _ftdiStatus;
                
                if (rxBytes != 0)
                {
                    _ftdiStatus = FTDIDevice.Read(out tmp, rxBytes, ref bytesRead);
                    ans.Append(tmp);
                }

                // The check looks at the latest chunk alone, not at the accumulated text.
                if( tmp.Contains(EncoderResources.ELREVAN1333.EEPROM.Return_Line))
                {
                    Completed = true;
                }
            }

            Response = ans.ToString();
            return _ftdiStatus;
        }

        /// <summary>
        /// Probes the link by sending Term_mode and expecting exactly Return_Line back, ignoring
        /// case. Any other reply, including an empty one, marks the encoder disconnected and closes
        /// the handle.
        /// </summary>
        private bool CheckConnection(out string ErrorMessage, out FTDI.FT_STATUS _ftdiStatus )
        {
            _ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            string ReceivedData = string.Empty;
            // Cleared up front, so a thrown error leaves EncoderConnected false.
            EncoderConnected = false;
            ErrorMessage = "";
            try
            {
                if (!FTDIDevice.IsOpen)
                {
                    // An open failure throws a plain Exception, which takes the generic message
                    // branch; the FTDI status still comes back through the out parameter.
                    _ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                    if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                        throw new Exception();
                }

                _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1333.EEPROM.Term_mode, ref ReceivedData);

                if (ReceivedData.Equals(EncoderResources.ELREVAN1333.EEPROM.Return_Line, StringComparison.InvariantCultureIgnoreCase))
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
        /// Public form of the probe that discards the FTDI status.
        /// </summary>
        public bool CheckConnection(out string ErrorMessage)
        {
            FTDI.FT_STATUS _ftdiStatus;
            return CheckConnection(out ErrorMessage, out _ftdiStatus);
        }

        #endregion

        #region Get/Set Data

        /// <summary>
        /// Reads every setting in a fixed order, one command and one reply at a time, and fills the
        /// public properties. It returns false when the model is unknown, when the date code reads
        /// FFFF, or when any FTDI call or parse throws. In the throw case, properties read before
        /// the failure keep their new values.
        /// </summary>
        private bool GetData(out string ErrorMessage)
        {
            FTDI.FT_STATUS _ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            string ReceivedData;
            string Response = string.Empty;
            string StoredErrors = string.Empty;
            string BlockingErrors = string.Empty;
            int portAInt;
            bool noErrors = true;

            ErrorMessage = "";
            // FFFF marks the date code as unread while the reads are under way; a successful read
            // replaces it.
            DateCode = "FFFF";
            if (SetCalibMode(out ReceivedData))
            {
                try
                {
                    // SetCalibMode may already have opened the handle. This reopen covers a handle
                    // that was closed since then, for instance when the flag was already set and
                    // nothing was sent.
                    if (!FTDIDevice.IsOpen)
                    {
                        _ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                        if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                            throw new FTDIResources.FTDIException(_ftdiStatus);
                    }

                    //read model
                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1333.EEPROM.EE_get_model, ref Response);
                    if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);
                    // Response is reused as the scratch buffer for every reply that follows. Only
                    // this first value is the model code.
                    Response = EncoderResources.NormalizeStringResponse(Response);
                    // Cleared first, so a reply not found in the table does not leave an earlier
                    // match in place.
                    ModelEEPROMClass = null;
                    // The table is searched by the stored memory value here; SetEEPROM searches
                    // the same table by model name.
                    foreach (EncoderResources.ModelEEPROMClass encoderModel in EncoderResources.ELREVANEncoderModelLookup)
                        if (encoderModel.MemoryValue.Equals(Response))
                        {
                            ModelEEPROMClass = encoderModel;
                            break;
                        }
                    if (ModelEEPROMClass == null)
                    {
                        noErrors = false;
                        ErrorMessage += "EEPROM data missing. ";
                    }
                    
                    //datecode
                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1333.EEPROM.EE_get_date_code, ref Response);
                    if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);
                    DateCode = EncoderResources.NormalizeStringResponse(Response);
                    if (DateCode.Equals("FFFF", StringComparison.InvariantCultureIgnoreCase))
                    {
                        noErrors = false;
                        ErrorMessage += "Datecode missing. ";
                        DateCode = "0000";
                    }

                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1333.EEPROM.EE_rev, ref Response);
                    if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);
                    ProgrammedRevision = EncoderResources.NormalizeStringResponse(Response);

                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1333.EEPROM.EE_get_GUI, ref Response);
                    if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);
                    GUIVersion = EncoderResources.NormalizeStringResponse(Response);

                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1333.EEPROM.EE_get_factory, ref Response);
                    if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);
                    Factory = EncoderResources.NormalizeStringResponse(Response);

                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1333.EEPROM.EE_reshi, ref Response);
                    if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);
                    // The high byte is shifted left by 8 before the low byte is added, so the two
                    // reads must stay in this order; hex replies 02 and 00 give 512.
                    Resolution = (int.Parse(EncoderResources.NormalizeStringResponse(Response), NumberStyles.HexNumber)) << 8;

                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1333.EEPROM.EE_reslo, ref Response);
                    if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);
                    Resolution += int.Parse(EncoderResources.NormalizeStringResponse(Response), NumberStyles.HexNumber);

                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1333.EEPROM.EE_poles, ref Response);
                    if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);
                    Poles = int.Parse(EncoderResources.NormalizeStringResponse(Response), NumberStyles.HexNumber);

                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1333.EEPROM.EE_resflags, ref Response);
                    if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);
                    Direction = int.Parse(EncoderResources.NormalizeStringResponse(Response), NumberStyles.HexNumber);
                    // Inverts the stored flag: 0 becomes 1 and any non-zero value becomes 0.
                    if (Direction == 0) Direction = 1; else Direction = 0;

                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1333.EEPROM.Get_port_A, ref Response);
                    if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);
                    // The port byte becomes an 8-character binary string padded with leading
                    // zeros, so character 0 is bit 7 and character 7 is bit 0. A reply of 81 gives
                    // 10000001, so U = 1 (bit 0), V = 1 (bit 7) and W = 0 (bit 6). This mapping
                    // holds for values up to FF.
                    portAInt = int.Parse(EncoderResources.NormalizeStringResponse(Response), NumberStyles.HexNumber);
                    Response = Convert.ToString(portAInt, 2);
                    for (int ctr = Response.Length; ctr < 8; ctr++)
                        Response = "0" + Response;
                    U = int.Parse(Response.Substring(7, 1));
                    V = int.Parse(Response.Substring(0, 1));
                    W = int.Parse(Response.Substring(1, 1));

                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1333.EEPROM.EE_get_enabled_checks, ref Response);
                    if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);
                    Response = EncoderResources.NormalizeStringResponse(Response);
                    // The stored and blocking masks are read into their own buffers because
                    // Response still holds the enabled-check mask.
                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1333.EEPROM.EE_get_stored_errors, ref StoredErrors);
                    if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);
                    StoredErrors = EncoderResources.NormalizeStringResponse(StoredErrors);
                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1333.EEPROM.EE_get_blocking_errors, ref BlockingErrors);
                    if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);
                    BlockingErrors = EncoderResources.NormalizeStringResponse(BlockingErrors);
                    // The enabled-check mask is passed through Response. The three replies must all
                    // be read before decoding. Parse problems are reported in ReceivedData, not in
                    // ErrorMessage.
                    this.Errors = DecodeErrorData(Response, StoredErrors, BlockingErrors, out ReceivedData);

                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1333.EEPROM.EE_get_program_date, ref Response);
                    if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);
                    Response = EncoderResources.NormalizeStringResponse(Response);
                    // The date decoder's message goes into ReceivedData and is not passed on; the
                    // revision check below reuses the same buffer.
                    ProgramDate = EncoderResources.DecodeDateString(Response, out ReceivedData);

                    //set update available using the hex file next to the calling executable
                    if (int.Parse(this.ProgrammedRevision, NumberStyles.HexNumber) < int.Parse(GetFileRevision(out ReceivedData), NumberStyles.HexNumber))
                    {
                        // For example, a programmed 0A (10) against a file revision 0C (12) sets
                        // this. An absent hex file yields 00, so no update is flagged. A
                        // programmed revision that is not hex throws and ends GetData with the
                        // generic message.
                        UpdateAvailable = true;
                    }
                    else
                    {
                        UpdateAvailable = false;
                    }
                }
                catch (Exception ex)
                {
                    // A failed parse of any reply also lands here and is reported as a
                    // serial-connection error.
                    noErrors = false;
                    if (ex is FTDIResources.FTDIException)
                        ErrorMessage = "FTDI Error: " + ex.Message;
                    else
                        ErrorMessage = "Error with serial connection.";
                }

            }
            return noErrors;
        }

        /// <summary>
        /// Reflashes the encoder. It checks the link, picks the encrypted hex file for the
        /// resolution, poles and direction, closes the FTDI handle, decrypts the file into the
        /// bootloader folder, runs the bootloader on the adapter's COM port and deletes the
        /// decrypted file. When WriteEEPROM is set and flashing succeeded, SetEEPROM writes the
        /// stored model, factory and date code with guiVersion, and its message replaces
        /// ErrorMessage.
        /// </summary>
        public bool Program(int resolution, int poles, int direction, out string ErrorMessage, bool WriteEEPROM, string guiVersion)
        {
            string tmpPort;     //keeps port name incase we need to rebuild
            bool ProgrammedSuccessfully;
            string curr_dir = string.Empty;
            string bootloaderDir;
            string programmerFilepath;
            string programmerArguments;
            string ELREVAN1333FirmwareFile;
            string loadableHexPath;
            Process programmerProcess;
            int ExitCode = 0;
            FTDI.FT_STATUS _ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;

            // Files the bootloader folder must contain, given relative to that folder; a single
            // missing file skips the launch and reports Files missing.
            string[] requiredFiles = { @"sqldrivers\qsqlite4.dll", "AN1310cl.exe", "devices.db" ,
                                       "libgcc_s_dw2-1.dll", "mingwm10.dll", "QtCore4.dll", "QtSql4.dll"};

            //verify we can connect first
            if (!CheckConnection(out ErrorMessage))
            {
                ProgrammedSuccessfully = false;
            }
            else
            {
                ExitCode = 0;
                ErrorMessage = "";
                bool FilesExist = true;
                ProgrammedSuccessfully = false;

                // The file name is built from the three values joined by underscores before
                // hashing, so 1024, 4 and 1 give 1024_4_1.
                ELREVAN1333FirmwareFile = CryptoResources.GetHashedHexFile(string.Format("{0}_{1}_{2}", resolution, poles, direction));
                // The COM port is read again while the handle is still open; it becomes the
                // bootloader's -d argument.
                _ftdiStatus = FTDIDevice.GetCOMPort(out tmpPort);
                System.Threading.Thread.Sleep(50);
                // Input handling is stopped and the handle closed, with short pauses, so the COM
                // port is free for the bootloader process; the check below aborts if the handle is
                // still open.
                _ftdiStatus = FTDIDevice.StopInTask();
                System.Threading.Thread.Sleep(50);
                _ftdiStatus = FTDIDevice.Close();
                System.Threading.Thread.Sleep(200);

                if (FTDIDevice.IsOpen)
                {
                    ProgrammedSuccessfully = false;
                    ErrorMessage = "FTDI device wouldn't close";
                    return ProgrammedSuccessfully;
                }

                // The entry assembly's folder becomes the current directory because the relative
                // bootloader path and working directory resolve against it.
                curr_dir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                Directory.SetCurrentDirectory(curr_dir);

                bootloaderDir = "bootloader";
                programmerFilepath = bootloaderDir + @"\" + "An1310cl.exe";
                loadableHexPath = @"bootloader\loadable.hex";
                // The encrypted source lives under the hex folder, and the plain copy is written
                // to bootloader\loadable.hex, the name the -r argument uses.
                string enFile = Path.Combine(curr_dir, EncoderResources.ELREVAN1333_Hex_Location, ELREVAN1333FirmwareFile);
                string decFile = Path.Combine(curr_dir, loadableHexPath);
                CryptoResources.DecryptFile(enFile, decFile, EncoderResources.passPhrase,
                    EncoderResources.saltKey);

                // The arguments carry the port name and the same baud rate used for FTDI traffic;
                // loadable.hex is named without a folder, matching the bootloader working
                // directory set below.
                programmerArguments = "-d " + tmpPort + " -b " + EncoderResources.ELREVAN1333.BaudRate.ToString()
                    + " -p -m -v -r loadable.hex";
                foreach (string fileName in requiredFiles)
                {
                    if (!File.Exists(curr_dir + @"\" + bootloaderDir + @"\" + fileName))
                        FilesExist = false;
                }

                // The decrypted file is checked as well, so a decryption that produced no file
                // also ends as Files missing.
                if (!File.Exists(curr_dir + @"\" + loadableHexPath))
                    FilesExist = false;

                if (FilesExist)
                {
                    programmerProcess = new Process();
                    // Output is redirected without a shell so it can be drained below, and no
                    // console window is shown.
                    programmerProcess.StartInfo.CreateNoWindow = true;
                    programmerProcess.StartInfo.FileName = programmerFilepath;
                    programmerProcess.StartInfo.WorkingDirectory = bootloaderDir;
                    programmerProcess.StartInfo.Arguments = programmerArguments;
                    programmerProcess.StartInfo.UseShellExecute = false;
                    programmerProcess.StartInfo.RedirectStandardOutput = true;

                    try
                    {
                        programmerProcess.Start();
                        // Output is drained in the background so that a full stdout pipe cannot
                        // stall the child. The wait is capped at 30 s; a child still running makes
                        // ExitCode throw.
                        programmerProcess.StandardOutput.ReadToEndAsync();
                        programmerProcess.WaitForExit(30000);
                        ExitCode = programmerProcess.ExitCode;
                    }
                    catch (Exception)
                    {
                        ProgrammedSuccessfully = false;
                        ErrorMessage = "Issue calling bootloader exe";
                    }

                    // Releases the process object; this runs whether or not Start succeeded.
                    programmerProcess.Close();


                    // A non-zero exit code is reported as the bare number in ErrorMessage. If the
                    // process could not be started or did not finish, ExitCode stays 0 and the
                    // catch's message stands.
                    if (ExitCode != 0)
                    {
                        ProgrammedSuccessfully = false;
                        ErrorMessage = ExitCode.ToString();
                    }
                    else if (ErrorMessage.Equals(""))
                    {
                        ProgrammedSuccessfully = true;
                        ErrorMessage = "";
                    }

                    // The plain hex copy is removed after every launch attempt.
                    File.Delete(decFile);
                }
                else
                {
                    ProgrammedSuccessfully = false;
                    ErrorMessage = "Files missing";
                    // The delete is wrapped because the decrypted file may not exist on this path.
                    try
                    {
                        File.Delete(decFile);
                    }
                    catch (Exception)
                    {

                    }
                }
            }

            // EEPROM writing happens only after a successful flash; the non-short-circuit &
            // evaluates two plain bools, so it has no side effects.
            if (ProgrammedSuccessfully & WriteEEPROM)
                ProgrammedSuccessfully = SetEEPROM(out ErrorMessage, guiVersion);
            return ProgrammedSuccessfully;
        }

        /// <summary>
        /// Rewrites the values last read or written, the current Model, Factory and DateCode, with
        /// a new GUI ID.
        /// </summary>
        private bool SetEEPROM(out string ErrorMessage, string GUI_ID)
        {
            return SetEEPROM(out ErrorMessage, Model, Factory, DateCode, GUI_ID);
        }

        /// <summary>
        /// Writes a chosen model while keeping the current Factory and DateCode; in this overload
        /// the GUI ID comes before the model.
        /// </summary>
        public bool SetEEPROM(out string ErrorMessage, string GUI_ID, string model)
        {
            return SetEEPROM(out ErrorMessage, model, Factory, DateCode, GUI_ID);
        }
        /// <summary>
        /// Writes model, type, date code, factory, program date and GUI ID, then verifies them by
        /// rereading. The model must match an entry in ELREVANEncoderModelLookup by its Model name, or
        /// nothing is written. datecode must have at least 4 characters.
        /// </summary>
        public bool SetEEPROM(out string ErrorMessage, string model, string factory, string datecode, string gui_ID)
        {
            bool noErrors;
            string ReceivedData = string.Empty;
            string modelNumberForEEPROM = string.Empty;
            string encoderTypeForEEPROM = string.Empty;
            int attempts = 0;
            string dateString = "";
            FTDI.FT_STATUS _ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;

            noErrors = false;
            ErrorMessage = "Error verifying programming";

            // Matched by model name, unlike GetData, which matches the memory value. A match
            // replaces ModelEEPROMClass before anything is written.
            foreach (EncoderResources.ModelEEPROMClass encoderModel in EncoderResources.ELREVANEncoderModelLookup)
            {
                if (encoderModel.Model.Equals(model))
                {
                    ModelEEPROMClass = encoderModel;
                    modelNumberForEEPROM = ModelEEPROMClass.MemoryValue;
                    encoderTypeForEEPROM = ModelEEPROMClass.EncoderType;
                    break;
                }
            }

            // An empty memory value, from no match or from an entry whose value is empty, stops
            // before the device is touched.
            if (string.IsNullOrEmpty(modelNumberForEEPROM))
            {
                noErrors = false;
                ErrorMessage = "Encoder missing model number.";
                return noErrors;
            }

            // Its result is ignored here; the open check and the status checks below guard the
            // writes.
            SetCalibMode(out ReceivedData);

            try
            {
                if (!FTDIDevice.IsOpen)
                {
                    _ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                    if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);
                }

                // Allows up to three full write-and-verify rounds, since attempts is compared at
                // 0, 1 and 2. The loop ends as soon as GetData reports no errors.
                while (attempts++ < 3 && !noErrors)
                {
                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1333.EEPROM.EE_set_model
                        + modelNumberForEEPROM, ref ReceivedData);
                    if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);

                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1333.EEPROM.EE_set_type
                        + encoderTypeForEEPROM, ref ReceivedData);
                    if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);

                    // The date code is split into two halves of two characters, so 2315 is sent as
                    // 23 and then 15. A code shorter than four characters throws and ends with the
                    // generic message.
                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1333.EEPROM.EE_set_date_code_hi
                        + datecode.Substring(0, 2), ref ReceivedData);
                    if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);

                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1333.EEPROM.EE_set_date_code_lo
                        + datecode.Substring(2, 2), ref ReceivedData);
                    if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);

                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1333.EEPROM.EE_set_factory
                        + factory, ref ReceivedData);
                    if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);

                    // The program date string is fetched again on each round and split the same
                    // way, into its first two and next two characters.
                    dateString = EncoderResources.GetNistDateToString();
                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1333.EEPROM.EE_set_program_date_hi + dateString.Substring(0, 2), ref ReceivedData);
                    if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);

                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1333.EEPROM.EE_set_program_date_lo + dateString.Substring(2, 2), ref ReceivedData);
                    if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);

                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1333.EEPROM.EE_set_GUI
                        + gui_ID, ref ReceivedData);
                    if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);

                    // The reset clears the calibration flag, so GetData re-enters calibration mode
                    // before it reads the values back; only GetData's verdict decides success.
                    ResetEncoder(out ReceivedData);
                    noErrors = GetData(out ReceivedData);
                    if (noErrors) 
                        ErrorMessage = "";
                }
            }
            catch (Exception ex)
            {
                noErrors = false;
                if (ex is FTDIResources.FTDIException)
                    ErrorMessage = "FTDI Error: " + ex.Message;
                else
                    ErrorMessage = "Error with serial connection.";
            }

            return noErrors;
        }

        /// <summary>
        /// Captures 128 coarse and 128 fine samples in calibration mode and analyses both waves.
        /// pass is true only when the position-ready reply matched and both analyses returned an
        /// empty message. Otherwise the returned Ao keeps whatever samples were collected, possibly
        /// none.
        /// </summary>
        public EncoderResources.Ao GetAo(out string ErrorMessage, out bool pass)
        {
            EncoderResources.Ao Ao;
            string ReceivedData = string.Empty;
            string tmpAoData = string.Empty;
            string resultAddress = string.Empty;
            FTDI.FT_STATUS _ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;

            ErrorMessage = "";
            pass = false;
            // Starting address; each sample overwrites it before use.
            resultAddress = "00";
            Ao = new EncoderResources.Ao();
            Ao.CoarseWave = new List<int>();
            Ao.FineWave = new List<int>();

            if (SetCalibMode(out ReceivedData))
            {
                try
                {
                    if (!FTDIDevice.IsOpen)
                    {
                        _ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                        if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                            throw new FTDIResources.FTDIException(_ftdiStatus);
                    }

                    // Only the status of these two commands is checked. The purge below then drops
                    // any bytes still arriving from them, so they cannot prefix the ready reply.
                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1333.EEPROM.Data_aquire, ref tmpAoData);
                    if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);
                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1333.EEPROM.Read_residual, ref tmpAoData);
                    if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);

                    _ftdiStatus = FTDIDevice.Purge(FTDI.FT_PURGE.FT_PURGE_RX);
                    if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);

                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1333.EEPROM.Get_position_ready, ref tmpAoData);
                    if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);
                    // Sampling happens only on the Position_ready reply. Any other reply leaves
                    // both lists empty, pass false and ErrorMessage empty until the reset's
                    // message is filled in.
                    if (EncoderResources.NormalizeStringResponse(tmpAoData).Equals(EncoderResources.ELREVAN1333.EEPROM.Position_ready))
                    {
                        for (int ctr = 0; ctr < 128; ctr++)
                        {
                            // Addresses step by two and are formatted as two uppercase hex digits:
                            // ctr 5 gives 0A and ctr 127 gives FE.
                            resultAddress = string.Format("{0:X2}", ctr * 2);
                            //coarse values
                            _ftdiStatus = FTDI_WriteReadExisting("j03" + resultAddress + "02", ref tmpAoData);
                            if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                                throw new FTDIResources.FTDIException(_ftdiStatus);
                            // Replies are parsed as hex without normalising, so a reply that is
                            // not plain hex throws and ends the capture with Problem obtaining Ao.
                            Ao.CoarseWave.Add(int.Parse(tmpAoData, NumberStyles.HexNumber));
                            //fine values
                            _ftdiStatus = FTDI_WriteReadExisting("j04" + resultAddress + "02", ref tmpAoData);
                            if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                                throw new FTDIResources.FTDIException(_ftdiStatus);
                            Ao.FineWave.Add(int.Parse(tmpAoData, NumberStyles.HexNumber));
                        }
                        // The coarse wave is analysed only when the fine analysis left no message,
                        // so a failing fine wave leaves CoarseResults unset.
                        Ao.FineResults = EncoderResources.AnalyzeWave(Ao.FineWave, out ReceivedData);
                        if (ReceivedData.Equals(""))
                            Ao.CoarseResults = EncoderResources.AnalyzeWave(Ao.CoarseWave, out ReceivedData);
                        if (ReceivedData.Equals(""))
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

                // The reset always runs; its message is kept only when the capture reported none.
                ResetEncoder(out string resetMessage);
                if (ErrorMessage.Equals(""))
                    ErrorMessage = resetMessage;
            }

            return Ao;
        }

        #endregion

        #region Helper Functions

        /// <summary>
        /// Parses three hex masks and maps single bits to flags. All three strings are parsed
        /// before any flag is set, so one bad string leaves every flag as the new ErrorData had it
        /// and puts the exception text in ErrorMessage.
        /// </summary>
        private EncoderResources.ELREVAN1333.ErrorData DecodeErrorData(string enabledChecks, string storedErrors, string blockingErrors, out string ErrorMessage)
        {
            EncoderResources.ELREVAN1333.ErrorData Result = new EncoderResources.ELREVAN1333.ErrorData();
            ErrorMessage = "";
            try
            {
                int EnabledNumeric = int.Parse(enabledChecks, System.Globalization.NumberStyles.HexNumber);
                int StoredNumeric = int.Parse(storedErrors, System.Globalization.NumberStyles.HexNumber);
                int BlockingNumeric = int.Parse(blockingErrors, System.Globalization.NumberStyles.HexNumber);

                // Enabled bits: 0 residual, 1 low speed, 2 high speed, 3 startup delay, 4 SPI. An
                // enabled value of 13 hex (10011) turns on residual, low speed and SPI.
                Result.ResidualCheckEnabled = (EnabledNumeric & 0x1) != 0;
                Result.LowSpeedCheckEnabled = ((EnabledNumeric >> 1) & 0x1) != 0;
                Result.HighSpeedCheckEnabled = ((EnabledNumeric >> 2) & 0x1) != 0;
                Result.StartupDelayEnabled = ((EnabledNumeric >> 3) & 0x1) != 0;
                Result.SPICheckEnabled = ((EnabledNumeric >> 4) & 0x1) != 0;
                // Stored and blocking masks both use bits 4 to 7, in the order SPI, high speed,
                // residual, low speed. Stored errors A0 (10100000) set LowSpeedError and
                // HighSpeedError only.
                Result.SPIError = ((StoredNumeric >> 4) & 0x1) != 0;
                Result.HighSpeedError = ((StoredNumeric >> 5) & 0x1) != 0;
                Result.ResidualError = ((StoredNumeric >> 6) & 0x1) != 0;
                Result.LowSpeedError = ((StoredNumeric >> 7) & 0x1) != 0;
                Result.BlockForSPI = ((BlockingNumeric >> 4) & 0x1) != 0;
                Result.BlockForHighSpeed = ((BlockingNumeric >> 5) & 0x1) != 0;
                Result.BlockForResidual = ((BlockingNumeric >> 6) & 0x1) != 0;
                Result.BlockForLowSpeed = ((BlockingNumeric >> 7) & 0x1) != 0;
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.ToString();
            }
            return Result;
        }

        /// <summary>
        /// Sends Term_mode and then Calib_mode, and sets _inCalibMode when both writes and reads
        /// return FT_OK; the replies are not compared. When the flag is already set, it returns
        /// true at once without touching the device. On failure it returns false with the reason in
        /// ErrorMessage.
        /// </summary>
        private bool SetCalibMode(out string ErrorMessage)
        {
            FTDI.FT_STATUS _ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            string ReceivedData = string.Empty;
            ErrorMessage = "";

            if (!_inCalibMode)
            {
                try
                {
                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1333.EEPROM.Term_mode, ref ReceivedData);
                    if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);
                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1333.EEPROM.Calib_mode, ref ReceivedData);
                    if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);
                    // Set only after both commands returned FT_OK, so a failure part way through
                    // leaves the flag false.
                    _inCalibMode = true;
                }
                catch (Exception ex)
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
        /// Clears the calibration flag, sends Reset_enc, closes the handle, waits PowerOnTime and
        /// reprobes with CheckConnection, whose result it returns. When EncoderConnected is false,
        /// it only closes the handle and returns false. On an FTDI failure it closes the handle and
        /// reports the error.
        /// </summary>
        public bool ResetEncoder(out string ErrorMessage)
        {
            bool noErrors = false;
            FTDI.FT_STATUS _ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            string receivedData = string.Empty;
            ErrorMessage = "";

            // Cleared before anything else, so even a failed reset makes the next command re-enter
            // calibration mode.
            _inCalibMode = false;

            try
            {
                if (EncoderConnected)
                {
                    if (!FTDIDevice.IsOpen)
                    {
                        _ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                        if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                            throw new FTDIResources.FTDIException(_ftdiStatus);
                    }         
                
                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1333.EEPROM.Reset_enc, ref receivedData);
                    if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);

                    // Closed so that CheckConnection reopens and reconfigures the handle after the
                    // PowerOnTime wait.
                    FTDIDevice.Close();
                    System.Threading.Thread.Sleep(EncoderResources.ELREVAN1333.PowerOnTime);
                    // The probe's result becomes the reset's result and also sets
                    // EncoderConnected, so a device that does not answer afterwards is marked
                    // disconnected.
                    noErrors = CheckConnection(out ErrorMessage, out _);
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
            return noErrors;
        }

        public bool SetZero(out string ErrorMessage)
        {
            bool noErrors = false;
            FTDI.FT_STATUS _ftdiStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;
            string receivedData = string.Empty;
            ErrorMessage = "";
            
            // This first reset fills ErrorMessage; if it fails, Set_zero is never sent.
            if (ResetEncoder(out ErrorMessage))
            {
                try
                {
                    if (!FTDIDevice.IsOpen)
                    {
                        _ftdiStatus = OpenInitializeFTDIDevice(FTDISerialNumber);
                        if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                            throw new FTDIResources.FTDIException(_ftdiStatus);
                    }
                
                    _ftdiStatus = FTDI_WriteReadExisting(EncoderResources.ELREVAN1333.EEPROM.Set_zero, ref receivedData);
                    if (_ftdiStatus != FTDI.FT_STATUS.FT_OK)
                        throw new FTDIResources.FTDIException(_ftdiStatus);

                    // Closed and left for PowerOnTime before the reread; GetData reopens the
                    // handle through the helpers.
                    FTDIDevice.Close();

                    System.Threading.Thread.Sleep(EncoderResources.ELREVAN1333.PowerOnTime);

                    // The result is judged from the reread port bits. Success requires V == 0 and
                    // W == 1. V and W are cleared first, so a reread that fails cannot pass on the
                    // values of an earlier read.
                    V = -1;
                    W = -1;
                    // ErrorMessage ends holding the second reset's message, which overwrites
                    // GetData's, so a failed reread shows only through V and W.
                    GetData(out ErrorMessage);
                    
                    // Clears the calibration flag that GetData set and probes the link again.
                    ResetEncoder(out ErrorMessage);
                    if (this.V == 0 && this.W == 1)
                        noErrors = true;
                }
                catch (Exception ex)
                {
                    noErrors = false;
                    if (ex is FTDIResources.FTDIException)
                        ErrorMessage = "FTDI Error: " + ex.Message;
                    else
                        ErrorMessage = ex.Message;
                }
            }
            else
                noErrors = false;
            return noErrors;
        }

        /// <summary>
        /// Each call probes the device, so it writes to the adapter and can change EncoderConnected
        /// or close the handle. A connected encoder shows its model name, which is empty if no
        /// model was looked up.
        /// </summary>
        public override string ToString()
        {
            string ErrorMessage;
            FTDI.FT_STATUS _ftdiStatus;
            if (CheckConnection(out ErrorMessage, out _ftdiStatus))
                return this.Model;
            else
                return "No encoder connected";
        }

        #endregion

        #region IDisposableMembers

        /// <summary>
        /// Decrypts the default hex file next to the entry assembly into loadable.hex in the same
        /// folder. It then takes the two characters after the revision marker on the fifth line
        /// from the end; a line holding the marker followed by 1A gives 1A. A file with fewer than
        /// five lines throws inside the try, which leaves 00 and the exception text. When the
        /// encrypted file does not exist, the result is 00 with an empty message.
        /// </summary>
        public static string GetFileRevision(out string ErrorMessage)
        {
            ErrorMessage = "";
            string revisionResult = "00";

            string curr_dir;
            string hexFileLocation;
            string hashedHexFileName;
            string fullHexFilePath;
            string decryptedHexFilePath;
            string[] fileData = null;

            // Built from the entry assembly's location, so the folder does not depend on the
            // current directory.
            curr_dir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            hexFileLocation = EncoderResources.ELREVAN1333_Hex_Location;
            hashedHexFileName = CryptoResources.GetHashedHexFile(EncoderResources.ELREVAN1333.DefaultHexFile);

            fullHexFilePath = Path.Combine(curr_dir, hexFileLocation, hashedHexFileName);
            // This plain copy has the same name as the one Program writes, but it lies in the hex
            // folder rather than the bootloader folder.
            decryptedHexFilePath = Path.Combine(curr_dir, hexFileLocation, "loadable.hex");
            
            if (File.Exists(fullHexFilePath))
            {
                CryptoResources.DecryptFile(fullHexFilePath, decryptedHexFilePath, EncoderResources.passPhrase,
                    EncoderResources.saltKey);
                fileData = File.ReadAllLines(decryptedHexFilePath);
                try
                {
                    revisionResult = fileData[fileData.Length - 5].
                        Substring(fileData[fileData.Length - 5].IndexOf
                        (EncoderResources.ELREVAN1333.EEPROM.EE_firmware_file_revision_location) +
                        EncoderResources.ELREVAN1333.EEPROM.EE_firmware_file_revision_location.Length, 2);
                    File.Delete(decryptedHexFilePath);
                }
                catch (Exception ex)
                {
                    ErrorMessage = ex.ToString();
                }
            }

            return revisionResult;
        }

        /// <summary>
        /// Only closes the FTDI handle; the helpers reopen a closed handle by serial number on
        /// their next call.
        /// </summary>
        public void Dispose()
        {
            FTDIDevice.Close();
        }
        #endregion

        /// <summary>
        /// The single handle shared by every method. It is created in InitializeAllVariables and
        /// opened on demand by the read and write helpers.
        /// </summary>
        private FTDI FTDIDevice;
    }
}
