/*
 * Polls a pressure instrument on COM3. A timer writes a read command, and the receive handler
 * gathers reply bytes until a carriage return, then queues each reply on Program.sQueue as a DGH
 * record with a time stamp and the program state. parsePressureSample turns a reply's bytes into a
 * pressure. LPFPressure then runs two 7-tap FIR differentiators for velocity and acceleration,
 * plus a running average and variance. All filter state is static, so history carries across calls
 * and serves one pressure stream.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;



namespace miniCPF
{
    public static class DGH
    {
        /// <summary>
        /// Opened in init at 38400 baud, 8 data bits, no parity and one stop bit; the timer
        /// callback and the receive handler both use this one port.
        /// </summary>
        static SerialPort DGHPort = new SerialPort("COM3", 38400, Parity.None, 8, StopBits.One);

        private const double offset = 3.9;           
        private const double ma2bar = 0.6463823273900633;
        private static DateTime timeStamp;
        private static Program.CPFStates cpfState;
        static object DGHlock = new object();
        private static StructQueue.qStruct qS = new StructQueue.qStruct();
        static StringBuilder sbTemp = new StringBuilder(4096);
        static StringBuilder sbCharmsg = new StringBuilder(16);
        static Timer DGHTimer = null;
        static AutoResetEvent DGHReadEvent = new AutoResetEvent(false);
        static char DGHTerminatingChar = '\r';
        static string DGHRxString = ""; // response to 1RLF
        static string DGHReadCmd = "$1RD\r";
        static byte[] txBytes = new byte[64];
        /// <summary>
        /// The coefficients are antisymmetric and sum to zero, so a constant input gives zero. For
        /// input rising one unit per sample, stored newest-first, the sum is about 1.334, so LPFVel
        /// is about -1.334/dt.
        /// </summary>
        private static double[] filterCoef = new double[7] { 0.090171043318574, 0.151330004225777, 0.093823854938812, 
                                                             0,  
                                                              -0.093823854938812, 
                                                              -0.151330004225777,
                                                      -0.090171043318574};
        private static int numCoef = filterCoef.Length;
        private static double accum = 0.0;
        private static double x1 = 0.0;
        private static double x2 = 0.0;
        private static double y1 = 0.0;
        private static double y2 = 0.0;
        private static double sx1 = 0.0;
        private static double sx2 = 0.0;
        private static double pressureAverage = 0.0;
        private static double pressureVariance = 0.0;
        /// <summary>
        /// Each delay line holds its newest value at index 0; the x1 and x2 lines feed the running
        /// sums of values and of squares.
        /// </summary>
        private static double[] velFilterDelayLine = new double[numCoef];
        private static double[] accFilterDelayLine = new double[numCoef];
        private static double[] x1DelayLine = new double[numCoef];
        private static double[] x2DelayLine = new double[numCoef];
        private static double dt;
        private static int filterI;
        private static bool initializeFilter = true;
        private static byte[] portBytes = new byte[512];
        private static byte[] msgBytes = new byte[512];
        private static int startIndex = 0;
        private static int endIndex = 0;
        private static int msgIndex = 0;
        private static int numPortBytes = 0;
        private static int measurementIndex = 0;
        private static StringBuilder sbLogMsg = new StringBuilder(512);
        private static StringBuilder sbLogPrefix = new StringBuilder(512);
        public static double pressure = 0.0;
        public struct LPFResults
        {
            public double LPFPressure;
            public double LPFVel;
            public double LPFAcc;
            public double diffVel;
            public double pressureAverage;
            public double pressureVariance;
        }
        static LPFResults DGHLPFResults;


        //Start DGH sampling every second
        public static void init()
        {
            //  open Paro DGH port COM3 and set timeout
            dt = 1.0;
            DGHPort.ReadTimeout = 1000;
            DGHPort.Open();
            DGHPort.DiscardInBuffer();
            DGHPort.DiscardOutBuffer();
            // The handler is attached before the timer is created. The timer first fires after 500
            // ms and then every configFile.DGHSamplePeriod ms, while the filters divide by dt, set
            // to 1.0 above.
            DGHPort.DataReceived += new SerialDataReceivedEventHandler(DGHPort_DataReceived);
            //  Start DGH sampling every second
            DGHTimer = new Timer(new TimerCallback(samplePressure), null, 500, configFile.DGHSamplePeriod);
            qS.byteArray = new byte[StructQueue.qRecordWidth];
        }

        // Pressure Support Functions
        public static void samplePressure(object sender)
        {
            // Serial Read request
            Array.Clear(txBytes, 0, txBytes.Length);
            txBytes = System.Text.Encoding.UTF8.GetBytes(DGHReadCmd);
            DGHPort.Write(txBytes, 0, txBytes.Length);
        }

        //  Handler for data received on the DGH port
        private static void DGHPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            //  read DGH string and queue it up for later processing
            numPortBytes = DGHPort.BytesToRead;
            // If the read fails, the count is zeroed, so the loop below processes nothing from
            // this event.
            try
            {
                DGHPort.Read(portBytes, 0, numPortBytes);
            }
            catch
            {
                Debug.Print("Optode Port Read Exception");
                numPortBytes = 0;
            }

            // msgIndex is kept between events and reset only at a carriage return, so a reply
            // split across several events is joined in msgBytes.
            for (int i = 0; i < numPortBytes; i++)
            {
                if (portBytes[i] != DGHTerminatingChar)
                {
                    msgBytes[msgIndex] = portBytes[i];
                    msgIndex++;
                }
                else
                {
                    Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                    // Copies msgIndex - 1 bytes, so the byte just before the carriage return is
                    // left out; the record was zeroed first, so no bytes of an earlier reply
                    // remain after it.
                    Array.Copy(msgBytes, qS.byteArray, msgIndex - 1);
                    qS.timeStamp = DateTime.Now;
                    qS.state = Program.CPFState;
                    qS.qRecordType = StructQueue.QRecordType.DGH;
                    lock (DGHlock)
                    {
                        Program.sQueue.Enqueue(qS);
                    }
                    msgIndex = 0;
                }
            }
        }

        // Main Pressure Sample handler
        public static double parsePressureSample(byte[] inByteArray)
        {
            //  Parse DGH reading and scale it to pressure
            sbCharmsg.Clear();
            // Takes eight characters starting at offset 3 of the reply; Double.Parse throws if
            // they do not form a number.
            sbCharmsg.Append(Encoding.UTF8.GetChars(inByteArray, 3, 8));
            pressure = Double.Parse(sbCharmsg.ToString());
            // Example: a parsed 12.0 gives (12.0 - 3.9) * 0.64638 + 0.2, about 5.436, which is
            // also left in the public pressure field.
            pressure = (pressure - offset) * ma2bar + 0.2;
            return pressure;
        }
        /// <summary>
        /// Handles one sample per call and assumes the calls are dt apart; it updates shared static
        /// state, so calls must not overlap.
        /// </summary>
        public static LPFResults LPFPressure(double pressureSample)
        {
            //  Linear Phase Finite Inpulse Response Filter


            if (initializeFilter)
            {
                // Presets every line with the first sample, so the first velocity is zero and sx1
                // = 7 * sample, sx2 = 7 * sample squared.
                sx1 = 0.0;
                sx2 = 0.0;
                filterI = 0;
                for (; filterI < numCoef; filterI++)
                {
                    //  preset with average
                    velFilterDelayLine[filterI] = pressureSample;
                    x1DelayLine[filterI] = pressureSample;
                    x2DelayLine[filterI] = pressureSample * pressureSample;
                    //  record initial sums for average and variance
                    sx1 += x1DelayLine[filterI];
                    sx2 += x2DelayLine[filterI];
                }
                //  record initial values to subtract from summations
                y1 = x1DelayLine[numCoef - 1];
                // y1 and y2 are subtracted from the sums on this call; after presetting they equal
                // the sample, so the first average equals the sample.
                y2 = x2DelayLine[numCoef - 1];
            }

            DGHLPFResults.LPFPressure = pressureSample;
            accum = 0.0;
            velFilterDelayLine[0] = pressureSample;
            filterI = 0;
            for (; filterI < numCoef; filterI++)
            {
                accum += filterCoef[filterI] * velFilterDelayLine[filterI];
            }
            // Sign flipped because the coefficients run newest-first, so the velocity is the
            // platform's, positive upward: a rising pressure (sinking) gives a negative value.
            DGHLPFResults.LPFVel = -1 * accum / dt;
            // diffVel is one-step back-difference velocity; the sign is older minus newer,
            // the same as LPFVel's.
            DGHLPFResults.diffVel = (velFilterDelayLine[1] - velFilterDelayLine[0]) / dt;
            //  copy LPF velocity into Acceleration Filter array on first sample
            if (initializeFilter)
            {
                filterI = 0;
                for (; filterI < numCoef; filterI++)
                {
                    // Presets the acceleration line with the first velocity, which is zero, so the
                    // first acceleration is zero too.
                    accFilterDelayLine[filterI] = DGHLPFResults.LPFVel;
                    initializeFilter = false;
                }
            }
            accum = 0.0;
            // Acceleration runs the same FIR over the velocity history, without the sign flip used
            // for velocity.
            accFilterDelayLine[0] = DGHLPFResults.LPFVel;
            filterI = 0;
            for (; filterI < numCoef; filterI++)
            {
                accum += filterCoef[filterI] * accFilterDelayLine[filterI];
            }
            DGHLPFResults.LPFAcc = accum / dt;

            //  calculate long-term average and variance signals
            x1 = pressureSample;
            x2 = x1 * x1;
            // Running sums add the newest value and its square, then subtract y1 and y2, read from
            // the end of the delay lines on the previous call.
            sx1 = sx1 + x1 - y1;
            sx2 = sx2 + x2 - y2;
            pressureAverage = sx1 / numCoef;
            // Sample variance over numCoef = 7 values, (7 * sum of squares - sum squared) / 42; a
            // constant input gives 0.
            pressureVariance = (numCoef * sx2 - sx1 * sx1) / (numCoef * (numCoef - 1));
            DGHLPFResults.pressureAverage = pressureAverage; 
            DGHLPFResults.pressureVariance = pressureVariance;

            //shift values up in delay line
            x1DelayLine[0] = x1;
            x2DelayLine[0] = x2;
            y1 = x1DelayLine[numCoef - 1];
            y2 = x2DelayLine[numCoef - 1];
            // Shifts from the top down, so each value moves up before its slot is overwritten;
            // index 0 keeps its value until the next call replaces it.
            filterI = numCoef - 2;
            for (; filterI >= 0; filterI--)
            {
                velFilterDelayLine[filterI + 1] = velFilterDelayLine[filterI];
                accFilterDelayLine[filterI + 1] = accFilterDelayLine[filterI];
                x1DelayLine[filterI + 1] = x1DelayLine[filterI];
                x2DelayLine[filterI + 1] = x2DelayLine[filterI];
            }
            return DGHLPFResults;
        }
    }
}
