/*
 * Receives ASCII lines from an instrument on a serial port, frames them and turns their numbers
 * into doubles. Init opens the port and hooks ADuCPortDataReceived, which runs for each burst of
 * incoming bytes, keeps bytes from a '$' up to the next '\n', and passes every fifteenth complete
 * line to Program.MessageQueue under ADuCLock. parseADuC is called separately with such a line and
 * converts its space-separated decimal fields into the shared aducVolts array. The framing buffers
 * and parser state are static, so partial messages and parser settings carry over between calls.
 */
using System;
using Microsoft.SPOT;
using System.IO.Ports;
using System.Text;

namespace miniCPF
{
    class ADuC
    {
        /// <summary>
        /// Staging buffer for one DataReceived call; each read is capped at its 10 KB length, and
        /// any further bytes stay in the port for the next event.
        /// </summary>
        static byte[] ADuCPortReadBytes = new byte[10 * 1024];
        /// <summary>
        /// Instrument link on COM2 at 9600 baud with no parity; only Init opens it and attaches the
        /// handler.
        /// </summary>
        static SerialPort ADuCPort = new SerialPort("COM2", 9600, Parity.None);
        static int ADuCPortBytesToRead = 0;
        /// <summary>
        /// Assembly buffer for one '$'...'\n' message; it and its index are static so a message
        /// split across several DataReceived events keeps building where it left off.
        /// </summary>
        static byte[] ADuCPortInByteArray = new byte[256];
        /// <summary>
        /// Next write position in ADuCPortInByteArray; 0 means the handler is still looking for the
        /// '$' start byte.
        /// </summary>
        static int ADuCPortInByteArrayIndex = 0;
        static object ADuCLock = new object();
        static byte STX = (byte)'$';
        static byte ETX = (byte)'\n';
        static byte negativeSign = (byte)'-';
        static byte decimalPt = (byte)'.';
        static byte CR = (byte)'\r';
        static byte token = (byte)' ';
        /// <summary>
        /// Counts every complete message, enqueued or not, and drives the decimation test.
        /// </summary>
        static int messageNum = 0;
        static StringBuilder sb = new StringBuilder(256);

        /// <summary>
        /// Parser state is static and shared across parseADuC calls; parserField holds the digits
        /// of one field and is 16 bytes long.
        /// </summary>
        static byte[] parserField = new byte[16];
        static int parserI = 0;
        static int parserJ = 0;
        /// <summary>
        /// Index in parserField of the last integer digit, or -1 while the current field has shown
        /// no decimal point.
        /// </summary>
        static int decimalPtIndex = -1;
        /// <summary>
        /// Result array with 12 slots, one per field; every parseADuC call returns this same array
        /// object.
        /// </summary>
        static double[] aducVolts = new double[12];
        static int fieldNum = 0;
        static double accum=0.0;
        static int lastByte=0;
        static int fieldSign = 1;

       
        



        public static void Init()
        {
           
            // The port is opened and its buffers emptied before the handler is attached, so bytes
            // that arrived earlier are never framed.
            ADuCPort.Open();

            ADuCPort.DiscardInBuffer();
            ADuCPort.DiscardOutBuffer();
            ADuCPort.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(ADuCPortDataReceived);
        }


