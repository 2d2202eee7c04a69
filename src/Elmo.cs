/*
 * Drives the bellows motor through a serial motor controller on COM2 with ASCII commands, together
 * with a valve output pin. init opens the port, hooks the receive and error handlers and stops the
 * motor, so it must run before any other call writes to the port. extendBellows closes the valve
 * and jogs at a positive velocity, and retractBellows opens it and jogs at a negative one.
 * stopMotor zeroes the velocity, disables the motor and closes the valve. The public flags
 * extending, retracting, motorStopped and valveOpen record the last command issued, not any reply
 * from the controller.
 */
using System;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using System.Text;
using System.IO.Ports;

namespace miniCPF
{
    public static class Elmo
    {
        /// <summary>
        /// The pin starts high, which is also what closeValve writes, so the valve begins closed
        /// and matches valveOpen's default of false.
        /// </summary>
        static OutputPort valve = new OutputPort(Pin.GPIO_Pin70, true);
        static SerialPort ElmoPort = new SerialPort(SerialPorts.COM2, 19200, Parity.None, 8, StopBits.One);
        public static bool valveOpen;

        static byte[] ElmoStop = Encoding.UTF8.GetBytes("ST;");
        static byte[] ElmoMotorOn = Encoding.UTF8.GetBytes("MO=1;");
        static byte[] ElmoMotorOff = Encoding.UTF8.GetBytes("MO=0;");
        static byte[] ElmoJV = Encoding.UTF8.GetBytes("JV=");
        static byte[] ElmoJV0 = Encoding.UTF8.GetBytes("JV=0;");
        static byte[] ElmoBegin = Encoding.UTF8.GetBytes("BG;");
        static byte[] ElmoVelocityMode = Encoding.UTF8.GetBytes("UM=2;");
        static byte[] semicolon = Encoding.UTF8.GetBytes(";");
        public static bool extending = false;
        public static bool retracting = false;
        static byte[] TXBytes = new byte[16];
        static int TXBytesLength = 0;
        public static bool motorStopped = false;
        static byte LF = (byte)'\n';
        static byte STX = LF;

        static byte[] portReadBytes = new byte[128];
        static int portBytesToRead = 0;
        static Object ElmoLock = new Object();
        static StringBuilder sbEventHandler = new StringBuilder(128);
        public static int init()
        {
            ElmoPort.ReadTimeout = 1000;
            ElmoPort.Open(); 
            ElmoPort.DiscardInBuffer();
            ElmoPort.DiscardOutBuffer();

            ElmoPort.DataReceived += new SerialDataReceivedEventHandler(portDataReceivedHandler);
            ElmoPort.ErrorReceived += new SerialErrorReceivedEventHandler(ElmoPort_ErrorReceived);

            stopMotor();

            return 0;
        }
        /// <summary>
        /// Math.Abs forces the sign, so -500 and 500 both send JV=500;.
        /// </summary>
        public static bool extendBellows(int jogVelocityCPS)
        {
            closeValve();
            sendJV(Math.Abs(jogVelocityCPS));
            extending = true; retracting = false;
            return true;
        }
        public static bool retractBellows(int jogVelocityCPS)
        {
            openValve();
            // The sign is always made negative, so 500 and -500 both send JV=-500;.
            sendJV(-1 * Math.Abs(jogVelocityCPS));
            retracting = true; extending = false;
            return true;
        }
        /// <summary>
        /// The valve logic is inverted: writing false opens it.
        /// </summary>
        static void openValve()
        {
            valve.Write(false);
            valveOpen = true;
        }
        static void closeValve()
        {
            valve.Write(true);
            valveOpen = false;
        }

        /// <summary>
        /// Writes MO=1; then JV=&lt;n&gt;; then BG; in that order, so for 1200 the port receives
        /// MO=1;JV=1200;BG;. DiscardOutBuffer first drops any bytes still waiting from an earlier
        /// command.
        /// </summary>
        static bool sendJV(int jogVelocityCPS)
        {
            ElmoPort.DiscardOutBuffer();
            ElmoPort.Write(ElmoMotorOn, 0, ElmoMotorOn.Length);
            ElmoPort.Write(ElmoJV, 0, ElmoJV.Length);
            Array.Clear(TXBytes, 0, TXBytes.Length);
            TXBytes = Encoding.UTF8.GetBytes(jogVelocityCPS.ToString());
            TXBytesLength = TXBytes.Length;
            ElmoPort.Write(TXBytes, 0, TXBytesLength);
            ElmoPort.Write(semicolon, 0, semicolon.Length);
            ElmoPort.Write(ElmoBegin, 0, ElmoBegin.Length);
            motorStopped = false;
            return true;
        }
        /// <summary>
        /// Sends MO=1;JV=0;BG;ST;MO=0;, so the motor is brought to zero velocity and stopped before
        /// it is disabled. It then closes the valve and clears both direction flags, and it always
        /// returns 0.
        /// </summary>
        public static int stopMotor()
        {
            ElmoPort.DiscardOutBuffer();
            ElmoPort.Write(ElmoMotorOn, 0, ElmoMotorOn.Length);
            ElmoPort.Write(ElmoJV0, 0, ElmoJV0.Length);
            ElmoPort.Write(ElmoBegin, 0, ElmoBegin.Length);
            ElmoPort.Write(ElmoStop, 0, ElmoStop.Length);
            ElmoPort.Write(ElmoMotorOff, 0, ElmoMotorOff.Length);
            closeValve();
            motorStopped = true;
            extending = false; retracting = false;
            return 0;
        }
        /// <summary>
        /// Reads whatever bytes are waiting into portReadBytes, but nothing in this class parses
        /// them, and a read failure is only printed.
        /// </summary>
        private static void portDataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            portBytesToRead = ElmoPort.BytesToRead;

            try
            {
                ElmoPort.Read(portReadBytes, 0, portBytesToRead);
            }
            catch
            {
                Debug.Print ("Elmo Port Read Exception");
            }
        }
      
        private static void ElmoPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            Debug.Print ("Elmo Port Error Received");	
        }
    }
}
