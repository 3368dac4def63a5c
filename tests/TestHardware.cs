using System;
using TimeServer;

namespace PriveTix.Tests
{
    /// <summary>
    /// Chooses the stand-in devices a test has attached, and points the program date at the
    /// stand-in time service, started once for the test run.
    /// </summary>
    public static class TestHardware
    {
        private static readonly DaytimeServer timeService = new DaytimeServer(0);

        public static void Attach(string devices)
        {
            Environment.SetEnvironmentVariable("FTD2XX_DEVICES", devices);
            Environment.SetEnvironmentVariable("PRIVETIX_TIME_SERVER", "127.0.0.1:" + timeService.Port);
        }

        public static IAMTEncoder Create(string encoderClass)
        {
            return (IAMTEncoder)Activator.CreateInstance(typeof(IAMTEncoder).Assembly.GetType("PriveTix." + encoderClass, true));
        }
    }
}
