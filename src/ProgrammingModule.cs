/*
 * Wraps one FTDI USB-serial programming module, reached through the FTD2XX_NET driver, and lets
 * callers read and write its description, a short date-code and flag record in the EEPROM user
 * area, and run a loopback test. Every operation that touches the device first calls
 * OpenInitializeDevice, which opens the handle by serial number and applies the serial settings
 * from ProgrammingModuleResources only when the handle is not already open. Operations report
 * failure through a bool or an empty, null or "NOCOM" result, with detail in an out errorMessage.
 * The read-only properties route that detail into a shared field.
 */
using FTD2XX_NET;
using System;

namespace PriveTix
{
    public class ProgrammingModule
    {
        /// <summary>
        /// Single driver handle shared by every instance method; it stays open between calls until
        /// ClosePort or a failed configuration step closes it.
        /// </summary>
        FTDI FTDIDevice;
        public bool IsOpen
        {
            get { return FTDIDevice.IsOpen; }
        }
        public string SerialNumber { get; private set; }
        /// <summary>
        /// Each of these getters may open and configure the device, and passes the shared
        /// _errorMessage as the out argument, so reading any of them replaces whatever ErrorMessage
        /// held before.
        /// </summary>
        public string Description
        {
            get { return GetDescription(out _errorMessage); }
        }
        /// <summary>
        /// Unlike the other getters, this one does not call OpenInitializeDevice; it queries
        /// whatever handle is currently held, and any non-OK status yields "NOCOM".
        /// </summary>
        public string COMPort
        {
            get { return GetComPort(out _errorMessage); }
        }

        public FTDI.FT_DEVICE DeviceType
        {
            get { return GetDeviceType(out _errorMessage); }
        }

        public ProgrammingModuleResources.EEPROM EEPROM
        {
            get { return GetEEPROM(out _errorMessage); }
        }
        /// <summary>
        /// Holds only the message from the most recent property getter or constructor; the public
        /// methods report through their own out parameters and leave it unchanged.
        /// </summary>
        private string _errorMessage;
        public string ErrorMessage
        {
            get { return _errorMessage; }
        }

        public string DateCode
        {
            get { return GetDatecode(out _errorMessage);}
        }

        /// <summary>
        /// Only records the serial number; the device is opened on first use by any operation.
        /// </summary>
        public ProgrammingModule(string serialNumber)
        {
            FTDIDevice = new FTDI();
            this.SerialNumber = serialNumber;
            _errorMessage = "";
        }

        /// <summary>
        /// Picks the first device the driver lists, opens and configures it, and throws if the
        /// listing fails or finds none. An open failure is kept in ErrorMessage instead of
        /// throwing.
        /// </summary>
        public ProgrammingModule()
        {
            _errorMessage = "";
            FTDIDevice = new FTDI();
            string[] serialNumbersFound;
            if (ListSerialNumbers(out _errorMessage, out serialNumbersFound))
            {
                this.SerialNumber = serialNumbersFound[0];
                OpenInitializeDevice(out _errorMessage);
            }
            else
            {
                throw new ArgumentException("Could not find any programming modules", "No Module Found");
            }
        }

