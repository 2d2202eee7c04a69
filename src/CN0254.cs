/*
 * Samples eight single-ended ADC channels over SPI2 and returns their averaged voltages. For each
 * channel scanAll sends that channel's config word twelve times, drops the first two replies, and
 * averages the other ten after a linear count-to-volt conversion.
 */
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

namespace miniCPF
{
    class CN0254
    {
        /// <summary>
        /// Chip select on GPIO_Pin18, active low, with 100 µs setup and hold; the clock idles low,
        /// data is sampled on the rising edge, and the rate is 1000 kHz.
        /// </summary>
        static SPI.Configuration CN0254Config = new SPI.Configuration(Pin.GPIO_Pin18, false, 100, 100, false, true, 1000, SPI.SPI_module.SPI2);
        static SPI CN0254spi = new SPI(CN0254Config);
        static ushort[] txData = new ushort[1];
        static ushort[] rxData = new ushort[1];
        static ushort[] configWord = new ushort[8];
        static double[] voltage = new double[8];
        static int[] rxShort = new int[8];

        static double voltAccum = 0;
        static int shortAccum = 0;

        static int numBogusChannels = 2;
        static int numAverages = 10;
        static int numChannels = 8;
        static int startCh = 0;

        public static double[] scanAll()
        {
            #region single-ended
            // The eight words differ only in bits 12 to 10, which hold the channel index 0 to 7.
            configWord[0] = 0b_1111_000_000_000_100;
            configWord[1] = 0b_1111_001_000_000_100;
            configWord[2] = 0b_1111_010_000_000_100;
            configWord[3] = 0b_1111_011_000_000_100;
            configWord[4] = 0b_1111_100_000_000_100;
            configWord[5] = 0b_1111_101_000_000_100;
            configWord[6] = 0b_1111_110_000_000_100;
            configWord[7] = 0b_1111_111_000_000_100;
            #endregion

            for (int i = startCh; i < startCh + numChannels; i++)
            {
                voltAccum = 0;
                shortAccum = 0;
                txData[0] = configWord[i];

                for (int j = 0; j < numAverages + numBogusChannels; j++)
                {
                    CN0254spi.WriteRead(txData, rxData);

                    if (j > numBogusChannels - 1)
                    {
                        // Raw 0 maps to 6.2721743 V and each count lowers that by 0.0001904 V, so
                        // raw 10000 gives 4.3681743 V.
                        voltAccum += ((-0.0001904 * rxData[0]) + 6.2721743);
                        shortAccum += rxData[0];
                    }
                }
                voltage[i] = voltAccum/numAverages;
                rxShort[i] = shortAccum / numAverages;
            }
            // Every call returns the same static array, so a later scan overwrites values a caller
            // still holds.
            return voltage;
        }
    }
}
