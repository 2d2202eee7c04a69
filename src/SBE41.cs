/*
 * Collects samples from a CTD on COM4. A timer runs a five-step cycle that closes the port, drives
 * its TX pin and the DR and SPM lines by hand, then reopens the port. The receive handler gathers
 * bytes until the gathered bytes end in LF, then queues each message of eight or more bytes with
 * its time and state. parse later pulls the pressure field out of a queued record as a double.
 */
using System;
using System.Text;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using System.IO.Ports;
using System.Threading;

namespace miniCPF
{
    class SBE41
    {
        static SerialPort SBE41Port = new SerialPort(SerialPorts.COM4, 9600, Parity.None, 8, StopBits.One);
        static Timer SBE41Timer = null;

        static OutputPort DR = new OutputPort(Pin.GPIO_Pin15, false);
        static OutputPort SPM = new OutputPort(Pin.GPIO_Pin46, true);
        static OutputPort serialTX;

        static byte[] pressureBytes = new byte[16];
        static byte[] portReadBytes = new byte[1024];
        /// <summary>
        /// Gathers one message across several receive events. If a message would go past 240 bytes,
        /// it is dropped and gathering restarts.
        /// </summary>
        static byte[] messageBytes = new byte[240];
        static byte[] header = Encoding.UTF8.GetBytes("CTD ");
        static byte[] message = new byte[256];
        static byte space = (byte)' ';
        static byte CR = 13, LF = 10, comma = 44;
        static byte STX = LF, ETX = LF;
        static byte token = space;

        static int pressureBytesIndex = 0;

        static int portBytesToRead, messageNum = 0, dt, timerState = 0;

        static int parserI = 0, inArrayLength = 0;

        static object SBE41Lock = new Object();
        static StringBuilder sbTemp = new StringBuilder(256);
        static StructQueue.qStruct qS = new StructQueue.qStruct();

        static int readCounter = 0;
        static int messageBytesLength = 0;

        static double parsedPressure = double.NaN;
        public static double pressureTimestamp;
        public static double temperature = double.NaN;
        public static double salinity = double.NaN;

        static DateTime timeStamp;
        static Program.CPFStates state;
        static StringBuilder sbInArray = new StringBuilder(64);


        public static void Init()
        {
            SBE41Port.DataReceived += new SerialDataReceivedEventHandler(portDataReceivedHandler);
            SBE41Port.ReadTimeout = 5000;
            SBE41Port.WriteTimeout = 20;
            SBE41Port.Open();

            qS.byteArray = new byte[StructQueue.qRecordWidth];

            //SBE41 hardware config
            DR.Write(false);
            SPM.Write(true);

            // Only the first callback follows the 500 ms delay. Every step re-arms the timer with
            // Change(x, 0), which is one-shot, so SBE41SamplePeriod never repeats and the cycle
            // runs on the step delays alone.
            SBE41Timer = new Timer(SBE41TimerCallback, null, 500, configFile.SBE41SamplePeriod); 
        }
        /// <summary>
        /// Each step and its delay before the next: 0 closes the port, takes GPIO_Pin6 as an output
        /// held high, raises DR and lowers SPM (50 ms); 1 lowers DR (150 ms); 2 pulls TX low (150
        /// ms); 3 raises SPM and TX (50 ms); 4 frees the pin and reopens the port (600 ms). One
        /// full cycle lasts 1000 ms.
        /// </summary>
        static void SBE41TimerCallback(object state)
        {
            switch (timerState)
            {
                case 0:
                    SBE41Port.Close();
                    serialTX = new OutputPort(Pin.GPIO_Pin6, true);
                    DR.Write(true);
                    SPM.Write(false);
                    timerState = 1;
                    SBE41Timer.Change(50, 0);
                    break;
                case 1:
                    DR.Write(false);
                    timerState = 2;
                    SBE41Timer.Change(150, 0);
                    break;
                case 2:
                    serialTX.Write(false);
                    timerState = 3;
                    SBE41Timer.Change(150, 0);
                    break;
                case 3:
                    SPM.Write(true);
                    serialTX.Write(true);
                    timerState = 4;
                    SBE41Timer.Change(50, 0);
                    break;
                case 4:
                    // Disposing the output frees GPIO_Pin6 before the port is reopened. Step 0 of
                    // the next cycle creates a new OutputPort.
                    serialTX.Dispose();
                    SBE41Port.Open();
                    timerState = 0;
                    SBE41Timer.Change(600, 0);
                    break;
            } // switch
        }
        /// <summary>
        /// Reads at most 1024 bytes per event and appends them to messageBytes. When the gathered
        /// bytes end in LF, a message of eight or more bytes is copied into qS and queued, and a
        /// shorter one is dropped. Either way, gathering then starts again from empty.
        /// </summary>
        private static void portDataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            portBytesToRead = SBE41Port.BytesToRead;
            if (portBytesToRead > portReadBytes.Length)
                portBytesToRead = portReadBytes.Length;

