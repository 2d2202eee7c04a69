using System;
using Microsoft.SPOT;

namespace miniCPF
{
    /// <summary>
    /// Per-mission depth, platform velocity and park time for each leg. These are filled in by
    /// init.
    /// </summary>
    class MissionConfigFile
    {
        public struct DepthTable
        {
            public double depth;
            public double PV;
            public TimeSpan parkTime;
        }

        /// <summary>
        /// Two ascent legs. The last one is the surface at depth 0 with no park.
        /// </summary>
        public static DepthTable[] ascendTable = new DepthTable[2];
        /// <summary>
        /// Going by the values set below, descent velocity is negative and ascent velocity is
        /// positive.
        /// </summary>
        public static DepthTable[] descendTable = new DepthTable[1];

        /// <summary>
        /// 60 s between park samples.
        /// </summary>
        public static TimeSpan parkSamplePeriod = new TimeSpan(0, 0, 60);

        private static bool usbCable = true;

        public static void init()
        {
            // usbCable is cleared first, so only the tank-test branch below is ever applied.
            usbCable = false;


            if (usbCable) // SO TEST
            {
                /**************************
                 * Ascend Parameters
                 *************************/
                // 1st entry depth in m.
                ascendTable[0].depth = 1.0;   // was 4.0 Dominca ascend
                // 1st entry platform velocity in m/s.
                ascendTable[0].PV = 0.05;
                // 1st entry park time.
                ascendTable[0].parkTime = new TimeSpan(0, 0, 0, 20);
                // 2nd entry depth in m.
                ascendTable[1].depth = 0.0;
                // 2nd entry platform velocity in m/s.
                ascendTable[1].PV = 0.02;
                // 2nd entry park time.
                ascendTable[1].parkTime = new TimeSpan(0, 0, 0, 0);

                /**************************
                 * Descend Parameters
                 *************************/
                descendTable[0].depth = 2.0;   // was 4.0 Dominca ascend
                // Used in enterpark to set exitdescend platform velocity in m/s.
                // Positive for ascend.  Positive for descend.
                descendTable[0].PV = -0.05;
                // park time.
                descendTable[0].parkTime = new TimeSpan(0, 0, 0, 10);
            }
            else // tank test
            {

                /**************************
                 * Ascend Parameters
                 *************************/
                // 1st entry depth in m.
                ascendTable[0].depth = 4.0;   // was 4.0 Dominca ascend
                // 1st entry platform velocity in m/s.
                ascendTable[0].PV = 0.05;
                // 1st entry park time.
                ascendTable[0].parkTime = new TimeSpan(0, 0, 5, 0);
                // 2nd entry depth in m.
                ascendTable[1].depth = 0.0;
                // 2nd entry platform velocity in m/s.
                ascendTable[1].PV = 0.05;
                // 2nd entry park time.
                ascendTable[1].parkTime = new TimeSpan(0, 0, 0, 0);

                /**************************
                 * Descend Parameters
                 *************************/
                descendTable[0].depth = 7.0;   // was 4.0 Dominca ascend
                // Used in enterpark to set exitdescend platform velocity in m/s.
                // Positive for ascend.  Positive for descend.
                descendTable[0].PV = -0.05;
                // park time.
                descendTable[0].parkTime = new TimeSpan(0, 0, 5, 0);

            }

        }

    }
}
