using System;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using GHI.Premium.Hardware;
using System.IO.Ports;

namespace miniCPF
{
    /// <summary>
    /// Compile-time constants. A const is copied into each use, so a change takes effect only after
    /// rebuilding.
    /// </summary>
    class configFile
    {

        /***************************************************************
         * SamplePeriods for sensors
         * Value in milliseconds
         *
         **************************************************************/
        public const int DGHSamplePeriod = 1000;   // was 1000
        /// <summary>
        /// Sample periods are in milliseconds, so 1000 means once per second.
        /// </summary>
        public const int SBE41SamplePeriod = 1000;  // was 1000
        public const double maxPressure = 20.0;  // Max Pressure allowable in psiA
        public const int MTSSamplePeriod = 1000;   // was 1000
        public const int SMSleepPeriod = 1000;  // sleep period for SM polling.

        /***************************************************************
         * Integer values below are only used for setting up PID gains in nK.
         * PID values converted back into doubles in the
         * PID controller.  
         **************************************************************/


    // PLATFORM VELOCITY PID===============================
    //
    //   K  = gain that multiplies err (needs greater gains for slower sample rates
    //   Ti = integral time =1e6 for zero contribution to introduced phase, 50000 for good step input response
    //   Td = derivative time <=0.199 give better results due to additional FIR1 AA filter included
    //   Tf = FIR1 derivative filter time
    //   Tt = antiwindup-reset time constant
    //   B  = err gain  1 is optimal
    //      
    //   err = B*ysp - y
    //   v = P + I + D where P = K*err, I = Ki*err, D = Kd*yfilt
    //       yfilt = y(k)-y(k-1) then FIR1 filtered
    // --------------------------------------------------------------------

        public const double KPlatVel  = 80.0;  // gain in Volts/(m/s)
        /// <summary>
        /// With K = 80 and COUNTSperREV 2000, a 0.01 m/s error alone gives u = 0.8, which is 1600
        /// counts/s.
        /// </summary>
        public const double TiPlatVel = 50000.0;   // Cancel out the IPA 
        public const double TdPlatVel = 10.1;  // was 0.2 s
        public const double TfPlatVel = 1.59;  // was 2  sampled at 1 sec
        public const double TtPlatVel = 100.0;  // s 
        public const double BPlatVel  = 1.0;
        /// <summary>
        /// Clamp limits on the loop output. At ±50 the bellows command is ±100000 counts/s.
        /// </summary>
        public const double uLowPlatVel  = -50.0; // Volts max extension
        public const double uHighPlatVel = 50.0;  // Volts max contraction
        /// <summary>
        /// The loop step in seconds, matching the 1000 ms sample periods above.
        /// </summary>
        public const double hPlatVel     = 1.0;   // PID sample rate period in s

        // =====================================================================

        // DEPTH PID================================
        // 
        //   K  = gain that multiplies err (needs greater gains for slower sample rates
        //   Ti = integral time =1e6 for zero contribution to introduced phase
        //   Td = derivative time
        //   Tf = FIR1 derivative filter time = 2 s typical 600 sec maximum
        //   Tt = antiwindup-reset time constant
        //   B  = err gain  1 is optimal
        //      
        //   err = B*ysp - y
        //   v = P + I + D where P = K*err, I = Ki*err, D = Kd*yfilt
        //       yfilt = y(k)-y(k-1) then FIR1 filtered
        //
        // moved to configuration when amount of data exceeds 64 bytes
        public const double KDepth = 0.6;  //0.6 works was 10s 
        /// <summary>
        /// With K = 0.6, a 1 m depth error alone gives u = 0.6, which is 1200 counts/s.
        /// </summary>
        public const double TiDepth = 1.0e6;
        public const double TdDepth = 0.2; // was 0.2
        public const double TfDepth = 2.0;   // was 2
        public const double TtDepth = 1.0e6;
        public const double BDepth = 1.0;
        public const double uLowDepth = -50.0;    // Volts extension
        public const double uHighDepth = 50.0;    // Volts contraction
        public const double hDepth = 1.0;  // PID execution rate in s

        // ================================================

        public const double COUNTSperREV = 2000.0;
        // ABSetBellows Command and Thresholds. aka ABSB
        // Bellows setting is at bottom (> max bellows) 
        //   Pull bellows into AB at high velocity
        // similar to surface set bellows, but in AB
        public const double ABSetBellowsPosition = 72.4;   // was 110.0 in mm
        /// <summary>
        /// Jog velocities here are in counts per second.
        /// </summary>
        public const int    ABSetBellowsJV       = 20000;  // was 20000 in counts/sec
        public const int    ABRetractJV          = 1000;
        public const double ABVelocityThreshold  = -0.02;	// was 0.02 normally usually -0.02
        public const double ABDepthThreshold     = 0.1;     // 0.2794 m == 0.9166 ft	 
        /// <summary>
        /// Must be non-zero, because ADuC takes messageNum modulo this value. With 15, one frame in
        /// every fifteen is queued.
        /// </summary>
        public const int    aducEnqueueDecimator = 15;

        // ADuC2320 12 bit A/D constants
        public const double aducCH1Scale = 55.646;    // gain for 12 bit to Volt conversion, adjusted for half-scale before transmitting
        public const double aducCH1Offset = -11.525;  // 1/2 volt offset added

        // CN0254 Carrier Constants 

        public const double minBatteryBusVolts = 28.0;
       
        // ExtraCTD carrier CN0254 A/D Conversion constants
        public const double cn0254CH0Scale = 22.8125;
        public const double cn0254CH0Offset = -2.28125;

        public const double cn0254CH1Scale = 9.304;
        public const double cn0254CH1Offset = -1.734;

        public const double cn0254CH2Scale = 1.6956;
        public const double cn0254CH2Offset = -0.0794;

