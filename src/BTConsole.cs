/*
 * Runs the COM1 console link, where short '$'...'\n' command lines and whole-file XModem-1K
 * transfers share one serial port. OpenConsolePort opens the port and attaches
 * consolePortDataReceived, which frames incoming commands and queues each as a Console record on
 * Program.sQueue. uploadDataFileWhole loads a file into DataArray, detaches that handler,
 * announces and waits 30 seconds, sends DataArray with SendFileWhole and then reattaches the
 * handler; ReceiveFileWhole fills DataArray from an incoming transfer. Status lines go out through
 * SendLine and are also logged on Program.MessageQueue under BTLock.
 */
using System;
using System.Threading;
using Microsoft.SPOT;
using System.IO.Ports;
using System.Text;
using GHI.Premium.Hardware;
using System.IO;

using Microsoft.SPOT.Hardware;

using GHI.Premium.IO;

namespace miniCPF
{
    class BTConsole
    {
        /// <summary>
        /// Console link on COM1 at 115200 baud, 8N1; it carries both '$'...'\n' command lines and
        /// the XModem transfers made through Modem.
        /// </summary>
        static SerialPort consolePort = new SerialPort("COM1", 115200, Parity.None, 8, StopBits.One);
        public static XModem Modem = new XModem(consolePort, XModem.Variants.XModem1K, 26, 4);

        /// <summary>
        /// One reusable record filled for each received command; its byteArray is allocated in
        /// OpenConsolePort, so that method must run before any message arrives.
        /// </summary>
        static StructQueue.qStruct qS = new StructQueue.qStruct();
        static StringBuilder uploadStartComment = new StringBuilder(128);
        
        static StringBuilder sbFUS = new StringBuilder("File Upload Successful");
        static StringBuilder sbFUF = new StringBuilder("File Upload Failed");

        static StringBuilder sbWaiting     = new StringBuilder("Waiting 30 seconds. Setup your PC to receive a file using XModem-1K protocol");
        static StringBuilder sbDoneWaiting = new StringBuilder("Starting XMODEM upload");

        static StringBuilder uploadStartPrefix = new StringBuilder(128);
        static StringBuilder uploadPrefix2 = new StringBuilder(128);

        static FileStream uploadFile;
        
        public static MemoryStream DataMemoryStream = new System.IO.MemoryStream();
        /// <summary>
        /// Holds the bytes to send or the bytes last received; it starts empty and is replaced by
        /// uploadDataFileWhole and by a successful ReceiveFileWhole.
        /// </summary>
        public static byte[] DataArray = new Byte[0];
        
        static int uploadFileLength = 0;

        static object BTLock = new object();

        static StringBuilder sbTemp = new StringBuilder(512);
        /// <summary>
        /// Output buffer for SendLine; its 1024-byte length caps the size of one line.
        /// </summary>
        static byte[] byteTemp = new byte[1024];

        static byte[] consolePortReadBytes = new byte[64];
        /// <summary>
        /// Command assembly buffer of 16 bytes, so a frame longer than 16 bytes, counting '$' and
        /// '\n', is discarded before its end.
        /// </summary>
        static byte[] consolePortInBytes = new byte[16];
        static byte[] header = Encoding.UTF8.GetBytes("CON");
        static byte[] message = new byte[256];
        static byte STX = (byte)'$';
        static byte ETX = (byte)'\n';
        static int messageNum = 0;
        
        static int consolePortBytesToRead = 0;
        static int consolePortInBytesIndex = 0;

        static object consoleLock = new object();

        /*-------------------------------------------
         * OpenConsolePort()
         * 
         * Opens the Console port
         * 
         * Initialized Input buffer message fields.
         * 
         * Attaches consolePortDataReceived method to consolePort
         *------------------------------------------*/
        public static void OpenConsolePort()
        {
            // Sized by StructQueue.qRecordWidth; consolePortDataReceived clears and reuses this
            // array for every message.
            qS.byteArray = new byte[StructQueue.qRecordWidth];

            // Checking IsOpen lets the port be opened again after CloseConsolePort.
            if (!consolePort.IsOpen)
            {
                consolePort.Open();
            }

            consolePort.DiscardInBuffer();
            consolePort.DiscardOutBuffer();
            consolePort.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(consolePortDataReceived);
        }



