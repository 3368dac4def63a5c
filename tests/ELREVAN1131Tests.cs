/*
 * Exercises ELREVAN1131 against 1131-family serial encoders, with each test naming its adapters as
 * serial:kind[:option]. Hardware keeps one adapter per serial number for the whole process. Each
 * test therefore uses its own serial numbers, and EEPROM writes made through one instance are
 * still there for the next. Expected values follow from the family's factory image and from the
 * default shaft at raw position 0x0800 with zero 0.
 */
using System;
using Xunit;

namespace PriveTix.Tests
{
    public class ELREVAN1131Tests
    {
        private static ELREVAN1131 Connect(string devices, string serialNumber)
        {
            TestHardware.Attach(devices);
            var encoder = new ELREVAN1131();
            Assert.True(encoder.Initialize(out string message, serialNumber, out _), message);
            return encoder;
        }

        [Fact]
        public void Initialize_reads_the_identity()
        {
            using (var encoder = Connect("I1131:1131", "I1131"))
            {
                Assert.Equal("ELREVAN1131", encoder.Model);
                Assert.Equal("1234", encoder.DateCode);
                Assert.Equal("01", encoder.Factory);
                Assert.Equal("10", encoder.GUIVersion);
                Assert.Equal("05", encoder.ProgrammedRevision);
                Assert.Equal(new DateTime(2024, 3, 15), encoder.ProgramDate);
                Assert.Equal(1024, encoder.Resolution);
                Assert.Equal(8, encoder.Poles);
                Assert.Equal(0, encoder.Direction);
                // With 8 poles there are 4 pole pairs. The sector is 2048 * 4 * 6 / 0x4000 % 6 =
                // 3, whose pattern 0x80 sets only V on bit 7.
                Assert.Equal(new[] { 0, 1, 0 }, new[] { encoder.U, encoder.V, encoder.W });
                Assert.True(encoder.Errors.ResidualCheckEnabled && encoder.Errors.LowSpeedCheckEnabled && encoder.Errors.SPICheckEnabled);
                Assert.False(encoder.Errors.HighSpeedCheckEnabled || encoder.Errors.StartupDelayEnabled);
                Assert.True(encoder.Errors.BlockForHighSpeed && encoder.Errors.BlockForLowSpeed);
                Assert.False(encoder.Errors.BlockForSPI || encoder.Errors.BlockForResidual || encoder.Errors.LowSpeedError);
            }
        }

        [Fact]
        public void SetEEPROM_writes_an_identity_that_reads_back()
        {
            // W1131 starts with its model, date code, factory, program date and GUI bytes at 0xFF,
            // while K1131 keeps its factory image.
            TestHardware.Attach("K1131:1131 W1131:1131:blank");
            using (var encoder = new ELREVAN1131())
            {
                // The model read from a programmed encoder must not stand in for the blank one's.
                Assert.True(encoder.Initialize(out string message, "K1131", out _), message);
                Assert.True(encoder.Initialize(out message, "W1131", out bool identity), message);
                Assert.False(identity);
                Assert.Equal("0000", encoder.DateCode);
                Assert.Equal("", encoder.ToString());

                // An unrecognized model is refused with this message, and the right one is
                // accepted.
                Assert.False(encoder.SetEEPROM(out message, "ELREVAN9999", "07", "2512", "21"));
                Assert.Equal("Encoder missing model number.", message);
                Assert.True(encoder.SetEEPROM(out message, "ELREVAN1131", "07", "2512", "21"), message);
                // This form leaves GUI version 22 in place of the 21 written above.
                Assert.True(encoder.SetEEPROM(out message, "22", "ELREVAN1131"), message);
            }
            // A fresh instance on the same adapter reads back what was stored. The program date
            // comes back as today's UTC date.
            using (var encoder = new ELREVAN1131())
            {
                Assert.True(encoder.Initialize(out string message, "W1131", out bool identity), message);
                Assert.True(identity);
                Assert.Equal("ELREVAN1131", encoder.Model);
                Assert.Equal("07", encoder.Factory);
                Assert.Equal("2512", encoder.DateCode);
                Assert.Equal("22", encoder.GUIVersion);
                Assert.Equal(DateTime.UtcNow.Date, encoder.ProgramDate);
            }
        }