        /// <summary>
        /// Returns true at once if the handle is already open; otherwise it opens the device and
        /// applies baud rate, data format, flow control and timeouts in that order. A later caller
        /// therefore gets the settings applied at open time, not ones re-read from
        /// ProgrammingModuleResources.
        /// </summary>
        public bool OpenInitializeDevice(out string errorMessage)
        {
            FTDI.FT_STATUS status = FTDI.FT_STATUS.FT_OTHER_ERROR;
            errorMessage = "";
            if (!FTDIDevice.IsOpen)
            {
                // Two open attempts, each preceded by a 500 ms pause, so a device that is not
                // present costs about one second before the call returns false with the second
                // attempt's status.
                System.Threading.Thread.Sleep(500);
                status = FTDIDevice.OpenBySerialNumber(this.SerialNumber);
                if (status != FTDI.FT_STATUS.FT_OK)
                {
                    System.Threading.Thread.Sleep(500);
                    status = FTDIDevice.OpenBySerialNumber(this.SerialNumber);
                    if (status != FTDI.FT_STATUS.FT_OK)
                    {
                        errorMessage = "FTDI Error: " + status.ToString();
                        return false;
                    }
                }

                // Each setting stops at the first failure and closes the device, so the next call
                // opens and configures it again.
                status = FTDIDevice.SetBaudRate(ProgrammingModuleResources.BaudRate);
                if (status != FTDI.FT_STATUS.FT_OK)
                {
                    FTDIDevice.Close();
                    errorMessage = "FTDI Error: " + status.ToString();
                    return false;
                }
                status = FTDIDevice.SetDataCharacteristics(ProgrammingModuleResources.BitLength, ProgrammingModuleResources.StopBits, ProgrammingModuleResources.Parity);
                if (status != FTDI.FT_STATUS.FT_OK)
                {
                    FTDIDevice.Close();
                    errorMessage = "FTDI Error: " + status.ToString();
                    return false;
                }
                status = FTDIDevice.SetFlowControl(ProgrammingModuleResources.FlowControl, ProgrammingModuleResources.Xon, ProgrammingModuleResources.Xoff);
                if (status != FTDI.FT_STATUS.FT_OK)
                {
                    FTDIDevice.Close();
                    errorMessage = "FTDI Error: " + status.ToString();
                    return false;
                }
                status = FTDIDevice.SetTimeouts(ProgrammingModuleResources.ReadTimeout, ProgrammingModuleResources.WriteTimeout);
                if (status != FTDI.FT_STATUS.FT_OK)
                {
                    FTDIDevice.Close();
                    errorMessage = "FTDI Error: " + status.ToString();
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns FT_DEVICE_UNKNOWN when the device cannot be opened; on a failed query it returns
        /// whatever the driver left in deviceType, with the status in errorMessage.
        /// </summary>
        private FTDI.FT_DEVICE GetDeviceType(out string errorMessage)
        {
            FTDI.FT_STATUS status = FTDI.FT_STATUS.FT_OTHER_ERROR;
            errorMessage = "";

            FTDI.FT_DEVICE deviceType = FTDI.FT_DEVICE.FT_DEVICE_UNKNOWN;

            if (!OpenInitializeDevice(out errorMessage))
            {
                return deviceType;
            }

            status = FTDIDevice.GetDeviceType(ref deviceType);
            if (status != FTDI.FT_STATUS.FT_OK)
            {
                errorMessage = "FTDI Error: " + status.ToString();
                return deviceType;
            }

            return deviceType;
        }

        /// <summary>
        /// Read-modify-write of the X-series EEPROM structure: only Description is replaced, so the
        /// other fields are written back as they were read. The port is then cycled and the
        /// description read back and compared.
        /// </summary>
        public bool SetDescription(out string errorMessage, string description)
        {
            FTDI.FT_STATUS status = FTDI.FT_STATUS.FT_OTHER_ERROR;
            errorMessage = "";
            if (!OpenInitializeDevice(out errorMessage))
            {
                return false;
            }
            string descriptionFromDevice;
            var xser = new FTDI.FT_XSERIES_EEPROM_STRUCTURE();
            status = FTDIDevice.ReadXSeriesEEPROM(xser);
            if (status != FTDI.FT_STATUS.FT_OK)
            {
                errorMessage = "FTDI Error: " + status.ToString();
                return false;
            }
            xser.Description = description;
            status = FTDIDevice.WriteXSeriesEEPROM(xser);
            if (status != FTDI.FT_STATUS.FT_OK)
            {
                errorMessage = "FTDI Error: " + status.ToString();
                return false;
            }
            // The PortCycleTime pause (4000 ms) happens even when CyclePort fails, before its
            // status is checked.
            status = FTDIDevice.CyclePort();
            System.Threading.Thread.Sleep(ProgrammingModuleResources.PortCycleTime);
            if (status != FTDI.FT_STATUS.FT_OK)
            {
                errorMessage = "FTDI Error: " + status.ToString();
                return false;
            }
            // The read-back goes through GetDescription, which reopens the device if needed; the
            // comparison ignores case, so "Abc" written and "ABC" read counts as saved.
            descriptionFromDevice = GetDescription(out errorMessage);
            if (!description.Equals(descriptionFromDevice, StringComparison.InvariantCultureIgnoreCase))
            {
                errorMessage = "Description did not save properly! " + errorMessage;
                return false;
            }
            return true;
            

        }

        /// <summary>
        /// Returns an empty string when the device cannot be opened; on a failed query the returned
        /// string is whatever the driver set.
        /// </summary>
        private string GetDescription(out string errorMessage)
        {
            FTDI.FT_STATUS status = FTDI.FT_STATUS.FT_OTHER_ERROR;
            string description = string.Empty;
            if (!OpenInitializeDevice(out errorMessage))
            {
                return description;
            }
            status = FTDIDevice.GetDescription(out description);
            if (status != FTDI.FT_STATUS.FT_OK)
            {
                errorMessage = "FTDI Error: " + status.ToString();
                return description;
            }
            return description;

        }

        private string GetComPort(out string errorMessage)
        {
            string closedComPort = "";
            errorMessage = "";

            FTDI.FT_STATUS status = FTDI.FT_STATUS.FT_OTHER_ERROR;
            status = FTDIDevice.GetCOMPort(out closedComPort);
            if (status != FTDI.FT_STATUS.FT_OK)
            {
                errorMessage = "FTDI error: " + status.ToString();
                return "NOCOM";
            }
            return closedComPort;
        }

        public bool SetDatecode(out string errorMessage, string dateCode)
        {
            errorMessage = "";

            if (!OpenInitializeDevice(out errorMessage))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Opens the device if needed and reads the user area; returns null on failure, otherwise
        /// an EEPROM built from the first three bytes.
        /// </summary>
        private ProgrammingModuleResources.EEPROM GetEEPROM(out string errorMessage)
        {
            errorMessage = "";
            FTDI.FT_STATUS status = FTDI.FT_STATUS.FT_OTHER_ERROR;
            // The whole user area (UserAccessSize, 1884 bytes) is read, although only the first
            // three bytes are decoded.
            byte[] buffer = new byte[ProgrammingModuleResources.UserAccessSize];
            uint bytesRead = 0;
            ProgrammingModuleResources.EEPROM eeprom = null;
            if (!OpenInitializeDevice(out errorMessage))
            {
                return eeprom;
            }
            status = FTDIDevice.EEReadUserArea(buffer, ref bytesRead);
            if (status != FTDI.FT_STATUS.FT_OK)
            {
                errorMessage = "FTDI Error: " + status.ToString();
                return eeprom;
            }
            return ProgrammingModuleResources.ConvertFromUserAccessArray(buffer);

        }

        private string GetDatecode(out string errorMessage)
        {
            string datecode = "";
            errorMessage = "";

            // For bytes 0x12 and 0x34 the result is "1234"; a failed read gives "" and its message.
            ProgrammingModuleResources.EEPROM eeprom = GetEEPROM(out errorMessage);
            if (eeprom != null)
                datecode = eeprom.DateHi + eeprom.DateLo;
            return datecode;
        }

        /// <summary>
        /// Writes the three record values into the user area, reads them back with GetEEPROM and
        /// reports success only if all three match.
        /// </summary>
        public bool SetEEPROM(out string errorMessage, ProgrammingModuleResources.EEPROM eeprom)
        {
            FTDI.FT_STATUS status = FTDI.FT_STATUS.FT_OTHER_ERROR;
            errorMessage = "";

            ProgrammingModuleResources.EEPROM eepromFromDevice;
            // Conversion runs before the device is opened, so a value that is not a hex byte, such
            // as "G1" or "1FF", throws from byte.Parse before any device access.
            byte[] writeArray = ProgrammingModuleResources.ConvertToUserAccessArray(eeprom, ProgrammingModuleResources.UserAccessSize);

            if (!OpenInitializeDevice(out errorMessage))
            {
                return false;
            }
            status = FTDIDevice.EEWriteUserArea(writeArray);
            if (status != FTDI.FT_STATUS.FT_OK)
            {
                errorMessage = "FTDI Error: " + status.ToString();
                return false;
            }
            // Any open or read failure during the read-back is reported with an "Error: " prefix.
            eepromFromDevice = GetEEPROM(out errorMessage);
            if (eepromFromDevice == null || !errorMessage.Equals(""))
            {
                errorMessage = "Error: " + errorMessage;
                return false;
            }
            // Read-back strings are two uppercase hex digits, so the comparison passes only when
            // the caller's strings already have that form, e.g. "0A" and not "a".
            if (!eepromFromDevice.DateHi.Equals(eeprom.DateHi) || !eepromFromDevice.DateLo.Equals(eeprom.DateLo) || !eepromFromDevice.RTS_CTS.Equals(eeprom.RTS_CTS))
            {
                errorMessage = "Values do not match!";
                return false;
            }
            return true;
        }

        /// <summary>
        /// errorMessage is always empty; the result is true when the driver reports the handle as
        /// closed.
        /// </summary>
        public bool ClosePort(out string errorMessage)
        {
            errorMessage = "";
            FTDIDevice.Close();
            return !this.IsOpen;
        }


        /// <summary>
        /// Sends LoopBackString, waits one sleep interval, then reads only what has already
        /// arrived. The test passes only if the identical text came back in full within that wait.
        /// </summary>
        public bool TestLoopBack(out string errorMessage)
        {
            errorMessage = "";
            string readData = "";
            if (!OpenInitializeDevice(out errorMessage))
            {
                return false;
            }

            if (FTDI_WriteReadExisting(ProgrammingModuleResources.LoopBackString, ref readData, out errorMessage))
            {
                if (ProgrammingModuleResources.LoopBackString.Equals(readData))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Static and independent of any instance: it uses its own FTDI object and lists attached
        /// devices without opening them. On success the array is indexed in driver list order.
        /// </summary>
        public static bool ListSerialNumbers(out string errorMessage, out string[] serialNumbers)
        {
            FTDI FTDIDevice = new FTDI();
            UInt32 numDevs = 0;
            errorMessage = "";
            serialNumbers = null;
            FTDI.FT_DEVICE_INFO_NODE[] devices;
            FTDI.FT_STATUS status = FTDI.FT_STATUS.FT_OTHER_ERROR;
            // Determine the number of FTDI devices connected to the machine
            status = FTDIDevice.GetNumberOfDevices(ref numDevs);
            // Check status
            if (status != FTDI.FT_STATUS.FT_OK)
            {
                errorMessage = "FTDI Error: " + status.ToString();
                return false;
            }
            // Arrays are sized before the zero-device check, so with no devices the caller gets an
            // empty array along with "No devices found".
            devices = new FTDI.FT_DEVICE_INFO_NODE[numDevs];
            serialNumbers = new string[numDevs];
            // Populate our device list to use with FT_GetDeviceInfoList().
            status = FTDIDevice.GetDeviceList(devices);
            if (status != FTDI.FT_STATUS.FT_OK)
            {
                errorMessage = "FTDI Error: " + status.ToString();
                return false;
            }
            if (numDevs == 0)
            {
                errorMessage = "No devices found";
                return false;
            }
            for (int i = 0; i < (int)numDevs; i++)
            {
                // A device with a null serial number stops the scan with false and an empty
                // errorMessage, leaving later entries of serialNumbers null.
                if (devices[i].SerialNumber != null)
                    serialNumbers[i] = devices[i].SerialNumber;
                else
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Opens the device if needed and writes the string, passing its character count as the
        /// byte count; the count actually written is not checked.
        /// </summary>
        private bool FTDI_Write(string DataToWrite, out string errorMessage)
        {
            FTDI.FT_STATUS status = FTDI.FT_STATUS.FT_OTHER_ERROR;
            uint NumberOfBytesWritten = 0;
            errorMessage = "";

            if (!OpenInitializeDevice(out errorMessage))
            {
                return false;
            }
            status = FTDIDevice.Write(DataToWrite, DataToWrite.Length, ref NumberOfBytesWritten);
            if (status != FTDI.FT_STATUS.FT_OK)
            {
                errorMessage = "FTDI Error: " + status.ToString();
                return false;
            }
            return true;
        }

        private bool FTDI_WriteReadExisting(string DataToWrite, ref string Response, out string errorMessage)
        {
            errorMessage = "";
            if (!FTDI_Write(DataToWrite, out errorMessage))
            {
                return false;
            }
            // Fixed pause between write and read, so the reply must arrive within it to be picked
            // up by FTDI_Read_Existing.
            System.Threading.Thread.Sleep(EncoderResources.ELREVAN1131.DefaultSleepTime);

            if (!FTDI_Read_Existing(ref Response, out errorMessage))
            {
                return false;
            }
            return true;
        }

        private bool FTDI_Read_Length(ref string Response, int ExpectedBytes, int TimeoutCounterLimit, out string errorMessage)
        {
            FTDI.FT_STATUS status = FTDI.FT_STATUS.FT_OTHER_ERROR;
            uint NumberOfBytesInRx = 0;
            uint NumberOfBytesRead = 0;
            errorMessage = "";
            Response = "";
            int TimeoutCounter = 0;

            if (!OpenInitializeDevice(out errorMessage))
            {
                return false;
            }

            do
            {
                status = FTDIDevice.GetRxBytesAvailable(ref NumberOfBytesInRx);
                if (status != FTDI.FT_STATUS.FT_OK)
                {
                    errorMessage = "FTDI error: " + status;
                    return false;
                }

                System.Threading.Thread.Sleep(EncoderResources.ELREVAN1131.DefaultSleepTime);
            }
            while ((NumberOfBytesInRx < ExpectedBytes) && (TimeoutCounter++ < TimeoutCounterLimit));

            // On timeout Response holds an error text and the call fails with that status.
            if (TimeoutCounter > TimeoutCounterLimit)
            {
                Response = "FTDI error: " + FTDI.FT_STATUS.FT_EEPROM_READ_FAILED;
                status = FTDI.FT_STATUS.FT_EEPROM_READ_FAILED;
            }
            else
            {
                status = FTDIDevice.Read(out Response, NumberOfBytesInRx, ref NumberOfBytesRead);
            }

            if (status != FTDI.FT_STATUS.FT_OK)
            {
                errorMessage = "FTDI error: " + status;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Non-blocking read: it takes exactly the byte count the driver reports as queued at that
        /// moment, which may be less than a full reply.
        /// </summary>
        private bool FTDI_Read_Existing(ref string Response, out string errorMessage)
        {
            FTDI.FT_STATUS status = FTDI.FT_STATUS.FT_OTHER_ERROR;
            uint NumberOfBytesInRx = 0;
            uint NumberOfBytesRead = 0;
            Response = "";
            errorMessage = "";

            if (!OpenInitializeDevice(out errorMessage))
            {
                return false;
            }
            status = FTDIDevice.GetRxBytesAvailable(ref NumberOfBytesInRx);
            if (status != FTDI.FT_STATUS.FT_OK)
            {
                errorMessage = "FTDI error: " + status;
                return false;
            }

            status = FTDIDevice.Read(out Response, NumberOfBytesInRx, ref NumberOfBytesRead);
            if (status != FTDI.FT_STATUS.FT_OK)
            {
                errorMessage = "FTDI error: " + status;
                return false;
            }

            return true;
        }
    }

}
