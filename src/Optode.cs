using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;



namespace miniCPF
{
    /// <summary>
    /// Talks to the oxygen optode on COM2 and turns each sample into a queued record, then into a
    /// log line on the main thread.
    /// </summary>
    class Optode
    {

        //  O2 Optode (4330F SN 256) derivative port on Janus connected to COM2
        public static SerialPort optodePort = new SerialPort("COM2", 9600, Parity.None, 8, StopBits.One);
        //needs Baud Rate    = 9600
        //needs Flow Control = None
        //Parity                = None
        //Data Bits        = 8 
        //Stop Bits        = 1
        private const string wakeUpCmd = "\r";
        private const string getAllCmd = "get all\r\n";
        private const string doSampleCmd = "Do Sample\r\n";
        private static byte[] txBytes = new byte[64];
        /// <summary>
        /// Line feed; during get all it ends each reply line.
        /// </summary>
        private static byte ETX = 0xA;
        private static int msgIndex = 0;
        private static int numPortBytes = 0;
        private static object optodeLock = new object();
        private static StructQueue.qStruct qS = new StructQueue.qStruct();
        private static DateTime timeStamp;
        public enum OptodeSampleFields { O2Conc, AirSat, TOpt, CalPhase, TCPhase, C1RPh, C2RPh, C1Amp, C2Amp, RawTemp };
        //  100.87	0.00	24.9683	14.82	13.23	790.64	0	50.11	0	24.627	

        private static bool endGetAll = false;
        private static Program.CPFStates cpfState;
        private static int lineNum = 0;
        private static StringBuilder sbTemp = new StringBuilder(4096);
        private static byte[] getAllPortBytes = new byte[4096];
        private static byte[] getAllMsgBytes = new byte[4096];
        private static byte[] portBytes = new byte[512];
        private static byte[] msgBytes = new byte[512];
        private static int startIndex = 0;
        private static int endIndex = 0;
        private static int measurementIndex = 0;
        private static byte[] valueBytes = new byte[64];
        private static byte[] inByteArray = new byte[512];
        private static double[] optodeMeasurements = new double[16];
        private static StringBuilder sbLogMsg = new StringBuilder(512);
        private static StringBuilder sbLogPrefix = new StringBuilder(512);
        private static readonly StringBuilder optodeComment = new StringBuilder("O2 Msg");
        private static byte[] returnArray = new byte[512];

        //-Methods
        public static void init()
        {
            //  open 2nd Optode port COM2 and set timeout
            qS.byteArray = new byte[StructQueue.qRecordWidth];
            // Reads wait up to 5 s; getAll below polls BytesToRead rather than blocking.
            optodePort.ReadTimeout = 5000;
            optodePort.Open();
            optodePort.DiscardInBuffer();
            optodePort.DiscardOutBuffer();
            wakeUp();
            // getAll runs before the DataReceived handler is attached, so its reply is read by
            // polling and is never queued as a sample.
            getAll();
            optodePort.DataReceived += new SerialDataReceivedEventHandler(optodeDataReceived);
            // Drops anything left from the wake-up and get all exchange so the first event starts
            // on a fresh message.
            optodePort.DiscardInBuffer();
            optodePort.DiscardOutBuffer();
        }

        public static void wakeUp()
        {
            Array.Clear(txBytes, 0, txBytes.Length);
            txBytes = System.Text.Encoding.UTF8.GetBytes(wakeUpCmd);
            // Writes the string's char count, which equals the byte count only because the command
            // is ASCII.
            optodePort.Write(txBytes, 0, wakeUpCmd.Length);
        }