        /*-------------------------------------------
         * ADuCPortDataReceived()
         * 
         * Reads all bytes from ADuCPort RX buffer
         * and disassembles fragmented messages and copies
         * complete messages into ADuCPortInByteArray
         * which is Enqueued onto Program.MessageQueue
         * 
         * Handles IOExceptions thrown by ADuCPort.Read
         * 
         * Assembles ADuCPortInByteArray objects from
         * ADuCPortReadBytes.
         * The ADuC messages consist of ascii char bytes
         * transmitted at baud=9600, 8N1
         * 
         * 
         *------------------------------------------*/
        private static void ADuCPortDataReceived(Object sender, SerialDataReceivedEventArgs e)
        {

            ADuCPortBytesToRead = ADuCPort.BytesToRead;
            if (ADuCPortBytesToRead > ADuCPortReadBytes.Length)
            {
                ADuCPortBytesToRead = ADuCPortReadBytes.Length;
            }
            try
            {
                ADuCPort.Read(ADuCPortReadBytes, 0, ADuCPortBytesToRead);
            }
            catch
            {
                Debug.Print("ADuC Read Exception");
                // With the count at zero the framing loop below handles nothing from this event.
                ADuCPortBytesToRead = 0;
            }


            for (int i = 0; i < ADuCPortBytesToRead; ++i)
            {
                // Each byte is first written at the current index; at index 0 it is kept only if
                // it is '$', otherwise the next byte overwrites it, so bytes before a start byte
                // are dropped.
                ADuCPortInByteArray[ADuCPortInByteArrayIndex] = ADuCPortReadBytes[i];

                if (ADuCPortInByteArrayIndex == 0)
                {
                    if (ADuCPortInByteArray[0] == STX)
                    {
                        ADuCPortInByteArrayIndex++;
                    }
                }
                else
                {
                    if (ADuCPortInByteArray[ADuCPortInByteArrayIndex] == ETX)
                    {
                        ADuCPortInByteArrayIndex = 0;
                        messageNum++;


                        // With aducEnqueueDecimator at 15, only messages 15, 30, 45 and so on
                        // reach Program.MessageQueue and the debug output.
                        if (messageNum % configFile.aducEnqueueDecimator == 0)   // decimate the incoming ADuC transmissions
                        {
                            lock (ADuCLock)
                            {
                                Program.MessageQueue.Enqueue(ADuCPortInByteArray);
                            }
                          
                            sb.Clear();
                            sb.Append(Encoding.UTF8.GetChars(ADuCPortInByteArray));
                            Debug.Print(sb.ToString());
                        }

                        Array.Clear(ADuCPortInByteArray, 0, ADuCPortInByteArray.Length);
                        Array.Clear(ADuCPortReadBytes, 0, i + 1);
                    }
                    else
                    {
                        ADuCPortInByteArrayIndex++;
                        // A run of 256 bytes without '\n' discards the partial message and returns
                        // to looking for '$'.
                        if (ADuCPortInByteArrayIndex >= ADuCPortInByteArray.Length)
                        {
                            ADuCPortInByteArrayIndex = 0;
                            Array.Clear(ADuCPortInByteArray, 0, ADuCPortInByteArray.Length);
                        }
                    }
                }
            }
        }




        /*-------------------------------------------
         * parseADuC()
         * 
         * Reads a char byte array representing 
         * 12 space delimited floating point numbers with a single
         * decimal point, CR, LF embedded. 
         * 
         * Returns an array of 12 doubles 
         * 
         * 
         * 
         *------------------------------------------*/
        public static double[] parseADuC(byte[] inArray)
        {
            parserJ = -1;  // start at -1 so ptr for parserField[j] is zeroed!
            fieldNum = 0;
            fieldSign = 1;

            // Bytes up to the first space are skipped, so whatever precedes it, such as the '$'
            // start byte, is never parsed as a field.
            for (parserI = 0; parserI < inArray.Length; ++parserI)
            {
                if (parserJ < 0)
                {
                    if (inArray[parserI] == token)
                    {
                        parserJ++;
                    }
                    continue;
                }

                if ((inArray[parserI] == token) || (inArray[parserI] == CR))
                {
                    accum = 0.0;
                    lastByte = parserJ;    // lastByte set to last character
                    
                    if (decimalPtIndex < 0)
                    {
                        decimalPtIndex = lastByte - 1;
                    }

                    for (parserJ = 0; parserJ < lastByte; ++parserJ)
                    {
                        // For "1.25" the digits 1, 2, 5 sit at indexes 0..2 and decimalPtIndex is
                        // 0, so the sum is 1*10^0 + 2*10^-1 + 5*10^-2 = 1.25; with no point, "42"
                        // gets decimalPtIndex 1 and gives 4*10 + 2 = 42.
                        accum += (parserField[parserJ] - '0') * Math.Pow(10, (decimalPtIndex-parserJ));
                    }

                    accum = fieldSign * accum;

                  
                    aducVolts[fieldNum] = accum;

                    if (inArray[parserI] == CR)
                    {
                        // A CR ends parsing by pushing parserI past the end; anything after it,
                        // such as the '\n', is not examined.
                        parserI = inArray.Length;
                        continue;
                    }
                    else
                    {
                        fieldSign = 1;
                        parserJ = -1;
                        fieldNum++;
                        decimalPtIndex = -1;
                        // Stepping parserI back makes the loop re-read this space while parserJ is
                        // -1, which sets parserJ to 0 and opens the next field; a second space in
                        // a row therefore closes an empty field that stores 0.
                        parserI--;
                        continue;
                    }
                }
                else
                {
                    // The decimal point and minus sign are written here too, but parserJ does not
                    // advance for them, so the next digit overwrites them and parserField ends up
                    // holding digits only.
                    parserField[parserJ] = inArray[parserI];   //copy into parser buffer always

                    if (inArray[parserI] == decimalPt)
                    {
                        // parserJ - 1 is the index of the last digit before the point, for example
                        // 0 in "1.25".
                        decimalPtIndex = parserJ - 1;
                        continue;
                    }
                    else if (inArray[parserI] == negativeSign)
                    {
                        fieldSign = -1;
                        continue;
                    }
                    else
                    {
                        parserJ++;
                    }

                } 
            }  

            return aducVolts;

    }

    }
}
