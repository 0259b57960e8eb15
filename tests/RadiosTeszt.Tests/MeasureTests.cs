/*
 * Tests pedal power and air pressure measurement through a Line. Enabling a measurement starts it
 * on its device, and the first raw reading from the Master becomes the offset. Later readings are
 * offset and scaled by a multiplier worked out as the main window does. Enabling air pressure, or
 * losing the pedal device, switches pedal power off.
 */
using Xunit;

namespace RadiosTeszt.Tests
{
    public class MeasureTests
    {
        /// <summary>
        /// Standard gravity in m/s², turning a kilogram load into newtons.
        /// </summary>
        const double g = 9.80665;

        [Fact]
        public void PedalPowerIsReadAndCalibrated()
        {
            using (Line line = new Line(5, 70))
            {
                // The setting is sent to device 5 as its measuring interval: "measure every 20
                // ms".
                line.Driver.MeasureFrequencySetting = 20;
                line.Driver.EnablePedalPower();
                Assert.True(line.Driver.IsPedalPowerEnabled);
                Assert.True(line.Prints("5 measure every 20 ms"));
                Assert.True(Line.Wait(() => line.Driver.PedalPowerRaw == 1000));
                line.Master.Command("raw 5 1300");
                // The first reading, 1000, stays as the offset, so before calibration PedalPower
                // is 1300 − 1000 = 300.
                Assert.True(Line.Wait(() => line.Driver.PedalPowerRaw == 1300));
                Assert.Equal(1000, line.Driver.PedalPowerOffset);
                Assert.Equal(300, line.Driver.PedalPower);
                // The measured rate must rise above 10 once readings flow.
                Assert.True(Line.Wait(() => line.Driver.MeasureFrequency > 10));

                // MainWindow.NewDev_PedalSetMulti for a load of 30 kg
                float multiplier = (float)(30 * g / (line.Driver.PedalPowerRaw - line.Driver.PedalPowerOffset));
                // 30 × 9.80665 / 300 ≈ 0.9807, so 300 raw units scale to about 294.2, which is 30
                // kg in newtons.
                line.Driver.SetPedalPowerMultiplier(multiplier);
                // The multiplier takes effect later, so wait for it before checking PedalPower.
                Assert.True(Line.Wait(() => line.Driver.PedalPowerMultiplier == multiplier));
                Assert.Equal(30 * g, line.Driver.PedalPower, 0.01);

                line.Driver.DisablePedalPower();
                Assert.True(line.Prints("5 measure stop"));
                // After the stop the measured rate must fall to 0 within 3 s.
                Assert.True(Line.Wait(() => line.Driver.MeasureFrequency == 0, 3000));
            }
        }

        [Fact]
        public void AirPressureIsCalibratedPerMeterAndStopsPedalPower()
        {
            using (Line line = new Line(5, 130))
            {
                line.Driver.EnablePedalPower();
                // Enabling air pressure switches pedal power off and sends device 5 a measure
                // stop.
                line.Driver.EnableAirPressure();
                Assert.False(line.Driver.IsPedalPowerEnabled);
                Assert.True(line.Driver.IsAirPressureEnabled);
                Assert.True(line.Prints("5 measure stop"));
                Assert.True(Line.Wait(() => line.Driver.AirPressureRaw == 1000));
                line.Master.Command("raw 130 1200");
                // The offset is 1000, so 1200 reads as (1200 − 1000) / 100 = 2 before calibration.
                Assert.True(Line.Wait(() => line.Driver.AirPressure == 2));

                // MainWindow.NewDev_PressureSetMulti for 3 bar
                float multiplier = (float)(3 / ((line.Driver.AirPressureRaw - line.Driver.AirPressureOffset) / 100.0));
                // 3 / (200 / 100) = 1.5, so the reading becomes 2 × 1.5 = 3; the meter address is
                // passed because each meter has its own multiplier.
                line.Driver.SetAirPressureMultiplier(multiplier, 130);
                Assert.True(Line.Wait(() => line.Driver.AirPressure == 3));
            }
        }

        [Fact]
        public void MeasurementNeedsItsDeviceOnLine()
        {
            using (Line line = new Line(5))
            {
                // With only device 5 there is no air pressure meter, so enabling fails with a log
                // message.
                line.Driver.EnableAirPressure();
                Assert.False(line.Driver.IsAirPressureEnabled);
                Assert.True(line.Logs("No air pressure meter on line"));

                line.Driver.EnablePedalPower();
                // Taking the pedal power device off line switches pedal power off.
                line.Master.Command("offline 5");
                Assert.True(Line.Wait(() => !line.Driver.IsPedalPowerEnabled));
            }
        }
    }
}