        public static void getAll()
        {
            optodePort.DiscardInBuffer();
            optodePort.DiscardOutBuffer();
            Array.Clear(txBytes, 0, txBytes.Length);
            txBytes = System.Text.Encoding.UTF8.GetBytes(getAllCmd);
            optodePort.Write(txBytes, 0, getAllCmd.Length);
            // Gives the optode a second to start replying before polling.
            Thread.Sleep(1000);
            sbTemp.Clear();
            // Only the first 512 bytes are cleared, because the lengths come from msgBytes and
            // portBytes.
            Array.Clear(getAllMsgBytes, 0, msgBytes.Length);
            Array.Clear(getAllPortBytes, 0, portBytes.Length);
            msgIndex = 0;
            endGetAll = false;
            // Loops until a '#' opens a line, which marks the prompt after the last setting;
            // without it this never returns.
            while (!endGetAll)
            {
                numPortBytes = optodePort.BytesToRead;
                try
                {
                    optodePort.Read(getAllPortBytes, 0, numPortBytes);
                }
                catch
                {
                    Debug.Print("Optode Port Get All Read Exception");
                }

                for (int i = 0; i < numPortBytes; i++)
                {
                    if (getAllPortBytes[i] != ETX)
                    {
                        if ((getAllPortBytes[i] == (byte)'#') && (msgIndex == 0))
                            endGetAll = true;
                        else
                        {
                            getAllMsgBytes[msgIndex] = getAllPortBytes[i];
                            msgIndex++;
                        }
                    }
                    else //handle termination character
                    {
                        // msgIndex - 1 drops the character before the line feed; an empty line
                        // gives -1 and throws.
                        sbTemp.Append(Encoding.UTF8.GetChars(getAllMsgBytes, 0, msgIndex - 1));
                        lock (optodeLock)
                        {
                            EngrLogger.write(EngrLogger.ColumnNums.comment, EngrLogger.getPrefix(sbTemp));
                        }
                        sbTemp.Clear();
                        msgIndex = 0;
                        lineNum++;
                    }
                }
            }
            optodePort.DiscardInBuffer();
            optodePort.DiscardOutBuffer();
        }

         public static void doSample()
        {
            //  send Do Sample command to 2nd optode
            Array.Clear(txBytes, 0, txBytes.Length);
            txBytes = System.Text.Encoding.UTF8.GetBytes(doSampleCmd);
            optodePort.Write(txBytes, 0, doSampleCmd.Length);

            // Time and state are captured when the command is sent, not when the reply arrives, so
            // the record reflects the request moment.
            timeStamp = DateTime.Now;
            cpfState = Program.CPFState;

        }

        private static void optodeDataReceived(object sender, SerialDataReceivedEventArgs e)
        //  Handler for event data received on optode 
        // e.event type == Chars
        {
            //  read optode string and queue it up for later processing
            numPortBytes = optodePort.BytesToRead;
            try
            {
                optodePort.Read(portBytes, 0, numPortBytes);
            }
            catch
            {
                Debug.Print("Optode Port Read Exception");
                numPortBytes = 0;
            }

            for (int i = 0; i < numPortBytes; i++)
            {
                // '#' ends a sample; everything before it, line feeds included, builds up across
                // events in msgBytes.
                if (portBytes[i] != '#')
                {
                    msgBytes[msgIndex] = portBytes[i];
                    msgIndex++;
                }
                else
                {
                    Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                    // The last byte before '#' is dropped. A '#' with nothing before it gives
                    // length -1 and throws.
                    Array.Copy(msgBytes, qS.byteArray, msgIndex - 1);
                    qS.timeStamp = timeStamp;
                    qS.state = cpfState;
                    qS.qRecordType = StructQueue.QRecordType.Optode;
                    // Shares optodeLock only with getAll's logging; DGH enqueues under a different
                    // lock, so this lock does not serialize the two producers.
                    lock (optodeLock)
                    {
                        Program.sQueue.Enqueue(qS);
                    }

                    msgIndex = 0;
                }
            }
        }

