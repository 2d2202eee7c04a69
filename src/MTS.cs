/*
 * Samples the bellows position sensor over SPI1 on a timer and queues each raw three-byte reading
 * with its time and state. parse later turns queued bytes into a position.
 */
using System;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

namespace miniCPF
{
    public static class MTS
    {
        static byte[] txData = new byte[3];
        static byte[] rxData = new byte[3];
        /// <summary>
        /// Chip select on GPIO_Pin1, active low, with no setup or hold delay; the clock idles high,
        /// data is sampled on the falling edge, and the rate is 200 kHz.
        /// </summary>
        static SPI.Configuration config = new SPI.Configuration(Pin.GPIO_Pin1, false, 0, 0, true, false, 200, SPI.SPI_module.SPI1);
        static SPI MTS_R = new SPI(config);
        static object MTSlock = new Object();
        static Program.CPFStates cpfState;
        static System.DateTime timeStamp;

        static Timer MTSTimer = null;
        static StructQueue.qStruct qS = new StructQueue.qStruct();
        
        static int MTSPositionUint = 0;
        public static double bellowsPosition = 0;

        public static void init()
        {
            // The first sample comes 500 ms after init, then one every configFile.MTSSamplePeriod
            // ms.
            MTSTimer = new Timer(sampleMTS, null, 500, configFile.MTSSamplePeriod);
            qS.byteArray = new byte[StructQueue.qRecordWidth];
        }
        public static void sampleMTS(object sender)
        {
            Array.Clear(rxData, 0, rxData.Length);
            MTS_R.WriteRead(txData, rxData);
            Array.Copy(rxData, qS.byteArray, rxData.Length);
            qS.timeStamp = System.DateTime.Now;
            qS.state = Program.CPFState;
            qS.qRecordType = StructQueue.QRecordType.MTS;

            lock (MTSlock)
            {
                Program.sQueue.Enqueue(qS);
            }
        }
        public static double parse(byte[] inBytes)
        {
            // The top bit of the first byte is masked off, which leaves a 23-bit count that is
            // then doubled. Bytes 0x00 0x27 0x10 give 10000, then 20000, then 10.0.
            MTSPositionUint = (((inBytes[0] & 0b_0111_1111) << 16) | ((inBytes[1] & 0b_1111_1111) << 8) | (inBytes[2] & 0b_1111_1111)) * 2;
            bellowsPosition = (0.0005) * MTSPositionUint;
            return bellowsPosition;
        }
    }
}
