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
    }
}
