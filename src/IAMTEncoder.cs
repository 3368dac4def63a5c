using System;
namespace PriveTix {
    /// <summary>
    /// Contract for one encoder on one USB serial adapter. Properties hold values read from the
    /// device, and operations report failure through an out error message.
    /// Implementations hold a connection and must be disposed; most methods return false and fill
    /// ErrorMessage rather than throwing.
    /// </summary>
    public interface IAMTEncoder : IDisposable {
        string DateCode { get; }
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
        /// <summary>
        /// Overload that selects the adapter by FTDI serial number instead of searching for it.
        /// </summary>
        bool Initialize(out string ErrorMessage, string FTDI_Serial_Number, out bool FoundModelDate);
        string Model { get; }
        DateTime ProgramDate { get; }
        string ProgrammedRevision { get; }
        bool ResetEncoder(out string ErrorMessage);
        bool SetEEPROM(out string ErrorMessage, string GUI_ID, string model);
        /// <summary>
        /// Stores the current position as the new zero.
        /// </summary>
        bool SetZero(out string ErrorMessage);
        string ToString();
        bool UpdateAvailable { get; }
        int Resolution { get; }
        bool CheckConnection(out string ErrorMessage);
        EncoderResources.ModelEEPROMClass ModelEEPROMClass { get; }
    }
}
