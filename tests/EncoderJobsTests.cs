/*
 * Runs the same IAMTEncoder jobs across all six encoder classes. Each class is created by name
 * through TestHardware.Create and paired with the device kind its serial numbers use. Every theory
 * row attaches its own device list, so no row depends on another row's devices.
 */
using Xunit;

namespace PriveTix.Tests
{
    /// <summary>
    /// The jobs all six encoder classes offer through IAMTEncoder, each class through its own code.
    /// </summary>
    public class EncoderJobsTests
    {
        /// <summary>
        /// The first column is a class name resolved in the PriveTix namespace. The second is the
        /// device kind written into the attached device list.
        /// </summary>
        public static readonly TheoryData<string, string> Encoders = new TheoryData<string, string>
        {
            { "ELREVAN1131", "1131" }, { "ELREVAN1333", "1333" }, { "ELREVAN20", "20" },
            { "ELREVAN2123", "2123" }, { "ELREVAN22", "22" }, { "ELREVAN2425", "2425" },
        };

        [Theory]
        [MemberData(nameof(Encoders))]
        public void Finds_and_connects_the_encoder(string encoderClass, string kind)
        {
            // An adapter with no encoder is listed before the encoder. The parameterless
            // Initialize must skip the adapter and choose the serial number ending in E.
            TestHardware.Attach($"FC{kind}A:adapter FC{kind}E:{kind}");
            using (var encoder = TestHardware.Create(encoderClass))
            {
                Assert.True(encoder.Initialize(out string message, out bool identity), message);
                Assert.True(identity);
                Assert.Equal($"FC{kind}E", encoder.FTDISerialNumber);
                // CheckConnection is expected to agree with the successful Initialize.
                Assert.True(encoder.CheckConnection(out message));
                // ELREVAN20 keeps object's ToString.
                if (kind != "20")
                    Assert.Equal(encoder.Model, encoder.ToString());
            }
            using (var encoder = TestHardware.Create(encoderClass))
            {
                // FindEncoders locates the named serial number. Initialize with that serial number
                // then identifies it.
                Assert.True(encoder.FindEncoders($"FC{kind}E", out string message), message);
                Assert.True(encoder.Initialize(out message, $"FC{kind}E", out bool identity), message);
                Assert.True(identity);
            }
        }

        [Theory]
        [MemberData(nameof(Encoders))]
        public void Reports_no_adapter_and_no_encoder(string encoderClass, string kind)
        {
            // With no devices at all, Initialize returns false with the no-programming-devices
            // message.
            TestHardware.Attach("");
            using (var encoder = TestHardware.Create(encoderClass))
            {
                Assert.False(encoder.Initialize(out string message, out _));
                Assert.Equal("No programming devices found", message);
            }
            // An adapter alone, with no encoder behind it, makes Initialize return false with an
            // empty message. ToString then reports that no encoder is connected.
            TestHardware.Attach($"NE{kind}:adapter");
            using (var encoder = TestHardware.Create(encoderClass))
            {
                Assert.False(encoder.Initialize(out string message, $"NE{kind}", out bool identity));
                Assert.False(identity);
                Assert.Equal("", message);
                if (kind != "20")
                    Assert.Equal("No encoder connected", encoder.ToString());
            }
        }

        [Theory]
        [MemberData(nameof(Encoders))]
        public void Has_no_firmware_image_installed(string encoderClass, string kind)
        {
            TestHardware.Attach($"FW{kind}:{kind}");
            using (var encoder = TestHardware.Create(encoderClass))
            {
                Assert.True(encoder.Initialize(out string message, $"FW{kind}", out _), message);
                // With no firmware image installed, ELREVAN20 reports an empty file version and
                // the others report "00". No class reports an update.
                Assert.Equal(kind == "20" ? "" : "00", encoder.FileVersion);
                Assert.False(encoder.UpdateAvailable);
            }
        }
    }
}
