using System;
namespace PriveTix {
    /// <summary>
    /// Contract for one encoder on one USB serial adapter. Properties hold values read from the
    /// device, and operations report failure through an out error message.
    /// </summary>
    public interface IAMTEncoder {
        string DateCode { get; }
        string EncoderType { get; }
        bool EncoderConnected { get; }
        string Factory { get; }
        bool FindEncoders(string FTDI_Serial_Number, out string ErrorMessage);
        string FileVersion { get; }
        string FTDISerialNumber { get; }
        string GUIVersion { get; }
        /// <summary>
        /// Enumerates the adapters and connects to the first one that answers. The out flag tells
        /// whether model and date data were found.
        /// </summary>
        bool Initialize(out string ErrorMessage, out bool ModelDatePresent);
        bool Initialize(out string ErrorMessage, string FTDI_Serial_Number, out bool FoundModelDate);
        string Model { get; }
        DateTime ProgramDate { get; }
        string ProgrammedRevision { get; }
        /// <summary>
        /// Flashes firmware from the named hex file. When WriteEEPROM is set, it then writes the
        /// identity data.
        /// </summary>
        bool Program(out string ErrorMessage, bool WriteEEPROM, string hexFile, string guiVersion, string rs485Address);
        bool Program(out string ErrorMessage, bool WriteEEPROM, string guiVersion);
        bool ResetEncoder(out string ErrorMessage);
        bool SetEEPROM(out string ErrorMessage, string GUI_ID, string model);
        bool SetEEPROM(out string ErrorMessage, string model, string factory, string datecode, string gui_ID, string rs485Address);
        bool SetEEPROMRS485(out string ErrorMessage, string GUI_ID, string rs485Address);
        /// <summary>
        /// Stores the current position as the new zero.
        /// </summary>
        bool SetZero(out string ErrorMessage);
        string ToString();
        bool UpdateAvailable { get; }
    }
}