        public const double cn0254CH3Scale = 2.5;
        public const double cn0254CH3Offset = 0.0;

        public const double cn0254CH4Scale = 2.5;
        public const double cn0254CH4Offset = 0.0;



        // END ExtraCTD carrier CN0254 A/D Conversion constants


        // EmergencyAscend Command
        public const int    EAJV = 40000;  // was 40000 in counts/sec
        public const double bellowsEAPosition   = 100.0;   // in mm from park and EA commands
        
        /************************************************************
         * pressureFilter state machine
         * Subscribes to DGHPressureFilteredEvent
         * 
         * Used in stateAnchor and stateSurface to determine if
         * no more suction can be applied to the mooring plate.  
         * Inferred from pressureSurface[n] < const surfacePressure
         * for all 9 samples in {n}, a Debug.Print will appear on 
         * the DebugTerminal ("Surface Pressure == pressureFilter.value")
         * **********************************************************/
        public const double surfacePressure = 0.35;  // in psiA.  Offset is 0.25 psiA




        /****************************************************************
         * Used in SOSetBellows and ABSetBellows and Emergency ascent 
         * 
         * Used to determine if Netduino can't 
         * pull bellows into a fully retracted position
         * in the allowed SetBellowsTimeout provided.
         * 
         * minBellowsPosition is the lower limits to 
         * add a user-interface-program-alarm indicting 
         * removal of nose cone
         * 
         * maxBellowsPosition is the upper limit to 
         * indicate that something is holding the 
         * bellows (unintentionally) out to its travel range
         * 
         * Hardware limits on bellows to be no less than 67.3 mm
         * 58.3 is the nose fairing length so it is supposed
         * to bottom out on the mooring plate in SO.
         ***************************************************************/
        public const double minBellowsPosition = 68.0;    // mm and in screen coordinates
        /// <summary>
        /// Positions outside 68 to 110 mm are the alarm limits described above.
        /// </summary>
        public const double maxBellowsPosition = 110.0;


        // SOSetBellows command and related thresholds.
        public const double SOSetBellowsPosition = 77.0; // was 81.0 mm   This was done as a failsafe
        /// <summary>
        /// Counts per second, the same units as the other JV values.
        /// </summary>
        public const int    SOSetBellowsJV       = 40000; // PlatVel2 in counts/sec was 40000

        // Anchor state definitions
        // ================================================
         // was 10, 
         // lesson learned. 
         //    10 not sufficient to overcome adhesion to mooring plate, in Mobile
         //    15 PSI max torque on shaft is reached
         //    20 psiA.  
         //    in 20 psia,  to much spin at final descend improved it,
         //    but suction then removed during nosecone retraction.
         //    

        // This is the limit which may be lowered based
        // in operations at Hawaii.
    
        public const double anchorPressureMinimum = 10.0;    // was 20.0 in psiA
        /// <summary>
        /// Counts per second.
        /// </summary>
        public const int    trimCPS = 1000;  //in counts/sec seats plate down for sealing and removal of descent spin

        /************************************************************ 
         * Used in StateDeAnchor to determine if
         * plate was removed from the mooring plate in a given interval.
         * If platVel < deAnchorVelocityThreshold, Debug.Print("Descend)
         *************************************************************/
	    public const double deanchorVelocityThreshold = 0.02;

        // Other deAnchorvalues 
        public const int    deanchorJV                = 10000; // seat plate into retract position, PlatVel2 in counts/sec was 10000.

        // OB sets the value 0f velocity outside of barycenter during enterpark 
        // in meters
        public const double OB = 2.0;

        // IB sets the value of velocity within barycenter during entering park 
        // in meters
        public const double IB = 0.75;  // higher values will cause a delay entering EnterPark

        // approach velocity in m/s is an approach to the OB 
        // about 75 seconds for speed of 1 cm/sec
        public const double approachVel = 0.01;



        /// <summary>
        /// TimeSpan(h, m, s). For example, (0, 20, 0) is 20 min and (1, 20, 0) is 1 h 20 min.
        /// </summary>
        public static readonly TimeSpan RunEngrTestTimeout = new TimeSpan(0, 20, 0);
        public static readonly TimeSpan preMissionDelayTimeout = new TimeSpan(0, 0, 15);
        public static readonly TimeSpan SOSetBellowsTimeout = new TimeSpan(0, 20, 0);
        public static readonly TimeSpan surfaceOpsTimeout = new TimeSpan(0, 5, 0);
        public static readonly TimeSpan ABSetBellowsTimeout = new TimeSpan(0, 20, 0);
        public static readonly TimeSpan ABRetractTimeout = new TimeSpan(0, 20, 0);
        public static readonly TimeSpan descendTimeout = new TimeSpan(1, 20, 0);
        public static readonly TimeSpan anchorTimeout = new TimeSpan(0, 10, 0);
        public static readonly TimeSpan deAnchorTimeout = new TimeSpan(0, 5, 0);
        /// <summary>
        /// Static readonly fields initialise in textual order. descendTimeout must stay above this
        /// line, or ascendTimeout would read a zero TimeSpan.
        /// </summary>
        public static readonly TimeSpan ascendTimeout = descendTimeout;


        /******************************************************
         * timeoutDefaultPeriod
         * 
         * Used in every state if the corresponding timeout exception
         * is to be enqueued if the CPFControlState takes too long.
         * 
         *****************************************************/

        public static readonly TimeSpan timeoutDefaultPeriod = new TimeSpan(0, 0, 10);


        /// <summary>
        /// TimeSpan(d, h, m, s), so this is 15 minutes. It is not readonly, so code can change it
        /// at run time.
        /// </summary>
        public static TimeSpan EASendPeriod = new TimeSpan(0, 0, 15, 0);

    }
}
