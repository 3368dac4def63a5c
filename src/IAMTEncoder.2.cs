using System;

namespace PriveTix
{
    /// <summary>
    /// Implementations hold a connection and must be disposed; most methods return false and fill
    /// ErrorMessage rather than throwing.
    /// </summary>
    public interface IAMTEncoder : IDisposable
    {
        string ProgrammedRevision { get; }
        string Model { get; }
        string DateCode { get; }
        DateTime ProgramDate { get; }
        string GUIVersion { get; }

        bool EncoderConnected { get; }
        int Resolution { get; }

        bool UpdateAvailable { get; }
        string FileVersion { get; }
        bool FindEncoders(String port, out string ErrorMessage);
        bool SetZero(out string ErrorMessage);
        bool ResetEncoder(out string ErrorMessage);
        bool CheckConnection(out string ErrorMessage);
        EncoderResources.ModelEEPROMClass ModelEEPROMClass { get; }
        int GetPosition(out string ErrorMessage);
        bool Initialize(out string ErrorMessage, out bool ModelDatePresent);
        /// <summary>
        /// Overload that selects the adapter by FTDI serial number instead of searching for it.
        /// </summary>
        bool Initialize(out string ErrorMessage, string FTDI_Serial_Number, out bool FoundModelDate);
        bool SetEEPROM(out string ErrorMessage, string GUI_ID, string model);

    }
}
