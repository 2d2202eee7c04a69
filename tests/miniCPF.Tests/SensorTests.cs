using System.Globalization;
using System.Text;
using Xunit;

namespace miniCPF.Tests
{
    public class SensorTests
    {
        [Fact]
        public void DghReplyScalesToPressure()
        {
            // As DGH's handler queues the reply "*1R+013.900 \r": the byte before CR is dropped.
            byte[] record = new byte[512];
            Encoding.ASCII.GetBytes("*1R+013.900").CopyTo(record, 0);
            Assert.Equal((13.9 - 3.9) * 0.6463823273900633 + 0.2, DGH.parsePressureSample(record), 9);
        }

        [Fact]
        public void MtsCountIsBellowsMillimetres_TopBitMasked()
        {
            Assert.Equal(77.0, MTS.parse(new byte[] { 0x01, 0x2C, 0xC8 }), 9);
            Assert.Equal(77.0, MTS.parse(new byte[] { 0x81, 0x2C, 0xC8 }), 9);
        }

        [Fact]
        public void ReadingsAreScaled_AndTheDghFilterFollowsAPressureStep()
        {
            using var run = new FloatRun();
            int steady = run.WaitFor("DGH Message", 30, run.WaitFor("CPF State") + 7);
            run.Set("dgh-reading", "5.137"); // pressure up about 1 from about 0
            string[] before = run.Output[steady].Split('\t');
            int step = run.WaitFor(line => line.Contains("DGH Message") && line.Split('\t')[4] != before[4], 10, steady, "the step");
            string[] after = run.Output[step].Split('\t');
            double p0 = Field(before, 4), d = Field(after, 4) - p0;
            // One sample into the 7-sample window: the newest tap alone sees the rise, so the
            // filtered velocity is negative (sinking), as is the one-step difference.
            Assert.Equal(-0.090171043318574 * d, Field(after, 20), 5);
            Assert.Equal(-d, Field(after, 21), 5);
            Assert.Equal(p0 + d / 7, Field(after, 23), 5);
            Assert.Equal(d * d / 7, Field(after, 24), 5);

            // The CN0254 channels: bellows mm, battery bus volts and amps, 12 V and 3.3 V amps.
            int scan = run.WaitFor("CN0254 Message", 5, step);
            string[] adc = run.Output[scan].Split('\t');
            Assert.Equal(3.4753 * 22.8125 - 2.28125, Field(adc, 5), 2);
            Assert.Equal(3.5 * 9.304 - 1.734, Field(adc, 6), 2);
            Assert.Equal(0.5 * 1.6956 - 0.0794, Field(adc, 33), 2);
            Assert.Equal(1.0, Field(adc, 34), 2);
            Assert.Equal(1.0, Field(adc, 35), 2);
            run.Exit();
        }

        static double Field(string[] row, int index)
        {
            return double.Parse(row[index], CultureInfo.InvariantCulture);
        }
    }
}
