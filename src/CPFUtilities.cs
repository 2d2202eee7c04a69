/*
 * Small helpers for the rest of the program. synchTime sets the system clock and the GHI real-time
 * clock together and marks Program.timeSynched. tick and tock form a stopwatch that shares one
 * start time, so tick must run before the tock it pairs with; tock prints the elapsed milliseconds
 * on the debug output. The three name setters fill Program's display tables so that each numeric
 * state or mode index maps to a readable name.
 */
using System;
using Microsoft.SPOT;
using System.IO.Ports;
using System.Text;
using GHI.Premium.Hardware;

using Microsoft.SPOT.Hardware;

using GHI.Premium.IO;


namespace miniCPF
{
    class CPFUtilities
    {
       
        /*-------------------------------------------
         * synchTime()
         * 
         * Synchronizes the Netduino clock to the xmout synch comment time
         *------------------------------------------*/
        private static object utilLock = new object();
         
        private static DateTime synchDateTime;
        private static DateTime tickStartTime;
        private static DateTime tockEndTime;
        private static TimeSpan timeDiff;
        private static long elapsedMilliseconds;
        static StringBuilder sb = new StringBuilder(256);
        /// <summary>
        /// Builds one DateTime from the given fields and writes it to both the running system clock
        /// and the GHI real-time clock, then sets Program.timeSynched.
        /// </summary>
        public static void synchTime(int year,int month,int day,int hour,int minute,int second)
        {
            synchDateTime = new System.DateTime(year,month,day,hour,minute,second);
            Utility.SetLocalTime(synchDateTime);

            GHI.Premium.Hardware.RealTimeClock.SetTime(synchDateTime);
            Program.timeSynched = true;
        }

        /// <summary>
        /// Stores the start instant that the next tock measures from; a later tick replaces it.
        /// </summary>
        public static void tick()
        {
            tickStartTime = System.DateTime.Now;
        }

        public static void tock()
        {
            tockEndTime = System.DateTime.Now;
            timeDiff = tockEndTime - tickStartTime;
            // Adds up the span's parts in milliseconds; for example 1 minute 2.5 seconds gives
            // 60000 + 2000 + 500 = 62500.
            elapsedMilliseconds = timeDiff.Days*24*3600*1000 + timeDiff.Hours*3600*1000 + timeDiff.Minutes*60*1000 + timeDiff.Seconds*1000 + timeDiff.Milliseconds;

            sb.Clear();
            sb.Append("Elapsed time (mSec) = ");
            sb.Append(elapsedMilliseconds.ToString());
            Microsoft.SPOT.Debug.Print(sb.ToString());
        }

        public static void setStateNames()
        {
            // Each index equals the numeric state value, so Program.sbStateNames needs at least 16
            // slots; every name is padded to 16 characters for fixed-width printing.
            Program.sbStateNames[0] = new System.Text.StringBuilder("SM Not Running  ");
            Program.sbStateNames[1] = new System.Text.StringBuilder("Run Engr Test   ");  
            Program.sbStateNames[2] = new System.Text.StringBuilder("Initialize      ");  
            Program.sbStateNames[3] = new System.Text.StringBuilder("SOSetBellows    ");  
            Program.sbStateNames[4] = new System.Text.StringBuilder("PreMissionDelay ");
            Program.sbStateNames[5] = new System.Text.StringBuilder("SurfaceOps      ");  
            Program.sbStateNames[6] = new System.Text.StringBuilder("ABSetBellows    ");   
            Program.sbStateNames[7] = new System.Text.StringBuilder("AB Retract      ");  
            Program.sbStateNames[8] = new System.Text.StringBuilder("Descend         ");  
            Program.sbStateNames[9] = new System.Text.StringBuilder("Anchor          ");  
            Program.sbStateNames[10] = new System.Text.StringBuilder("DeAnchor        ");  
            Program.sbStateNames[11] = new System.Text.StringBuilder("Ascend          ");  
            Program.sbStateNames[12] = new System.Text.StringBuilder("Surface         ");  
            Program.sbStateNames[13] = new System.Text.StringBuilder("EmergencyAscend ");  
            Program.sbStateNames[14] = new System.Text.StringBuilder("ProcessErrors   ");  
            Program.sbStateNames[15] = new System.Text.StringBuilder("Exit            ");  
        }

        public static void setVelStateNames()
        {
            // Indexes 0 to 5, so Program.VelStateNames needs at least 6 slots.
            Program.VelStateNames[0] = new System.Text.StringBuilder("none");
            Program.VelStateNames[1] = new System.Text.StringBuilder("down");
            Program.VelStateNames[2] = new System.Text.StringBuilder("downSlow");
            Program.VelStateNames[3] = new System.Text.StringBuilder("stop");
            Program.VelStateNames[4] = new System.Text.StringBuilder("upSlow");
            Program.VelStateNames[5] = new System.Text.StringBuilder("up");
        }

        public static void setMovingStateNames()
        {
            // Indexes 0 to 7, so Program.MovingStateNames needs at least 8 slots.
            Program.MovingStateNames[0] = new System.Text.StringBuilder("none");
            Program.MovingStateNames[1] = new System.Text.StringBuilder("transit");
            Program.MovingStateNames[2] = new System.Text.StringBuilder("enterPark");
            Program.MovingStateNames[3] = new System.Text.StringBuilder("parked");
            Program.MovingStateNames[4] = new System.Text.StringBuilder("leavePark");
            Program.MovingStateNames[5] = new System.Text.StringBuilder("sample");
            Program.MovingStateNames[6] = new System.Text.StringBuilder("exitDescend");
            Program.MovingStateNames[7] = new System.Text.StringBuilder("exitAscend");
        }
      
    }
}
