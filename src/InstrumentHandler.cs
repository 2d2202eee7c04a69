/*
 * sampleInstruments puts one UTF-8 log line, built by EngrLogger.getPrefix from the text "Sampling
 * Instruments", on Program.MessageQueue while holding IHLock.
 */
using System.Text;

namespace miniCPF
{
    class InstrumentHandler
    {
        static private object IHLock = new object();
        static private StringBuilder SI = new StringBuilder("Sampling Instruments");
        public static void sampleInstruments(int stationNum)
        {
            // queue a log message that the instruments are being sampled

            lock (IHLock)
            {
                Program.MessageQueue.Enqueue(System.Text.Encoding.UTF8.GetBytes(EngrLogger.getPrefix(SI).ToString()));
            }

        }

        
    }
}