        [Fact]
        public void SetErrors_writes_the_error_flags()
        {
            using (var encoder = Connect("R1131:1131", "R1131"))
            {
                // Check and block flags left unset here read back false. That includes
                // ResidualCheckEnabled and BlockForHighSpeed, which the factory encoder has set.
                var errors = new EncoderResources.ELREVAN1131.ErrorData { StartupDelayEnabled = true, BlockForResidual = true, SPIError = true };
                Assert.True(encoder.SetErrors(errors, out string message), message);
                // Writing C0 straight to the stored-errors location decides the stored error flags
                // read back: ResidualError and LowSpeedError are set, and SPIError is not.
                Assert.True(encoder.SetEEPROMLocation(out message, EncoderResources.ELREVAN1131.EEPROM.EE_stored_errors, "C0", true));
                Assert.True(encoder.Initialize(out message, "R1131", out _), message);
                Assert.True(encoder.Errors.StartupDelayEnabled && encoder.Errors.BlockForResidual);
                Assert.False(encoder.Errors.ResidualCheckEnabled || encoder.Errors.BlockForHighSpeed || encoder.Errors.SPIError);
                Assert.True(encoder.Errors.ResidualError && encoder.Errors.LowSpeedError);
            }
        }

        [Fact]
        public void SetZero_brings_the_commutation_to_its_zero_state()
        {
            using (var encoder = Connect("Z1131:1131", "Z1131"))
            {
                Assert.True(encoder.SetZero(out string message), message);
                // Zeroing makes the relative position 0, which is sector 0 with pattern 0x41: U on
                // bit 0 and W on bit 6.
                Assert.Equal(new[] { 1, 0, 1 }, new[] { encoder.U, encoder.V, encoder.W });
            }
        }

        [Fact]
        public void ResetEncoder_restarts_a_connected_encoder()
        {
            using (var encoder = Connect("T1131:1131", "T1131"))
                Assert.True(encoder.ResetEncoder(out string message), message);
            // An instance that was never initialized has no connection, so the reset fails.
            using (var encoder = new ELREVAN1131())
                Assert.False(encoder.ResetEncoder(out _));
        }

        [Fact]
        public void GetAo_passes_a_good_wave_and_fails_a_flat_one()
        {
            using (var encoder = Connect("A1131:1131", "A1131"))
            {
                var ao = encoder.GetAo(out string message, out bool pass);
                Assert.True(pass, message);
                Assert.Equal(128, ao.CoarseWave.Count);
                Assert.Equal(128, ao.FineWave.Count);
                // Sample swings 1500 either side of 2048, which is why the amplitude is expected
                // above 1000.
                Assert.True(ao.CoarseResults.Amplitude > 1000);
            }
            using (var encoder = Connect("F1131:1131:flat", "F1131"))
            {
                // With flat, every sample is 2048, so the fine amplitude is 0 and the check fails.
                var ao = encoder.GetAo(out _, out bool pass);
                Assert.False(pass);
                Assert.Equal(0, ao.FineResults.Amplitude);
            }
        }

        [Fact]
        public void GetResidual_reads_the_track_values()
        {
            using (var encoder = Connect("S1131:1131", "S1131"))
            {
                var residual = encoder.GetResidual(out string message, true);
                Assert.Equal("", message);
                // The 1131 reports its position raw, here the default 0x0800.
                Assert.Equal(2048, residual.Position);
                // 65455 is 0xFFAF, the not-ready answer to the first coarse read after a residual
                // request. Coarse must not be that reading.
                Assert.NotEqual(65455, residual.Coarse);
                // The sample index is 2048 * 128 / 0x4000 = 16. Fine is 2048 + round(1500 *
                // sin(2π)) = 2048 and coarse is 2048 + round(1500 * sin(π/4)) = 3109, so the
                // residual is 1061.
                Assert.Equal(Math.Abs(residual.Fine - residual.Coarse), residual.Residual);
            }
        }

        [Fact]
        public void Program_checks_the_connection_and_stops_at_the_encrypted_image()
        {
            using (var encoder = new ELREVAN1131())
            {
                // Without Initialize, Program stops at its connection check with this message.
                Assert.False(encoder.Program(1024, 8, 0, out string message, false, "10"));
                Assert.Equal("Error with serial connection.", message);
            }
            using (var encoder = Connect("C1131:1131", "C1131"))
                Assert.Throws<NotSupportedException>(() => encoder.Program(1024, 8, 0, out _, false, "10"));
        }
    }
}