        public static void uploadDataFileWhole(StringBuilder uploadFileName)
        {
            // The whole file is read into DataArray in one piece and the stream is closed before
            // any console traffic starts.
            uploadFile = new FileStream(uploadFileName.ToString(), FileMode.Open, FileAccess.Read);
            uploadFileLength = (int)uploadFile.Length;
            DataArray = new byte[uploadFileLength];
            uploadFile.Read(DataArray, 0, uploadFileLength);
            uploadFile.Close();

            // Detaching the command handler keeps consolePortDataReceived from reading and framing
            // the XModem replies that arrive on the same port; it is attached again after
            // SendFileWhole returns.
            consolePort.DataReceived -= new System.IO.Ports.SerialDataReceivedEventHandler(consolePortDataReceived);
            SendLine(sbWaiting);
            
            lock (BTLock)
            {
                Program.MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbWaiting).ToString()));
            }

            // Blocks the calling thread for the 30 seconds announced in sbWaiting before the
            // transfer begins.
            Thread.Sleep(30000);

            SendLine(sbDoneWaiting);
            lock (BTLock)
            {
                Program.MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbDoneWaiting).ToString()));
            }
            SendFileWhole();
            consolePort.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(consolePortDataReceived);
        
        }






        /*-------------------------------------------
         * SendLine()
         * 
         * Appends line terminator to end of sbLineToSend
         * Converts to array of bytes using UTF8 encoding
         * Sends array of bytes over consolePort
         * 
         * NOTE:  Make sure you do NOT put in a '$' in sbLineToSend!!!!
         * It  will get interpreted as a message decode at the 
         * main site!!!
         *------------------------------------------*/
        public static void SendLine(StringBuilder sbLineToSend)
        {
            sbTemp.Clear();
            sbTemp.Append(sbLineToSend);
            sbTemp.AppendLine();
           
            Array.Clear(byteTemp, 0, byteTemp.Length);
            // Only sbTemp.Length bytes are copied and written, counting the newline added by
            // AppendLine; the rest of byteTemp stays zero from the clear above.
            Array.Copy(Encoding.UTF8.GetBytes(sbTemp.ToString()), byteTemp, sbTemp.Length);

            consolePort.Write(byteTemp, 0, sbTemp.Length);
        }


        /*-------------------------------------------
         * CloseConsolePort() 
         * 
         * Closes the Console port
         *------------------------------------------*/
        public static void CloseConsolePort()
        {
            consolePort.Close();
        }

        /*-------------------------------------------
         * consolePortDataReceived()
         * 
         * Reads all bytes from consolePort RX buffer
         * and disassembles fragmented messages and copies
         * complete messages into a StructQueue qS
         * then
         * Enqueues qS onto Program.sQueue
         * 
         * Handles IOExceptions thrown by consolePort.Read
         * 
         * Creates qS (type StructQueue.qStruct) objects from 
         * consolePortInBytes and queues them onto Program.sQueue.
         *------------------------------------------*/
        private static void consolePortDataReceived(Object sender, SerialDataReceivedEventArgs e)
        {
            consolePortBytesToRead = consolePort.BytesToRead;
            if (consolePortBytesToRead > consolePortReadBytes.Length)
            {
                consolePortBytesToRead = consolePortReadBytes.Length;
            }
            try
            {
                consolePort.Read(consolePortReadBytes, 0, consolePortBytesToRead);
            }
            catch
            {
                Debug.Print("Console Read Exception");
                consolePortBytesToRead = 0;
            }

            // Framing follows the ADuC handler's rules: bytes before '$' are overwritten, and the
            // buffer restarts after 16 bytes without '\n'.
            for (int i = 0; i < consolePortBytesToRead; ++i)
            {
                consolePortInBytes[consolePortInBytesIndex] = consolePortReadBytes[i];

                if (consolePortInBytesIndex == 0)
                {
                    if (consolePortInBytes[0] == STX)
                    {
                        consolePortInBytesIndex++;
                    }
                }
                else
                {
                    if (consolePortInBytes[consolePortInBytesIndex] == ETX)
                    {

                        Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                        // Copies consolePortInBytesIndex - 1 bytes, from the '$' up to two bytes
                        // before the '\n'; for "$AB\r\n" the index is 4, so the three bytes "$AB"
                        // are copied and the CR is left out.
                        Array.Copy(consolePortInBytes, qS.byteArray, consolePortInBytesIndex - 1);
                        qS.timeStamp = DateTime.Now;
                        // Each record is stamped with the receive time and the state machine's
                        // current state, then queued under BTLock.
                        qS.state = Program.CPFState;
                        qS.qRecordType = StructQueue.QRecordType.Console;

                         lock (BTLock)
                         {
                             Program.sQueue.Enqueue(qS);
                         }
                       
                         consolePortInBytesIndex = 0;
                         ++messageNum;

                         Array.Clear(consolePortInBytes, 0, consolePortInBytes.Length);
                         Array.Clear(consolePortReadBytes, 0, i + 1);
                    }
                    else
                    {
                        consolePortInBytesIndex++;
                        if (consolePortInBytesIndex >= consolePortInBytes.Length)
                        {
                            consolePortInBytesIndex = 0;
                            Array.Clear(consolePortInBytes, 0, consolePortInBytes.Length);
                        }
                    }
                }
            }
        }


        public static void ReceiveFileWhole()
        {
            DataMemoryStream.SetLength(0);
            // The SetLength(0) above empties the stream so a new receive does not append to an
            // earlier file.
            XModem.TerminationReasonEnum reasonCode = Modem.Receive(DataMemoryStream);

            if (reasonCode == XModem.TerminationReasonEnum.EndOfFile)
            {
                Debug.Print("LUMP FILE RECEIVE SUCCESSFUL!");
                DataArray = DataMemoryStream.ToArray();  // convert this all into the original lump file
                // XModem fills its last block with 0x1A bytes; trimming them makes DataArray match
                // the received file's own length. On failure DataArray keeps its previous
                // contents.
                DataArray = Modem.TrimPaddingBytesFromEnd(DataArray, (int)'\x1A');
            }
            else
            {
                Debug.Print("LUMP FILE RECEIVE FAILED!");
            }
        }

        public static bool SendFileWhole()
        {
            int bytesSent = 0;
            bool uploadSuccessful = false;

           bytesSent = Modem.Send(DataArray);

            // Success needs both the full byte count and an EndOfFile ending; a complete count
            // with any other termination reason is reported as a failure.
            if ((bytesSent == DataArray.Length) && (Modem.TerminationReason == XModem.TerminationReasonEnum.EndOfFile))
            {


                // The result goes out on the console and, with the EngrLogger prefix, to
                // Program.MessageQueue for logging.
                SendLine(sbFUS);
                lock (BTLock)
                {
                    Program.MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbFUS).ToString()));
                }

                uploadSuccessful = true;

            }
            else
            {
                SendLine(sbFUF);
                lock (BTLock)
                {
                    Program.MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbFUF).ToString()));
                }

                uploadSuccessful = false;

            }

            return uploadSuccessful;


        }
               




    }
}
