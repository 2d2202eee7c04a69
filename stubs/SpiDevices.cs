// Stand-ins for the two SPI devices: the MTS bellows position sensor (SPI1) and the CN0254 ADC
// (SPI2). Each answers from a reading file in the folder where the program runs, which the user
// edits while it runs; an empty or unreadable file leaves the last good reading in place.
using System;
using System.Globalization;
using System.IO;

namespace Microsoft.SPOT.Hardware
{
    static class MTSSensor
    {
        // Bellows position in mm.
        const string readingFile = "mts-mm";
        static double[] position = new double[1];

        // Answers with the 3-byte count of the position, 0.001 mm a count.
        public static void WriteRead(byte[] writeBuffer, byte[] readBuffer)
        {
            ReadingFile.Read(readingFile, position);
            int count = (int)Math.Round(position[0] / 0.001);
            readBuffer[0] = (byte)((count >> 16) & 0x7F);
            readBuffer[1] = (byte)(count >> 8);
            readBuffer[2] = (byte)count;
        }
    }

    static class CN0254Adc
    {
        // One voltage a channel, channels 0 to 7, separated by spaces or lines.
        const string readingFile = "cn0254-volts";
        static double[] voltage = new double[8];

        // Answers with the count for the voltage of the channel that bits 11 to 9 of the control
        // word select: volts = 6.2721743 - 0.0001904 x count.
        public static void WriteRead(ushort[] writeBuffer, ushort[] readBuffer)
        {
            ReadingFile.Read(readingFile, voltage);
            int channel = (writeBuffer[0] >> 9) & 0x7;
            double count = Math.Round((6.2721743 - voltage[channel]) / 0.0001904);
            readBuffer[0] = (ushort)Math.Max(0, Math.Min(ushort.MaxValue, count));
        }
    }

    static class ReadingFile
    {
        // Fills values from the file only when it holds as many numbers as values has.
        public static void Read(string name, double[] values)
        {
            string[] fields;
            try
            {
                fields = File.ReadAllText(name).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            }
            catch (IOException)
            {
                return;
            }
            if (fields.Length != values.Length)
                return;
            double[] read = new double[values.Length];
            for (int i = 0; i < fields.Length; i++)
            {
                if (!double.TryParse(fields[i], NumberStyles.Float, CultureInfo.InvariantCulture, out read[i]))
                    return;
            }
            Array.Copy(read, values, values.Length);
        }
    }
}
