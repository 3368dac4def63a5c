// Stand-in for FTDI's managed D2XX wrapper (assembly and namespace FTD2XX_NET, class FTDI). It is not
// FTDI's code: it has only the members this project calls, and behind them the simulated adapters and
// encoders of Hardware.cs, chosen by the FTD2XX_DEVICES environment variable.
using System;
using System.Linq;
using System.Text;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS { FT_OK, FT_DEVICE_NOT_FOUND, FT_OTHER_ERROR, FT_EEPROM_READ_FAILED, FT_EEPROM_WRITE_FAILED }

        /// <summary>
        /// This stub's FT_DEVICE has only six members in its own order. The library's enum lists
        /// more chips, so the numeric value of a member here need not match the library's.
        /// </summary>
        public enum FT_DEVICE { FT_DEVICE_UNKNOWN, FT_DEVICE_BM, FT_DEVICE_232H, FT_DEVICE_2232H, FT_DEVICE_232R, FT_DEVICE_X_SERIES }

        public class FT_DEVICE_INFO_NODE
        {
            public FT_DEVICE Type;
            public string SerialNumber;
        }

        public class FT_XSERIES_EEPROM_STRUCTURE
        {
            public string Description;
        }

        public class FT_PURGE
        {
            public const byte FT_PURGE_RX = 0x01;
        }

        // The adapter this handle has open, or null while it is closed.
        private Adapter adapter;

        public bool IsOpen { get { return adapter != null; } }

        // Calls on a closed handle, or on an adapter no longer attached, fail.
        private FT_STATUS Opened(Action<Adapter> action = null)
        {
            if (adapter == null || !Hardware.Attached().Contains(adapter))
                return FT_STATUS.FT_OTHER_ERROR;
            action?.Invoke(adapter);
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = (uint)Hardware.Attached().Count;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            var attached = Hardware.Attached();
            if (devicelist.Length < attached.Count)
                return FT_STATUS.FT_OTHER_ERROR;
            for (int i = 0; i < attached.Count; i++)
                devicelist[i] = new FT_DEVICE_INFO_NODE { Type = attached[i].Type, SerialNumber = attached[i].SerialNumber };
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            adapter = Hardware.Attached().FirstOrDefault(a => a.SerialNumber == serialnumber);
            return adapter == null ? FT_STATUS.FT_DEVICE_NOT_FOUND : Opened(a => a.Open());
        }

        public FT_STATUS Close()
        {
            var status = Opened();
            adapter = null;
            return status;
        }

        public FT_STATUS CyclePort()
        {
            // The adapter re-enumerates, so this handle is closed.
            return Close();
        }

        public FT_STATUS ResetPort() { return Opened(); }
        public FT_STATUS StopInTask() { return Opened(); }
        /// <summary>
        /// This setting and the ones on the nearby lines are accepted and ignored once the handle
        /// is open. The library sends each of them to the chip.
        /// </summary>
        public FT_STATUS SetBaudRate(uint baudRate) { return Opened(); }
        public FT_STATUS SetDataCharacteristics(byte dataBits, byte stopBits, byte parity) { return Opened(); }
        public FT_STATUS SetFlowControl(ushort flowControl, byte xon, byte xoff) { return Opened(); }
        public FT_STATUS SetTimeouts(uint readTimeout, uint writeTimeout) { return Opened(); }
        public FT_STATUS InTransferSize(uint inTransferSize) { return Opened(); }
        public FT_STATUS SetCharacters(byte eventChar, bool eventCharEnable, byte errorChar, bool errorCharEnable) { return Opened(); }
        public FT_STATUS SetBitMode(byte mask, byte bitMode) { return Opened(a => a.SetBitMode(bitMode)); }
        public FT_STATUS Purge(uint purgeMask) { return Opened(a => { if ((purgeMask & FT_PURGE.FT_PURGE_RX) != 0) a.Received.Clear(); }); }

        public FT_STATUS GetCOMPort(out string comPortName)
        {
            comPortName = adapter == null ? string.Empty : adapter.ComPort;
            return Opened();
        }

        public FT_STATUS GetDescription(out string description)
        {
            description = adapter == null ? string.Empty : adapter.Description;
            return Opened();
        }

        public FT_STATUS GetDeviceType(ref FT_DEVICE deviceType)
        {
            var type = deviceType;
            var status = Opened(a => type = a.Type);
            deviceType = type;
            return status;
        }

        public FT_STATUS ReadXSeriesEEPROM(FT_XSERIES_EEPROM_STRUCTURE eeX) { return Opened(a => eeX.Description = a.Description); }
        public FT_STATUS WriteXSeriesEEPROM(FT_XSERIES_EEPROM_STRUCTURE eeX) { return Opened(a => a.Description = eeX.Description); }

        public FT_STATUS EEReadUserArea(byte[] UserAreaDataBuffer, ref uint numBytesRead)
        {
            uint count = 0;
            var status = Opened(a =>
            {
                count = (uint)Math.Min(UserAreaDataBuffer.Length, a.UserArea.Length);
                Array.Copy(a.UserArea, UserAreaDataBuffer, count);
            });
            numBytesRead = count;
            return status;
        }

        public FT_STATUS EEWriteUserArea(byte[] UserAreaDataBuffer) { return Opened(a => a.UserArea = (byte[])UserAreaDataBuffer.Clone()); }

        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            var status = Opened(a => a.Receive(dataBuffer.Take(numBytesToWrite).ToArray()));
            numBytesWritten = status == FT_STATUS.FT_OK ? (uint)numBytesToWrite : 0;
            return status;
        }

        public FT_STATUS Write(string dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            return Write(Encoding.ASCII.GetBytes(dataBuffer), numBytesToWrite, ref numBytesWritten);
        }

        public FT_STATUS GetRxBytesAvailable(ref uint RxQueue)
        {
            uint count = 0;
            var status = Opened(a => count = (uint)a.Received.Count);
            RxQueue = count;
            return status;
        }

        /// <summary>
        /// This returns at once with whatever bytes are already queued, possibly none. The
        /// library's Read waits up to the read timeout for the requested count.
        /// </summary>
        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            uint count = 0;
            var status = Opened(a =>
            {
                count = (uint)Math.Min(numBytesToRead, a.Received.Count);
                a.Received.CopyTo(0, dataBuffer, 0, (int)count);
                a.Received.RemoveRange(0, (int)count);
            });
            numBytesRead = count;
            return status;
        }

        public FT_STATUS Read(out string dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            var buffer = new byte[numBytesToRead];
            var status = Read(buffer, numBytesToRead, ref numBytesRead);
            dataBuffer = Encoding.ASCII.GetString(buffer, 0, (int)numBytesRead);
            return status;
        }
    }
}