        private static void parseOptodeSample(byte[] inByteArray)
        {
            //  Parse sample and return parsed measurement array
            //  10		0.00	24.5182	1.85	1.60	707.50	707.52	49.21	49.14	23.964		
            measurementIndex = 0;
            // Fields are tab separated; parsing starts at the first tab, skipping the leading
            // sample number.
            startIndex = Array.IndexOf(inByteArray, (byte)'\t');

            Array.Clear(optodeMeasurements, 0, optodeMeasurements.Length);
            // Walks 22 tab gaps and keeps the odd ones from 3 to 21, ten values, matching the
            // OptodeSampleFields order.
            for (int i = 0; i < 22; i++)
            {
                // The final field runs to the first zero byte, the padding left after the copied
                // message.
                if (i == 21) endIndex = Array.IndexOf(inByteArray, (byte)0);
                else endIndex = Array.IndexOf(inByteArray, (byte)'\t', startIndex + 1);
                if (i == 3 || i == 5 || i == 7 || i == 9 || i == 11 || i == 13 || i == 15 || i == 17 || i == 19 || i == 21)
                {
                    Array.Clear(valueBytes, 0, valueBytes.Length);
                    //  do not add leading tab
                    if (i != 21) Array.Copy(inByteArray, startIndex + 1, valueBytes, 0, endIndex - startIndex - 1);
                    else Array.Copy(inByteArray, startIndex + 1, valueBytes, 0, endIndex - startIndex - 2);
                    sbTemp.Clear();
                    sbTemp.Append(Encoding.UTF8.GetChars(valueBytes));
                    // Throws if a field is empty or not a number, and the handler does not catch
                    // it.
                    optodeMeasurements[measurementIndex] = Double.Parse(sbTemp.ToString());
                    //  parse doubles (char array to string to Double)
                    measurementIndex++;
                }
                startIndex = endIndex;
            }
        }
        public static byte[] qHandler(StructQueue.qStruct inQStruct)
        {
            sbTemp.Clear();
            sbTemp.Append(Encoding.UTF8.GetChars(inQStruct.byteArray));
            //  extract the measurements from the sample
            parseOptodeSample(inQStruct.byteArray);

            sbLogMsg.Clear();
            sbLogPrefix.Clear();
            sbLogMsg = EngrLogger.formatRecord(EngrLogger.ColumnNums.comment, EngrLogger.getPrefix(inQStruct.timeStamp, inQStruct.state, optodeComment),
                        EngrLogger.ColumnNums.TOpt, optodeMeasurements[(int)OptodeSampleFields.TOpt],
                        EngrLogger.ColumnNums.TPhase, optodeMeasurements[(int)OptodeSampleFields.TCPhase],
                        EngrLogger.ColumnNums.RPhase, optodeMeasurements[(int)OptodeSampleFields.C2RPh]
                        );
            Array.Clear(returnArray, 0, returnArray.Length);
            // Drops the last two characters of the formatted record.
            Array.Copy(Encoding.UTF8.GetBytes(sbLogMsg.ToString()), returnArray, sbLogMsg.Length - 2);
            return returnArray;
        }


    }
}
/*
 S>wake
If unit has in fact been to sleep, there will be 2 of these blocks. first Block is output from "Wake" command, and is before the "ready" in the examples below. Second block is a normal boot up. If unit has not been asleep, only the second block listed below will be output.
OPTODE
Firmware version 4.1a
OPTODE

SEAFET
Firmware version SFRED-2.1 14-04
Started at 08.01.32, 13 Apr 2015
Basic settings done...
Low-level HW settings done...
Incubator pump controller settings done...
Spectro motor controller control done...
Spectrophotometer settings done...
Event header headers done...
Sensor side SDI-12 comunication settings done...
Settings updated
SEAFET

S>do
Do Sample received.
  1		-9999	21.9167	106216480	-9999	-9999	-9999	-9999		
  2	0.00	21.9179	-9999	-9999	-9999	-9999	-9999	-9999	-9999		
  3	7.61		1179.605	0.3602	1179.605	121	941	0.4134	3.669	22.941		
S>

S>do
Do Sample received.
  4		-9999	21.8117	106193952	-9999	-9999	-9999	-9999		
  5	0.00	21.8130	-9999	-9999	-9999	-9999	-9999	-9999	-9999		
  6	7.61		1183.342	0.3602	1183.342	121	933	0.4134	3.669	22.896		
S>

S>do
Do Sample received.
  7		-9999	21.3817	106193728	-9999	-9999	-9999	-9999			
  8	0.00	21.3829	-9999	-9999	-9999	-9999	-9999	-9999	-9999			
  9	7.61		1196.239	0.3602	1196.239	121	882	0.4134	3.669	22.679		

*/