            try
            {
                SBE41Port.Read(portReadBytes, 0, portBytesToRead);
                if (messageBytesLength + portBytesToRead > messageBytes.Length)
                {
                    messageBytesLength = 0;
                    Array.Clear(messageBytes, 0, messageBytes.Length);
                }
                if (portBytesToRead <= messageBytes.Length)
                {
                    Array.Copy(portReadBytes, 0, messageBytes, messageBytesLength, portBytesToRead);
                    messageBytesLength += portBytesToRead;
                }
                readCounter++;
            }
            catch
            {
                Debug.Print("SBE41 Read Exception");
            }

            if (messageBytesLength > 0 && messageBytes[messageBytesLength - 1] == ETX)
            {
                if (messageBytesLength >= 8)
                {
                    // Machine time ticks are 100 ns, so dividing by 1e7 gives seconds.
                    pressureTimestamp = Utility.GetMachineTime().Ticks / 1e7;
                    timeStamp = System.DateTime.Now;
                    state = Program.CPFState;
                    messageNum++;
                    Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                    // Any cleared space in the record after the message leaves zero bytes, and
                    // parse uses the first of them as the record's end.
                    Array.Copy(messageBytes, qS.byteArray, messageBytesLength);

                    qS.timeStamp = timeStamp;
                    qS.state = state;
                    qS.qRecordType = StructQueue.QRecordType.SBE41;

                    lock (SBE41Lock)
                    {
                        Program.sQueue.Enqueue(qS);
                    }

                    Array.Clear(portReadBytes, 0, portReadBytes.Length);
                    Array.Clear(messageBytes, 0, messageBytes.Length);
                    messageBytesLength = 0;
                }
                else
                {
                    messageBytesLength = 0;
                    Array.Clear(messageBytes, 0, messageBytes.Length);
                }
            }
        }

        /// <summary>
        /// Copies from the first space, the space itself included, up to whichever comes first of
        /// CR, a comma, the first zero byte, or 16 bytes, and then parses the copy. If the record
        /// has no zero byte, inArrayLength is -1 and nothing is copied.
        /// </summary>
        public static double parse(byte[] inArray)
        {
            inArrayLength = Array.IndexOf(inArray, (byte)0);
            parserI = Array.IndexOf(inArray, token);

            while ((parserI >= 0) && (parserI < inArrayLength) && (pressureBytesIndex < pressureBytes.Length) && (inArray[parserI] != CR) && (inArray[parserI] != comma))
            {
                pressureBytes[pressureBytesIndex] = inArray[parserI];
                pressureBytesIndex++; parserI++;
            }
            sbTemp.Clear();

            sbTemp.Append(Encoding.UTF8.GetChars(pressureBytes));

            // pressureBytes is cleared before the parse, as Double.Parse throws on an empty or
            // malformed field.
            Array.Clear(pressureBytes, 0, pressureBytes.Length);
            pressureBytesIndex = 0;
            parsedPressure = Double.Parse(sbTemp.ToString());

            return parsedPressure;
        }
    } // class
}
