/*
 * Runs a float mission as a polled state machine. Main starts the devices, then loops through
 * CPFStates: bellows setup at the surface, surface operations, autoballast, a descent through
 * MissionConfigFile.descendTable, then an ascent through ascendTable, and back to Initialize for
 * the next profile. Each pass runs one step of the current state, then drains sQueue in
 * processStructQ, then logs a status line. processStructQ turns sensor and console records into
 * the shared pressure, bellows and battery values, steps whichever PID the active state enabled,
 * and can force EmergencyAscend or Anchor. The timer callbacks only raise stateTimedout or queue
 * records, so their effects appear at the main loop's next pass.
 */
using System;
using System.Threading;
using System.Text;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using GHI.Premium.System;
using GHI.Premium.Hardware;
using GHI.Premium.IO;
using System.IO.Ports;
using Error = Microsoft.SPOT.Debug;

namespace miniCPF
{
    /// <summary>
    /// All members are static. The main loop thread and two timer callbacks share them. Locks guard
    /// only the queue operations; the flags set by the callbacks are read without a lock.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Outer mission states. Each value indexes sbStateNames, whose length is lastState + 1
        /// (17) so that lastState also has a slot. A new state added before lastState keeps that
        /// sizing correct.
        /// </summary>
        public enum CPFStates
        {
            NotRunning,
            RunEngrTest,
            Initialize,
            SurfaceOpsSetBellows,
            PreMissionDelay,
            SurfaceOps,
            AutoballastSetBellows,
            AutoballastRetract,
            Descend,
            Anchor,
            DeAnchor,
            Ascend,
            Surface,
            EmergencyAscend,
            ProcessErrors,
            Exit,
            lastState
        }
        /// <summary>
        /// Bench tests run by the RunEngrTest state. firstEngrTest marks the first pass of a test
        /// so its start command is issued once; later passes only time the test's legs.
        /// </summary>
        enum EngrTests
        {
            none,
            noOps,
            runBellows,
            cycleBellows,
            stepBellows,
            holdDepth,
            readOptode,
            exitProgram
        }
        /// <summary>
        /// The selected test. It is reassigned at the top of every RunEngrTest pass, before the
        /// switch reads it.
        /// </summary>
        private static EngrTests engrTest = EngrTests.none;
        /// <summary>
        /// Leg length for cycleBellows and stepBellows. A leg ends once machine time since
        /// engrTestStartTime reaches 30 s.
        /// </summary>
        private static TimeSpan engrTestCyclePeriod = new TimeSpan(0, 0, 30);
        private static bool firstEngrTest = true;
        private static bool engrTestExtend = true;
        private static int engrTestSpeed = 0;
        private static TimeSpan engrTestStartTime;
        /// <summary>
        /// Velocity targets used inside Descend and Ascend. The value none leaves PVSetPoint as it
        /// was. The values 0 to 5 index VelStateNames.
        /// </summary>
        public enum VelStates { none, down, downSlow, stop, upSlow, up }
        /// <summary>
        /// Park and sampling sub-state inside Descend and Ascend. The values 0 to 7 index
        /// MovingStateNames in writeSystemStateMessage.
        /// </summary>
        public enum MovingStates { none, transit, enterPark, parked, leavePark, sample, exitDescend, exitAscend }
        /// <summary>
        /// The callback only sets stateTimedout. The constructor's due time and period of 1,000,000
        /// ms are replaced by Change before the loop starts. Each transition that needs a deadline
        /// calls Change(timeout, timeoutDefaultPeriod), which restarts the count. Because a period
        /// is given, the flag is raised again every timeoutDefaultPeriod while a state lingers.
        /// </summary>
        private static Timer CPFStateTimer = new Timer(new TimerCallback(CPFStateTimerCallback), null, 1000000, 1000000);

        public static CPFStates CPFState = CPFStates.NotRunning;
        public static VelStates VelState = VelStates.none;
        public static MovingStates MovingState = MovingStates.none;

        public static bool timeSynched = false;
        private static bool telemetryDone = false;
        private static bool missionRun = true;
        /// <summary>
        /// Written by the timer thread and polled by the main loop. Each transition clears it, so a
        /// timeout counts only against the state that was running when it fired.
        /// </summary>
        private static bool stateTimedout = false;

        /// <summary>
        /// True means the current state has not yet run its entry block. Code that changes CPFState
        /// sets it true, and basicStateEntry sets it false. An entry block guarded by this flag
        /// therefore runs once per visit.
        /// </summary>
        private static bool stateEntry = true;
        public static bool hitBottom = false;
        private static bool surfaceOpsGo = false;
        private static bool parked = false;
        private static bool EAOnSurface = false;
        /// <summary>
        /// Read by processStructQ on each pressure record to decide which PID to step. States set
        /// these two flags; basicStateEntry and every safety trip clear both.
        /// </summary>
        private static bool runPVPID = false;
        private static bool runDepthPID = false;
        private static bool descendToFirstAscend = false;
        private static bool uploadEngrFile = false;
        /// <summary>
        /// Bellows position captured when Anchor is entered.
        /// </summary>
        private static double initialAnchorBP = 0.0d;

        /// <summary>
        /// Machine-time marks for the current park: when it started and when instruments were last
        /// sampled. enterPark sets both to the same instant.
        /// </summary>
        private static TimeSpan mtParkStartTime;
        private static TimeSpan lastParkSampleTime;
        private static TimeSpan mtTimeNow;
        private static TimeSpan timeDiff;
        private static TimeSpan EALastSendTime;
        /// <summary>
        /// Park duration of the active table entry. Zero marks a point where the float samples once
        /// and moves on instead of parking.
        /// </summary>
        private static TimeSpan parkTime;
        private static BuoyancyControl.PIDLogValues pidLogValues;
        /// <summary>
        /// Latest outputs of DGH.LPFPressure. Only DGH records refresh them. They are also read by
        /// the SBE41 branch and by DeAnchor's velocity test.
        /// </summary>
        private static DGH.LPFResults lpfResults;
        private static DateTime timeNow;

        private static byte[] dequeueMessage = new byte[256];
        /// <summary>
        /// Byte messages queued under programLock. In this class only the park-exit notice is
        /// queued here.
        /// </summary>
        public static ByteQueue MessageQueue = new ByteQueue();
        /// <summary>
        /// Sensor, ADC-timer and console records. processStructQ consumes them in order on the main
        /// loop thread.
        /// </summary>
        public static StructQueue sQueue = new StructQueue();
        /// <summary>
        /// Reused holder for the record currently being handled.
        /// </summary>
        private static StructQueue.qStruct qStructure = new StructQueue.qStruct();
        /// <summary>
        /// Starts as NaN. Until the first DGH or SBE41 record arrives, every pressure comparison in
        /// the states is false.
        /// </summary>
        private static double pressure = Double.NaN;
        private static double[] ADuCVolts = new double[12];
        /// <summary>
        /// Written by both MTS and CN0254 records, so the states see whichever was handled last. It
        /// is NaN until then.
        /// </summary>
        public static double bellowsPosition = Double.NaN;
        public static double batteryBusVolts = Double.NaN; // voltage at the input/output of the 4 batteries =(A2D_3)
        public static double batteryBusAmps = Double.NaN; // battery discharge current, scaled from current switching board =(A2D_4)
        public static double amps12V = Double.NaN; // =(A2D_5)
        public static double amps33V = Double.NaN; // =(A2D_6)
        private static double[] CN0254Volts = new double[8];

        private static readonly StringBuilder SBE41Header = new StringBuilder("SBE41 Message");
        private static readonly StringBuilder ADuCHeader = new StringBuilder("ADuC Message");

        private static double PVSetPoint = 0.0d; // setpoint for platform vel PID loop
        private static readonly StringBuilder velPIDHeader = new StringBuilder("Vel PID Values");
        private static double DepthSetPoint = 0.0d; // setpoint for depth PID loop
        private static readonly StringBuilder depthPIDHeader = new StringBuilder("Depth PID Values");
        /// <summary>
        /// Inner and outer band half-widths around DepthSetPoint, used by Descend and Ascend. Those
        /// states reload them from configFile while a table entry is active, and Ascend sets both
        /// to zero at its last entry.
        /// </summary>
        private static double IB = configFile.IB;
        private static double OB = configFile.OB;

        /// <summary>
        /// Index into the active descend or ascend table. It is -1 until Initialize sets it to 0.
        /// It may reach the table length after the last entry, and the states then read entry
        /// Length - 1.
        /// </summary>
        public static int depthTableNum = -1;
        /// <summary>
        /// Counts passes through Initialize. The value 1 marks the first profile, which is routed
        /// through PreMissionDelay and is the only profile allowed to leave SurfaceOps on a
        /// timeout.
        /// </summary>
        private static int profileNum = 0;
        private static object programLock = new object(); // Monitor lock for shared variables
        /// <summary>
        /// Scratch builder for park and status lines. It is used only on the main loop thread.
        /// </summary>
        private static StringBuilder sbTemp = new StringBuilder(256);

        /// <summary>
        /// One name per CPFStates value, including lastState. CPFUtilities.setStateNames fills it
        /// at startup.
        /// </summary>
        public static StringBuilder[] sbStateNames = new StringBuilder[(int)CPFStates.lastState + 1];
        /// <summary>
        /// Six and eight slots match the VelStates and MovingStates enum counts used as indexes in
        /// writeSystemStateMessage.
        /// </summary>
        public static StringBuilder[] VelStateNames = new StringBuilder[6];
        public static StringBuilder[] MovingStateNames = new StringBuilder[8];

        //Holder for Console Message to avoid allocations
        private static readonly StringBuilder sbPMQ = new StringBuilder(256);
        private static readonly StringBuilder sbConsoleCommand = new StringBuilder(32); // this is a holder StringBuilder for the Console command Received from Surface
        private static readonly StringBuilder consoleCommandNONE = new StringBuilder("NONE");
        //Holder comment for state entry
        private static readonly StringBuilder sbStateEntry = new StringBuilder("State Entry");
        private static readonly StringBuilder sbStateExit = new StringBuilder("Normal state exit");
        private static readonly StringBuilder sbStateTimedout = new StringBuilder("State timed out, exiting state");
        private static readonly StringBuilder emergencyAscendComment = new StringBuilder("Max Pressure Detected, Emergency Ascend");
        private static readonly StringBuilder surfaceOpsWaitLine = new StringBuilder("Waiting for Console Command\r\n");
        private static readonly StringBuilder lastFileName = new StringBuilder(128);

        /// <summary>
        /// Fixed messages passed to EngrLogger.getPrefix for the comment column of the log, or
        /// queued as notices.
        /// </summary>
        public static readonly StringBuilder UDF = new StringBuilder("Uploading Data File");
        public static readonly StringBuilder WFCC = new StringBuilder("Waiting for Console Command");
        public static readonly StringBuilder BBVError = new StringBuilder("Battery Bus Voltage below threshold, beginning Emergency Ascend");
        public static readonly StringBuilder BPError = new StringBuilder("Bellows position exceeds limits, beginning Emergency Ascend");
        public static readonly StringBuilder EPP = new StringBuilder("Exiting Park Period");
        public static readonly StringBuilder DepthError = new StringBuilder("Current depth exceeds max pressure, beginning Emergency Ascend");
        public static readonly StringBuilder BottomDetect = new StringBuilder("Bottom detected based on pressure variance value");
        public static readonly StringBuilder TimerNull = new StringBuilder("Surface Ops set state timer null after first profile");

        /// <summary>
        /// Every sensor and PID record log in processStructQ requires verbosityLevel &gt; 2, so at
        /// 3 all of them are written.
        /// </summary>
        private static int verbosityLevel = 3; // 1 Messages, 2 Timestamps, 3 DATA, 4 ENGR
        private static readonly StringBuilder CN0254Header = new StringBuilder("CN0254 Message");
        private static readonly StringBuilder MTSHeader = new StringBuilder("MTS Message");
        private static readonly StringBuilder DGHHeader = new StringBuilder("DGH Message");
        /// <summary>
        /// Shared buffer for encoded log records. Each logging step zero-fills it before copying,
        /// so a record must encode to at most 512 bytes, and the bytes after it are zeros.
        /// </summary>
        private static byte[] returnedByteArray = new byte[512];
        private static StringBuilder returnedSB = new StringBuilder(512);

        /// <summary>
        /// One record object reused for every ADC tick. Only its timestamp and state are refreshed.
        /// The CN0254 branch does not read its byte array and does the actual scan when the record
        /// is dequeued.
        /// </summary>
        private static StructQueue.qStruct ADCQStruct = new StructQueue.qStruct() { byteArray = new byte[StructQueue.qRecordWidth], qRecordType = StructQueue.QRecordType.CN0254 };
        /// <summary>
        /// Guards the enqueue in ADCTimerCallback.
        /// </summary>
        private static object ADCTimerLock = new object();
        private static Timer ADCTimer;

        private static StringBuilder consoleCommandComment = new StringBuilder();

        /// <summary>
        /// The startup order matters. The clock is set first so log stamps use wall-clock time. The
        /// name tables are filled before any status line needs them. The logger and drivers are
        /// initialized before the ADC timer begins queuing CN0254 records, and the 3 s sleep lets
        /// them settle before the loop starts.
        /// </summary>
        public static void Main()
        {
            // Sets the system clock from RealTimeClock, so DateTime.Now in log prefixes matches
            // it.
            Utility.SetLocalTime(RealTimeClock.GetTime());
            CPFUtilities.setStateNames();
            CPFUtilities.setMovingStateNames();
            CPFUtilities.setVelStateNames();
            BTConsole.OpenConsolePort();
            CPFState = CPFStates.NotRunning;
            sbTemp.Clear();
            sbTemp.Append("Program Started");
            for (int i = 0; i < 10; i++) Debug.Print("Be sure to uncomment bellows position test");
            MissionConfigFile.init(); // init the mission parameters
            EngrLogger.init(); // Init the Data Logger
            SBQue.init(); // Init the global queue for the BT Console
            Elmo.init(); // Init the Elmo motor controller.
            DGH.init(); // Init the Druck pressure sensor
            MTS.init(); // Init the MTS
            // First tick after 500 ms, then one tick every 1000 ms. Each tick queues a CN0254
            // record for processStructQ.
            ADCTimer = new Timer(new TimerCallback(ADCTimerCallback), null, 500, 1000); // Start the CN0254 ADC sampling
            // begin mission execution
            Thread.Sleep(3000); // let things startup

            #region MAIN_LOOP
            // Arms the state timer before the loop. Initialize, the first state to run, replaces
            // this timeout with SOSetBellowsTimeout on its single pass.
            CPFStateTimer.Change(configFile.RunEngrTestTimeout, configFile.timeoutDefaultPeriod);
            CPFState = CPFStates.Initialize;
            // Each pass runs one step of the current state, drains sQueue (which may itself change
            // CPFState), writes a status line and sleeps. The loop ends after the pass in which
            // Exit clears missionRun.
            while (missionRun)
            {
                switch (CPFState)
                {
                    // Engineering test state. The entry block stops the motor and resets
                    // firstEngrTest, so the chosen test issues its start command on this same
                    // pass.
                    case CPFStates.RunEngrTest:
                        if (stateEntry)
                        {
                            basicStateEntry();
                            firstEngrTest = true;
                        }
                        engrTest = EngrTests.stepBellows;
                        engrTest = EngrTests.runBellows;
                        engrTest = EngrTests.readOptode;
                        switch (engrTest) 
                        { 
                            // Ends testing: the motor stops and the loop returns to Initialize
                            // with a fresh entry, so a new profile begins.
                            case EngrTests.none:    
                                Elmo.stopMotor();                     
                                stateEntry = true;
                                stateTimedout = false;
                                CPFState = CPFStates.Initialize;
                                EngrLogger.qWriter(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateExit).ToString()));
                                break;
                            // Holds still with both PID loops off until the state timer expires.
                            case EngrTests.noOps :
                                Elmo.stopMotor();
                                runPVPID = false;
                                runDepthPID = false;
                                break;
                            // Issues one retract at speed 10000 on the first pass, then leaves the
                            // motor running until the timer expires.
                            case EngrTests.runBellows :
                                if (firstEngrTest)
			                    {
				                    engrTestSpeed = 10000;
                                    Elmo.retractBellows(engrTestSpeed);
				                    firstEngrTest = false;
                                }
                                break;
                            // Alternates direction every engrTestCyclePeriod at speed 5000:
                            // retract at t = 0, extend at t = 30 s, retract at t = 60 s, and so
                            // on. engrTestExtend holds the direction of the current leg.
                            case EngrTests.cycleBellows:
			                    if (firstEngrTest)
			                    {
                                    engrTestSpeed = 5000;
				                    engrTestStartTime = Utility.GetMachineTime();
				                    engrTestExtend = false;
                                    Elmo.retractBellows(engrTestSpeed);
				                    Debug.Print("Cycle Bellows: Retract");
				                    firstEngrTest = false;
			                    }
			                    // The leg restarts from the moment it switches, not from the
			                    // planned boundary, so a late pass delays all later legs.
			                    if (Utility.GetMachineTime() - engrTestStartTime >= engrTestCyclePeriod)
			                    {	
				                    engrTestExtend = !engrTestExtend;
				                    if (engrTestExtend)
				                    {
					                    engrTestStartTime = Utility.GetMachineTime();
					                    Elmo.extendBellows(engrTestSpeed);
                                        Debug.Print("Cycle Bellows: Extend");
				                    }
				                    else
				                    {
					                    engrTestStartTime = Utility.GetMachineTime();
					                    Elmo.retractBellows(engrTestSpeed);
					                    Debug.Print("Cycle Bellows: Retract");
                                    }
			                    }
			                    break;
                            // Extends at speed 20000 for one period, stops for the next period,
                            // then extends again.
                            case EngrTests.stepBellows: 
                                if (firstEngrTest)
			                    {
				                    engrTestSpeed = 20000;
				                    engrTestStartTime = Utility.GetMachineTime();
				                    engrTestExtend = true;
				                    Elmo.extendBellows(engrTestSpeed);
				                    firstEngrTest = false;
			                    }
			                    if (Utility.GetMachineTime() - engrTestStartTime >= engrTestCyclePeriod)
			                    {
				                    // The next step is chosen from the motor's own extending flag,
				                    // not from engrTestExtend.
				                    if (Elmo.extending)
					                {
						                Elmo.stopMotor();
						                engrTestStartTime = Utility.GetMachineTime();
					                }
					                else
					                {
						                Elmo.extendBellows(engrTestSpeed);
						                engrTestStartTime = Utility.GetMachineTime();
					                }
			                    }
			                    break;
                            // Runs only the depth PID toward a set point of 2. processStructQ
                            // steps it each time a pressure record arrives.
                            case EngrTests.holdDepth:
                                DepthSetPoint = 2d;
                                runPVPID = false;
                                runDepthPID = true;
			                    break;
                            // Stops the motor and moves to Exit, which ends the main loop.
                            case EngrTests.exitProgram :
                                Elmo.stopMotor();
                                stateEntry = true;
                                stateTimedout = false;
                                CPFState = CPFStates.Exit;
                                break;
                        }
                        // On timeout the motor stops and the loop returns to Initialize, whatever
                        // test was running.
                        if (stateTimedout)
                        {
                            Elmo.stopMotor();
                            stateEntry = true;
                            stateTimedout = false;
                            EngrLogger.qWriter(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateTimedout).ToString()));
                            CPFState = CPFStates.Initialize;
                        }
                        break;
                    // Runs in a single pass with no entry check. It counts the profile, resets the
                    // table index and the console command, and arms the timer for
                    // SurfaceOpsSetBellows. Setting stateEntry true lets that next state run its
                    // own entry.
                    case CPFStates.Initialize:
                        basicStateEntry();
                        // The first pass through Initialize makes this 1.
                        profileNum++;
                        depthTableNum = 0;                  
                        sbConsoleCommand.Clear();
                        sbConsoleCommand.Append("NONE");
                        stateEntry = true;
                        EngrLogger.qWriter(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateExit).ToString()));
                        CPFStateTimer.Change(configFile.SOSetBellowsTimeout, configFile.timeoutDefaultPeriod);
                        CPFState = CPFStates.SurfaceOpsSetBellows;
                        break;
                    case CPFStates.SurfaceOpsSetBellows:
                        if (stateEntry)
                        {
                            basicStateEntry();
                        }
                        // Drives the bellows into the band from 76.5 to 77.5: retract above it,
                        // extend below it, stop inside it. The Elmo direction checks avoid
                        // reissuing a command that is already running. While bellowsPosition is
                        // NaN both tests fail, and the else branch treats that as in band.
                        if (bellowsPosition > 77.5)
                        {
                            if (!Elmo.retracting)
                            {
                                Elmo.retractBellows(configFile.SOSetBellowsJV);
                            }
                        }
                        else if (bellowsPosition < 76.5)
                        {
                            if (!Elmo.extending)
                            {
                                Elmo.extendBellows(configFile.SOSetBellowsJV);
                            }
                        }
                        else
                        {
                            Elmo.stopMotor();
                            stateEntry = true;
                            EngrLogger.qWriter(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateExit).ToString()));
                            // Only the first profile waits in PreMissionDelay; later profiles go
                            // straight to SurfaceOps.
                            if (profileNum == 1)
                            {
                                CPFStateTimer.Change(configFile.preMissionDelayTimeout, configFile.timeoutDefaultPeriod);
                                CPFState = CPFStates.PreMissionDelay;
                            }
                            else
                            {
                                CPFStateTimer.Change(configFile.surfaceOpsTimeout, configFile.timeoutDefaultPeriod);
                                CPFState = CPFStates.SurfaceOps;
                            }
                            stateTimedout = false;
                        }
                        // On timeout the bellows stays wherever it stopped and the mission moves
                        // to SurfaceOps. This skips PreMissionDelay even on the first profile.
                        if (stateTimedout)
                        {
                            Elmo.stopMotor();
                            stateEntry = true;
                            stateTimedout = false;
                            EngrLogger.qWriter(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateTimedout).ToString()));
                            CPFStateTimer.Change(configFile.surfaceOpsTimeout, configFile.timeoutDefaultPeriod);
                            CPFState = CPFStates.SurfaceOps;
                        }
                        break;
                    // Waits for preMissionDelayTimeout unless a GO console command arrives first.
                    case CPFStates.PreMissionDelay:
                        if (stateEntry)
                        {
                            basicStateEntry();
                        }
                        // surfaceOpsGo is not cleared here. SurfaceOps therefore sees it still set
                        // on its first pass and moves on at once.
                        if (surfaceOpsGo)
                        {
                            stateEntry = true;
                            stateTimedout = false;
                            EngrLogger.qWriter(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateExit).ToString()));
                            CPFStateTimer.Change(configFile.surfaceOpsTimeout, configFile.timeoutDefaultPeriod);
                            CPFState = CPFStates.SurfaceOps;
                        }
                        // Both exits lead to SurfaceOps with surfaceOpsTimeout armed, so a GO only
                        // shortens the wait.
                        if (stateTimedout)
                        {
                            // Policy choice. Continue with mission
                            stateEntry = true;
                            stateTimedout = false;
                            EngrLogger.qWriter(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateTimedout).ToString()));
                            CPFStateTimer.Change(configFile.surfaceOpsTimeout, configFile.timeoutDefaultPeriod);
                            CPFState = CPFStates.SurfaceOps;
                        }
                        break;
                    // Surface operations. An upload runs if one was requested, and the state
                    // leaves when its conditions are met.
                    case CPFStates.SurfaceOps:
                        if (stateEntry)
                        {
                            basicStateEntry();
                        }
                        // Set by the UPENGR console command. The request is served here, once, on
                        // the next SurfaceOps pass.
                        if (uploadEngrFile)
                        {
                            // The name is captured before closeFile and openFile, so the upload
                            // names the file that was being written and logging continues in the
                            // reopened file.
                            lastFileName.Clear();
                            lastFileName.Append(EngrLogger.fileName);
                            EngrLogger.closeFile();
                            EngrLogger.openFile();
                            EngrLogger.qWriter(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(UDF).ToString()));
                            BTConsole.uploadDataFileWhole(lastFileName);
                            uploadEngrFile = false;
                        }
                        // && binds tighter than ||, so this reads (timeSynched and telemetryDone)
                        // or surfaceOpsGo. All three flags are cleared so the next surface period
                        // starts fresh.
                        if (timeSynched && telemetryDone || surfaceOpsGo)
                        {
                            timeSynched = false;
                            telemetryDone = false;
                            surfaceOpsGo = false;
                            stateEntry = true;
                            stateTimedout = false;
                            EngrLogger.qWriter(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateExit).ToString()));
                            CPFStateTimer.Change(configFile.ABSetBellowsTimeout, configFile.timeoutDefaultPeriod);
                            CPFState = CPFStates.AutoballastSetBellows;
                        }
                        if (stateTimedout)
                        {
                            // Only the first profile advances on a timeout. From the second
                            // profile on, SurfaceOps stays until the condition above holds, and
                            // stateTimedout simply stays set meanwhile.
                            if (profileNum < 2)
                            {
                                timeSynched = false;
                                telemetryDone = false;
                                surfaceOpsGo = false;
                                stateEntry = true;
                                stateTimedout = false;
                                EngrLogger.qWriter(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateTimedout).ToString()));
                                CPFStateTimer.Change(configFile.ABSetBellowsTimeout, configFile.timeoutDefaultPeriod);
                                CPFState = CPFStates.AutoballastSetBellows;
                            }
                        }
                        break;
                    // Autoballast: sets the bellows to the configured ballast position before
                    // retracting.
                    case CPFStates.AutoballastSetBellows:
                        if (stateEntry)
                        {
                            basicStateEntry();
                        }
                        // This uses the same band logic as SurfaceOpsSetBellows, centred on
                        // ABSetBellowsPosition with a half-width of 0.25. A setting of 72.4 gives
                        // a band from 72.15 to 72.65. A NaN position again falls to the else
                        // branch.
                        if (bellowsPosition > (configFile.ABSetBellowsPosition + 0.25)) // desire 72.4 +- 0.25 but sometimes we drift right above it
                        {
                            if (!Elmo.retracting)
                            {
                                Elmo.retractBellows(configFile.ABSetBellowsJV);
                            }
                        }
                        else if (bellowsPosition < (configFile.ABSetBellowsPosition - 0.25))
                        {
                            if (!Elmo.extending)
                            {
                                Elmo.extendBellows(configFile.ABSetBellowsJV);
                            }
                        }
                        else
                        {
                            Elmo.stopMotor();
                            stateEntry = true;
                            stateTimedout = false;
                            EngrLogger.qWriter(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateExit).ToString()));
                            CPFStateTimer.Change(configFile.ABRetractTimeout, configFile.timeoutDefaultPeriod);
                            CPFState = CPFStates.AutoballastRetract;
                        }
                        if (stateTimedout)
                        {
                            Elmo.stopMotor();
                            stateEntry = true;
                            stateTimedout = false;
                            EngrLogger.qWriter(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateTimedout).ToString()));
                            CPFStateTimer.Change(configFile.ABRetractTimeout, configFile.timeoutDefaultPeriod);
                            CPFState = CPFStates.AutoballastRetract;
                        }
                        break;
                    // Retracts the bellows until the float has sunk to ABDepthThreshold, then
                    // hands over to Descend.
                    case CPFStates.AutoballastRetract:
                        if (stateEntry)
                        {
                            basicStateEntry();
                        }
                        // The two tests below are complementary for real numbers. While pressure
                        // is NaN neither is true, so only the timeout can leave.
                        if (pressure < configFile.ABDepthThreshold)
                        {
                            if (!Elmo.retracting)
                            {
                                Elmo.retractBellows(configFile.ABRetractJV);
                            }                           
                        }
                        if (pressure >= configFile.ABDepthThreshold)
                        {
                            Elmo.stopMotor();
                            stateEntry = true;
                            EngrLogger.qWriter(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateExit).ToString()));
                            CPFStateTimer.Change(configFile.descendTimeout, configFile.timeoutDefaultPeriod);
                            CPFState = CPFStates.Descend;
                            stateTimedout = false;
                        }
                        if (stateTimedout)
                        {
                            // The pressure value was not valid, pressure sensor failure probably.
                            Elmo.stopMotor(); 
                            stateEntry = true;
                            stateTimedout = false;
                            EngrLogger.qWriter(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateTimedout).ToString()));
                            CPFStateTimer.Change(configFile.descendTimeout, configFile.timeoutDefaultPeriod);
                            CPFState = CPFStates.Descend;
                        }
                        break;
                    // Descent through descendTable. Each pass picks the target entry, turns the
                    // previous pass's VelState into a velocity set point, advances the park
                    // sub-state, and then picks new VelState and MovingState values from pressure.
                    case CPFStates.Descend:
                        // Resets both PIDs and the table index, so every descent starts at entry 0
                        // with the velocity loop enabled. VelState none keeps PVSetPoint unchanged
                        // until the pressure tests below choose a state.
                        if (stateEntry)
                        {
                            basicStateEntry();
                            parked = false;
                            depthTableNum = 0;
                            BuoyancyControl.resetPVPID();
                            BuoyancyControl.resetDepthPID();
                            runDepthPID = false;
                            runPVPID = true;
                            MovingState = MovingStates.transit;
                            VelState = VelStates.none;
                        }
                        // While entries remain, the current entry supplies the depth and park
                        // time. Past the end the last entry is reused, which requires descendTable
                        // to hold at least one entry.
                        if (depthTableNum < MissionConfigFile.descendTable.Length)
                        {
                            DepthSetPoint = MissionConfigFile.descendTable[depthTableNum].depth;
                            parkTime = MissionConfigFile.descendTable[depthTableNum].parkTime;
                            IB = configFile.IB; // inner bounds
                            OB = configFile.OB; // outer bounds
                        }
                        else // final depthtable point reached
                        {
                            // Here depthTableNum equals the length, because leavePark and sample
                            // each add one and the exit check below fires as soon as the index
                            // reaches the length. So depthTableNum - 1 is the last entry.
                            DepthSetPoint = MissionConfigFile.descendTable[depthTableNum - 1].depth;
                            parkTime = MissionConfigFile.descendTable[depthTableNum - 1].parkTime;
                        }
                        // Velocity Set Point Logic
                        switch (VelState)
                        {
                            // Turns the VelState chosen on the previous pass into PVSetPoint.
                            // Negative values mean downward and positive values upward, with
                            // magnitudes taken from the entry's PV or from configFile.approachVel.
                            // A new VelState therefore takes effect one pass after it is chosen.
                            case VelStates.none: // set in MovingStates.leavePark & exitDescend
                                // doesn't change setPoint
                                break;
                            case VelStates.down:
                                // The ternary clamps the index after the last entry. With 4
                                // entries and depthTableNum 4, entry 3's PV is used.
                                PVSetPoint = -1.0d * Math.Abs(MissionConfigFile.descendTable[depthTableNum < MissionConfigFile.descendTable.Length ? depthTableNum : depthTableNum - 1].PV); // maintain max velocity
                                runPVPID = true;
                                break;
                            case VelStates.downSlow:
                                PVSetPoint = -1.0d * Math.Abs(configFile.approachVel); // maintain slow rate
                                runPVPID = true;
                                break; 
                            case VelStates.stop: // set on exit from IB
                                PVSetPoint = 0.0d;
                                runPVPID = true;
                                break;
                            case VelStates.upSlow:
                                PVSetPoint = Math.Abs(configFile.approachVel);
                                runPVPID = true;
                                break;
                            case VelStates.up:
                                PVSetPoint = 1.0d * Math.Abs(MissionConfigFile.descendTable[depthTableNum < MissionConfigFile.descendTable.Length ? depthTableNum : depthTableNum - 1].PV); // maintain max rate
                                runPVPID = true;
                                break;                           
                        }
                        // Moving State Transitions Logic
                        switch (MovingState)
                        {
                            // Acts on the sub-state chosen on the previous pass. The pressure
                            // tests below may choose a new one for the next pass.
                            case MovingStates.transit:
                                // transition moving state logic happens below
                                break;
                            // Starts the park clock and samples at once. Because
                            // lastParkSampleTime is set to the start time, the next periodic
                            // sample comes one parkSamplePeriod later.
                            case MovingStates.enterPark:
                                mtParkStartTime = Utility.GetMachineTime();
                                lastParkSampleTime = mtParkStartTime; // reset last sample so we collect right away
                                sbTemp.Clear();
                                sbTemp.Append("Starting park period = ");
                                sbTemp.Append(MissionConfigFile.descendTable[depthTableNum].parkTime.ToString());
                                EngrLogger.qWriter(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbTemp).ToString()));
                                // then sample instruments
                                InstrumentHandler.sampleInstruments(depthTableNum);
                                MovingState = MovingStates.parked;
                                break;
                            // Samples every parkSamplePeriod and leaves after the entry's
                            // parkTime. For example, a 10 min park with a 2 min sample period
                            // samples at about 0, 2, 4, 6, 8 and 10 min, then switches to
                            // leavePark.
                            case MovingStates.parked:
                                mtTimeNow = Utility.GetMachineTime();
                                timeDiff = mtTimeNow - mtParkStartTime;
                                if (mtTimeNow - lastParkSampleTime >= MissionConfigFile.parkSamplePeriod) // then sample instruments again
                                {
                                    lastParkSampleTime = mtTimeNow;
                                    InstrumentHandler.sampleInstruments(depthTableNum);
                                }
                                if (timeDiff >= MissionConfigFile.descendTable[depthTableNum].parkTime)
                                {
                                    MovingState = MovingStates.leavePark;
                                    // programLock also guards the dequeue in processStructQ, so
                                    // MessageQueue and sQueue share one lock here.
                                    lock (programLock) // send a sbd message to inidcate we left the park
                                    {
                                        MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(EPP).ToString()));
                                    }
                                }
                                break;
                            // In Descend the table index advances only here, after the park-exit
                            // message is logged. The next pass then targets the following entry.
                            case MovingStates.leavePark:
                                EngrLogger.qWriter(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(EPP).ToString()));
                                MovingState = MovingStates.transit;
                                depthTableNum++;
                                break;
                            // A zero-park entry: the float samples once on the way through and
                            // then targets the next entry.
                            case MovingStates.sample:
                                InstrumentHandler.sampleInstruments(depthTableNum);
                                depthTableNum++;
                                MovingState = MovingStates.transit;
                                break;
                            // Hands over to Ascend with a fresh entry and ascendTimeout. Resetting
                            // MovingState and VelState stops this case from running again.
                            case MovingStates.exitDescend:
                                Elmo.stopMotor();
                                runPVPID = false;
                                runDepthPID = false;
                                stateEntry = true;
                                EngrLogger.qWriter(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateExit).ToString()));
                                CPFStateTimer.Change(configFile.ascendTimeout, configFile.timeoutDefaultPeriod);
                                CPFState = CPFStates.Ascend;
                                MovingState = MovingStates.transit;
                                VelState = VelStates.none;
                                stateTimedout = false;
                                break;
                        }
                        // Velocity State Transitions Logic based on depth defined in depth and ascend tables
                        if (pressure < ((DepthSetPoint - OB))) // outside max bounds
                        {
                            // The pressure bands around DepthSetPoint (pressure grows with depth):
                            // with DepthSetPoint 100, OB 10 and IB 2, the float goes down below
                            // 90, downSlow from 90 to 98, stops and parks from 98 to 102, goes
                            // upSlow from 102 to 110 and up above 110. All bands except the
                            // outermost down band need a positive parkTime. A pressure exactly on
                            // a boundary matches no test and keeps the previous VelState.
                            VelState = VelStates.down;
                        }
                        // enter inner bounds
                        if (pressure > (DepthSetPoint - OB) && pressure < (DepthSetPoint - IB) && parkTime > TimeSpan.Zero)
                        {
                            VelState = VelStates.downSlow;
                        }
                        // enter set point
                        if (pressure > (DepthSetPoint - IB) && pressure < (DepthSetPoint + IB) && parkTime > TimeSpan.Zero) 
                        {
                            // Only a float still in transit starts a park. This stops a parked
                            // float from restarting its park clock on every pass inside the band.
                            VelState = VelStates.stop;
                            if (MovingState == MovingStates.transit)
                            {
                                MovingState = MovingStates.enterPark;
                            }
                        }
                        // enter up sample area
                        if (pressure > (DepthSetPoint + IB) && pressure < (DepthSetPoint + OB) && parkTime > TimeSpan.Zero)
                        {
                            VelState = VelStates.upSlow;
                        }

                        // enter up outer bounds
                        if (pressure > (DepthSetPoint + OB) && parkTime > TimeSpan.Zero)
                        {
                            VelState = VelStates.up;
                        }
                        // begin sample and hold
                        if (pressure > DepthSetPoint && parkTime == TimeSpan.Zero)
                        {
                            // Sample-and-go fires once the float is deeper than the entry's depth
                            // and the entry has no park time. For example, depth 50 with parkTime
                            // zero samples on the first pass above 50.
                            MovingState = MovingStates.sample;
                        }
                        // Final Depth Table Point Reached, exit descend
                        if ((depthTableNum >= MissionConfigFile.descendTable.Length))
                        {
                            // Checked last, so it overrides any park or sample choice made above
                            // once the table is exhausted.
                            MovingState = MovingStates.exitDescend;
                        }
                        // A descent timeout skips straight to Ascend. PVSetPoint is zeroed so no
                        // downward target carries into the next state.
                        if (stateTimedout)
                        {
                            PVSetPoint = 0.0d;
                            runPVPID = false;
                            runDepthPID = false;
                            stateEntry = true;
                            stateTimedout = false;
                            EngrLogger.qWriter(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateTimedout).ToString()));
                            CPFStateTimer.Change(configFile.ascendTimeout, configFile.timeoutDefaultPeriod);
                            CPFState = CPFStates.Ascend;
                        }
                        break;
                    // Ascent through ascendTable. It follows the same pattern as Descend, with
                    // differences noted below.
                    case CPFStates.Ascend: // bellows is set to the top of the board
                        // Resets the index, the PIDs and the sub-states, so the ascent walks
                        // ascendTable from entry 0 with the velocity loop on.
                        if (stateEntry)
                        {
                            basicStateEntry();
                            parked = false;
                            depthTableNum = 0;
                            BuoyancyControl.resetPVPID();
                            BuoyancyControl.resetDepthPID();
                            runDepthPID = false;
                            runPVPID = true;
                            MovingState = MovingStates.transit;
                            VelState = VelStates.none;
                            Debug.Print("ASCEND STATEENTRY");
                        }
                        // This is depthTableNum < Length. Once the index passes the last entry,
                        // DepthSetPoint and parkTime keep that entry's values, and IB and OB keep
                        // the zero set below.
                        if (!(depthTableNum > MissionConfigFile.ascendTable.Length - 1))
                        {
                            DepthSetPoint = MissionConfigFile.ascendTable[depthTableNum].depth;
                            parkTime = MissionConfigFile.ascendTable[depthTableNum].parkTime;
                            IB = configFile.IB; // inner bounds
                            OB = configFile.OB; // outer bounds
                        }
                        // At the last ascend entry both bands shrink to zero. The downSlow, stop
                        // and upSlow ranges are then empty, so no park starts there and only the
                        // down, up and sample tests can match.
                        if (depthTableNum == MissionConfigFile.ascendTable.Length - 1)
                        {
                            IB = 0.0d;
                            OB = 0.0d;
                        }
                        // Velocity Set Point Logic
                        switch (VelState)
                        {
                            // Same mapping from VelState to PVSetPoint as in Descend. Here the
                            // index is clamped explicitly to Length - 1.
                            case VelStates.none: // set in MovingStates.leavePark & exitDescend
                                // doesn't change setPoint
                                break;
                            case VelStates.down:
                                PVSetPoint = -1.0d * Math.Abs(MissionConfigFile.ascendTable[depthTableNum < MissionConfigFile.ascendTable.Length ? depthTableNum : MissionConfigFile.ascendTable.Length - 1].PV); // maintain max velocity
                                runPVPID = true;
                                break;
                            case VelStates.downSlow:
                                PVSetPoint = -1.0d * Math.Abs(configFile.approachVel); // maintain slow rate
                                runPVPID = true;
                                break;
                            case VelStates.stop: // set on exit from IB
                                PVSetPoint = 0.0d;
                                runPVPID = true;
                                break;
                            case VelStates.upSlow:
                                PVSetPoint = Math.Abs(configFile.approachVel);
                                runPVPID = true;
                                break;
                            case VelStates.up:
                                PVSetPoint = 1.0d * Math.Abs(MissionConfigFile.ascendTable[depthTableNum < MissionConfigFile.ascendTable.Length ? depthTableNum : MissionConfigFile.ascendTable.Length - 1].PV); // maintain max rate
                                runPVPID = true;
                                break;
                        }
                        // Moving State Transitions Logic
                        switch (MovingState)
                        {
                            // Acts on the sub-state chosen on the previous pass.
                            case MovingStates.transit:
                                // transition moving state logic happens below
                                break;
                            case MovingStates.enterPark:
                                mtParkStartTime = Utility.GetMachineTime();
                                lastParkSampleTime = mtParkStartTime; // reset last sample so we collect right away
                                sbTemp.Clear();
                                sbTemp.Append("Starting park period = ");
                                sbTemp.Append(MissionConfigFile.ascendTable[depthTableNum].parkTime.ToString());
                                EngrLogger.qWriter(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbTemp).ToString()));
                                // then sample instruments
                                InstrumentHandler.sampleInstruments(depthTableNum);
                                MovingState = MovingStates.parked;
                                break;
                            case MovingStates.parked:
                                mtTimeNow = Utility.GetMachineTime();
                                timeDiff = mtTimeNow - mtParkStartTime;
                                if (mtTimeNow - lastParkSampleTime >= MissionConfigFile.parkSamplePeriod) // then sample instruments again
                                {
                                    lastParkSampleTime = mtTimeNow;
                                    InstrumentHandler.sampleInstruments(depthTableNum);
                                }
                                // Unlike Descend, Ascend advances the table index here as soon as
                                // the park time is up. Its leavePark case below only logs and
                                // returns to transit.
                                if (timeDiff >= MissionConfigFile.ascendTable[depthTableNum].parkTime)
                                {
                                    MovingState = MovingStates.leavePark;
                                    lock (programLock) // send a sbd message to inidcate we left the park
                                    {
                                        MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(EPP).ToString()));
                                    }
                                    depthTableNum++;
                                }
                                break;
                            case MovingStates.leavePark:
                                EngrLogger.qWriter(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(EPP).ToString()));
                                MovingState = MovingStates.transit;
                                break;
                            case MovingStates.sample:
                                InstrumentHandler.sampleInstruments(depthTableNum);
                                depthTableNum++;
                                MovingState = MovingStates.transit;
                                break;
                            case MovingStates.exitAscend:
                                Elmo.stopMotor();
                                runPVPID = true;
                                runDepthPID = false;
                                stateEntry = true;
                                EngrLogger.qWriter(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateExit).ToString()));
                                CPFStateTimer.Change(configFile.ascendTimeout, configFile.timeoutDefaultPeriod);
                                MovingState = MovingStates.transit;
                                stateTimedout = false;
                                break;
                        }
                        // Velocity State Transitions Logic based on depth defined in depth and ascend tables
                        if (pressure < (DepthSetPoint - OB)) // outside max bounds
                        {
                            // Same bands as Descend, except that the up test below has no parkTime
                            // condition. An entry with no park still drives upward when the float
                            // is deeper than DepthSetPoint + OB.
                            VelState = VelStates.down;
                        }
                        // enter inner bounds
                        if (pressure > (DepthSetPoint - OB) && pressure < (DepthSetPoint - IB) && parkTime > TimeSpan.Zero)
                        {
                            VelState = VelStates.downSlow;
                        }
                        // enter set point
                        if (pressure > (DepthSetPoint - IB) && pressure < (DepthSetPoint + IB) && parkTime > TimeSpan.Zero)
                        {
                            VelState = VelStates.stop;
                            if (MovingState == MovingStates.transit)
                            {
                                MovingState = MovingStates.enterPark;
                            }
                        }
                        // enter up sample area
                        if (pressure > (DepthSetPoint + IB) && pressure < (DepthSetPoint + OB) && parkTime > TimeSpan.Zero)
                        {
                            VelState = VelStates.upSlow;
                        }

                        // enter up outer bounds
                        sbTemp.Clear(); 
                        sbTemp.Append(((DepthSetPoint + OB)).ToString());
                        // With IB and OB at zero on the last entry, any pressure above
                        // DepthSetPoint selects up.
                        if (pressure > (DepthSetPoint + OB))
                        {
                            VelState = VelStates.up;
                        }
                        // begin sample and hold
                        if (pressure < DepthSetPoint && parkTime == TimeSpan.Zero)
                        {
                            // Sample-and-go on ascent fires once the float is shallower than the
                            // entry's depth, the mirror of Descend's test.
                            MovingState = MovingStates.sample;
                        }

                        // Final Depth Table Point Reached, exit Ascend
                        if ((depthTableNum >= MissionConfigFile.ascendTable.Length))
                        {
                            // Past the last entry the float keeps rising with VelState up.
                            // PVSetPoint then uses the clamped last entry's PV.
                            MovingState = MovingStates.transit;
                            VelState = VelStates.up;
                        }
                        // near the surface, exit as if we timed out because we don't care to get velocities near the surface right now
                        if (pressure < configFile.surfacePressure)
                        {
                            // Crossing surfacePressure ends the profile and returns to Initialize.
                            // The timer is not re-armed here because Initialize arms it on its own
                            // pass.
                            MovingState = MovingStates.exitAscend;
                            Elmo.stopMotor();
                            runPVPID = false;
                            runDepthPID = false;
                            stateEntry = true;
                            EngrLogger.qWriter(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateExit).ToString()));
                            CPFState = CPFStates.Initialize;
                            stateTimedout = false;
                        }

                        // An ascent timeout also returns to Initialize, ending the profile at
                        // whatever depth the float has reached.
                        if (stateTimedout)
                        {
                            stateEntry = true;
                            stateTimedout = false;
                            EngrLogger.qWriter(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateTimedout).ToString()));
                            CPFState = CPFStates.Initialize;
                        }
                        break;
                    // Entered only from bottom detection in processStructQ, which arms
                    // anchorTimeout. This state records the bellows position and waits for that
                    // timeout before moving to DeAnchor.
                    case CPFStates.Anchor:
                        if (stateEntry)
                        {
                            basicStateEntry();
                            initialAnchorBP = bellowsPosition;
                        }
                        if (stateTimedout)
                        {
                            stateEntry = true;
                            stateTimedout = false;
                            EngrLogger.qWriter(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateTimedout).ToString()));
                            CPFStateTimer.Change(configFile.deAnchorTimeout, configFile.timeoutDefaultPeriod);
                            CPFState = CPFStates.DeAnchor;
                        }
                        break;
                    // Extends the bellows once, on entry, until the filtered velocity shows the
                    // float has lifted off.
                    case CPFStates.DeAnchor:
                        if (stateEntry)
                        {
                            basicStateEntry();
                            Elmo.extendBellows(configFile.deanchorJV);
                        }
                        // lpfResults is refreshed only by DGH records, so this test needs DGH
                        // pressure samples to see the float move.
                        if (lpfResults.LPFVel >= configFile.deanchorVelocityThreshold)
                        {
                            Elmo.stopMotor();
                            stateEntry = true;
                            EngrLogger.qWriter(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateExit).ToString()));
                            CPFStateTimer.Change(configFile.ascendTimeout, configFile.timeoutDefaultPeriod);
                            CPFState = CPFStates.Ascend;
                            stateTimedout = false;
                        }
                        if (stateTimedout)
                        {
                            stateEntry = true;
                            stateTimedout = false;
                            EngrLogger.qWriter(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateTimedout).ToString()));
                            CPFStateTimer.Change(configFile.ascendTimeout, configFile.timeoutDefaultPeriod);
                            CPFState = CPFStates.Ascend;
                        }
                        break;
                    // Waits for its timer, then returns to Initialize.
                    case CPFStates.Surface:
                        if (stateEntry)
                        {
                            basicStateEntry();
                        }
                        if (stateTimedout)
                        {
                            stateEntry = true;
                            stateTimedout = false;
                            EngrLogger.qWriter(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateTimedout).ToString()));
                            CPFState = CPFStates.Initialize;
                        }
                        break;
                    // Emergency ascent. The entry block sets CPFStateTimer to null, and no code in
                    // this case changes CPFState. Only the EXIT console command, handled in
                    // processStructQ, moves the loop out.
                    case CPFStates.EmergencyAscend:
                        if (stateEntry)
                        {
                            basicStateEntry();
                            CPFStateTimer = null; // This blind state only runs until the condition to enter is satisfied, then the control logic runs until we surface.							
                            EAOnSurface = false;
                        }
                        // do not use PID during EmergencyAscend
                        if (bellowsPosition < 99.0d)
                        {
                            // Holds the bellows in the band from 99 to 101 without the PIDs. While
                            // bellowsPosition is NaN both range tests fail and the motor is
                            // stopped.
                            if (!Elmo.extending) Elmo.extendBellows(configFile.EAJV);
                        }
                        else if (bellowsPosition > 101.0d)
                        {
                            if (!Elmo.retracting) Elmo.retractBellows(configFile.EAJV);
                        }
                        else
                        {
                            Elmo.stopMotor();
                        }
                        // Sends the position once on first reaching surfacePressure, then again
                        // every EASendPeriod for as long as the state lasts.
                        if (!EAOnSurface) // send message about vehicle position on surface using "gps" string and as SBD message.
                        {
                            if (pressure <= configFile.surfacePressure) // at the surface
                            {
                                Iridium.sendPositionSBD();
                                EALastSendTime = Utility.GetMachineTime();
                                EAOnSurface = true;// we know now that we are on the surface
                            }
                        }
                        else // we are on the surface, emergency message has been sent
                        {
                            if (Utility.GetMachineTime() - EALastSendTime > configFile.EASendPeriod)
                            {
                                Iridium.sendPositionSBD();
                                EALastSendTime = Utility.GetMachineTime();
                            }
                        }
                        break;
                    // Calls basicStateEntry on every pass, which keeps the motor stopped and both
                    // PIDs off.
                    case CPFStates.ProcessErrors:
                        basicStateEntry();
                        break;
                    // Runs for one pass. Clearing missionRun ends the while loop after this pass's
                    // queue drain and status line.
                    case CPFStates.Exit:
                        basicStateEntry();
                        missionRun = false;
                        Thread.Sleep(1000);
                        break;
                }
                // Records queued while the state step ran are handled here, before the status
                // line, so the line reflects the latest values.
                if (sQueue.Count > 0)
                {
                    processStructQ(); // take action on data in the queue
                }
                writeSystemStateMessage(); // write comment containg outer value of state machine and pertinent variable values.
                Thread.Sleep(configFile.SMSleepPeriod); // this puts the control loop at 1 hz if outer statemachine iterates faster
            }	// This ends the outermost statemachine loop and the mission.
            #endregion MAIN_LOOP

            // After the loop the engineering file is closed before the SD card is unmounted.
            EngrLogger.closeFile(); // close the current file  
            
            #region SHUTDOWN
            // engineering flush last char with close, 
            // data request verification close then flush
            EngrLogger.unMount(); // unmount the SD
            #endregion
        }

        /// <summary>
        /// Drains every queued record on the main loop thread, so the PID steps, safety checks and
        /// state changes made here run between state steps, never at the same time as them. A
        /// safety trip sets CPFState directly and overrides whatever the state step chose this
        /// pass.
        /// </summary>
        private static void processStructQ()
        {
            while (sQueue.Count > 0)
            {
                // Only the dequeue holds the lock. The record is then handled outside it.
                lock (programLock)
                {
                    qStructure = sQueue.Dequeue();
                }
                switch (qStructure.qRecordType)
                {
                    case StructQueue.QRecordType.DGH:
                        // pressure keeps the raw sample. The filter supplies the smoothed
                        // pressure, velocity, acceleration, average and variance used below and by
                        // DeAnchor.
                        pressure = DGH.parsePressureSample(qStructure.byteArray);
                        lpfResults = DGH.LPFPressure(pressure);
                        // A PID steps only when a pressure record arrives, so its update rate
                        // follows the DGH sample rate rather than the main loop rate.
                        if (runPVPID || runDepthPID)
                        {

                            if (runPVPID)
                            {
                                pidLogValues = BuoyancyControl.PIDPlatformVelocity(PVSetPoint, lpfResults.LPFVel); // only pass lpfVel, diffVel is not consistent enough
                                if (verbosityLevel > 2)
                                {
                                    // log PID results immediately
                                    returnedSB = EngrLogger.formatRecord(
                                      EngrLogger.ColumnNums.comment, EngrLogger.getPrefix(qStructure.timeStamp, qStructure.state, velPIDHeader),
                                      EngrLogger.ColumnNums.PID_setPoint, pidLogValues.setPoint,
                                      EngrLogger.ColumnNums.PID_PV, pidLogValues.PV,
                                      EngrLogger.ColumnNums.PID_y1, pidLogValues.y1,
                                      EngrLogger.ColumnNums.PID_y2, pidLogValues.y2,
                                      EngrLogger.ColumnNums.PID_I, pidLogValues.I,
                                      EngrLogger.ColumnNums.PID_v, pidLogValues.v,
                                      EngrLogger.ColumnNums.PID_u, pidLogValues.u,
                                      EngrLogger.ColumnNums.PID_uCPS, pidLogValues.uCPS
                                      );
                                    // Clearing first leaves zeros after the record. The copy
                                    // length is the builder's character count, which equals the
                                    // UTF-8 byte count only when every character is ASCII.
                                    Array.Clear(returnedByteArray, 0, returnedByteArray.Length);
                                    Array.Copy(Encoding.UTF8.GetBytes(returnedSB.ToString()), returnedByteArray, returnedSB.Length);
                                    EngrLogger.qWriter(returnedByteArray);
                                }
                            }

                            if (runDepthPID)
                            {
                                // The depth PID compares the raw pressure with DepthSetPoint.
                                pidLogValues = BuoyancyControl.PIDDepth(DepthSetPoint, pressure);
                                if (verbosityLevel > 2)
                                {
                                    returnedSB = EngrLogger.formatRecord(
                                     EngrLogger.ColumnNums.comment, EngrLogger.getPrefix(qStructure.timeStamp, qStructure.state, depthPIDHeader),
                                     EngrLogger.ColumnNums.PID_setPoint, pidLogValues.setPoint,
                                     EngrLogger.ColumnNums.PID_PV, pidLogValues.PV,
                                     EngrLogger.ColumnNums.PID_y1, pidLogValues.y1,
                                     EngrLogger.ColumnNums.PID_y2, pidLogValues.y2,
                                     EngrLogger.ColumnNums.PID_I, pidLogValues.I,
                                     EngrLogger.ColumnNums.PID_v, pidLogValues.v,
                                     EngrLogger.ColumnNums.PID_u, pidLogValues.u,
                                     EngrLogger.ColumnNums.PID_uCPS, pidLogValues.uCPS
                                     );
                                    Array.Clear(returnedByteArray, 0, returnedByteArray.Length);
                                    Array.Copy(Encoding.UTF8.GetBytes(returnedSB.ToString()), returnedByteArray, returnedSB.Length);
                                    EngrLogger.qWriter(returnedByteArray);
                                }
                            }
                        }
                        if (verbosityLevel > 2)
                        {
                            returnedSB = EngrLogger.formatRecord(
                            EngrLogger.ColumnNums.comment, EngrLogger.getPrefix(qStructure.timeStamp, qStructure.state, DGHHeader),
                            EngrLogger.ColumnNums.pressureTimestamp, qStructure.timeStamp,
                            EngrLogger.ColumnNums.pressure, pressure,
                            EngrLogger.ColumnNums.platformLPFVel, lpfResults.LPFVel,
                            EngrLogger.ColumnNums.platformDiffVel, lpfResults.diffVel,
                            EngrLogger.ColumnNums.platformLPFAcc, lpfResults.LPFAcc,
                            EngrLogger.ColumnNums.pressureAverage, lpfResults.pressureAverage,
                            EngrLogger.ColumnNums.pressureVariance, lpfResults.pressureVariance);
                            Array.Clear(returnedByteArray, 0, returnedByteArray.Length);
                            Array.Copy(Encoding.UTF8.GetBytes(returnedSB.ToString()), returnedByteArray, returnedSB.Length);
                            EngrLogger.qWriter(returnedByteArray);
                        }
                        // Uses the filtered pressure, so a single spike above maxPressure does not
                        // trip it. The SBE41 branch compares raw pressure instead.
                        if (lpfResults.LPFPressure > configFile.maxPressure) // in case we dive too deep before loss of motor
                        {
                            Elmo.stopMotor();
                            runPVPID = false;
                            runDepthPID = false;
                            EngrLogger.write(EngrLogger.ColumnNums.comment, EngrLogger.getPrefix(DepthError));
                            CPFStateTimer = null;
                            CPFState = CPFStates.EmergencyAscend;
                        }
                        // Bottom detection needs a variance strictly between -0.01 and 0.01, a
                        // pressure deeper than anchorPressureMinimum, and the Descend state. A
                        // variance of 0.004 trips it; 0.01 does not. If the max-pressure test
                        // above has already chosen EmergencyAscend, CPFState is no longer Descend
                        // and this test cannot override it.
                        if ((lpfResults.pressureVariance > -0.01 && lpfResults.pressureVariance < 0.01) && pressure > configFile.anchorPressureMinimum && CPFState == CPFStates.Descend) // we are at the bottom, could add a time window here too
                        {
                            EngrLogger.write(EngrLogger.ColumnNums.comment, EngrLogger.getPrefix(BottomDetect));
                            Elmo.stopMotor();
                            runPVPID = false;
                            runDepthPID = false;
                            CPFStateTimer.Change(configFile.anchorTimeout, configFile.timeoutDefaultPeriod);
                            stateEntry = true;
                            CPFState = CPFStates.Anchor;
                        }
                        break;
                    // Mirrors the DGH path but never updates lpfResults. Its velocity PID, log
                    // line and bottom test use the filter values left by the last DGH record,
                    // while the max-pressure test uses the raw SBE41 pressure.
                    case StructQueue.QRecordType.SBE41:
                        pressure = SBE41.parse(qStructure.byteArray); // parse puts pressure in sbe41 class and dgh class since handlers are common
                        if (runPVPID || runDepthPID)
                        {

                            if (runPVPID)
                            {
                                // The velocity PID here takes diffVel rather than LPFVel.
                                pidLogValues = BuoyancyControl.PIDPlatformVelocity(PVSetPoint, lpfResults.diffVel);
                                if (verbosityLevel > 2)
                                {
                                    // log PID results immediately
                                    returnedSB = EngrLogger.formatRecord(
                                      EngrLogger.ColumnNums.comment, EngrLogger.getPrefix(qStructure.timeStamp, qStructure.state, velPIDHeader),
                                      EngrLogger.ColumnNums.PID_setPoint, pidLogValues.setPoint,
                                      EngrLogger.ColumnNums.PID_PV, pidLogValues.PV,
                                      EngrLogger.ColumnNums.PID_y1, pidLogValues.y1,
                                      EngrLogger.ColumnNums.PID_y2, pidLogValues.y2,
                                      EngrLogger.ColumnNums.PID_I, pidLogValues.I,
                                      EngrLogger.ColumnNums.PID_v, pidLogValues.v,
                                      EngrLogger.ColumnNums.PID_u, pidLogValues.u,
                                      EngrLogger.ColumnNums.PID_uCPS, pidLogValues.uCPS
                                      );
                                    Array.Clear(returnedByteArray, 0, returnedByteArray.Length);
                                    Array.Copy(Encoding.UTF8.GetBytes(returnedSB.ToString()), returnedByteArray, returnedSB.Length);
                                    EngrLogger.qWriter(returnedByteArray);
                                }
                            }

                            if (runDepthPID)
                            {
                                pidLogValues = BuoyancyControl.PIDDepth(DepthSetPoint, pressure);
                                if (verbosityLevel > 2)
                                {
                                    returnedSB = EngrLogger.formatRecord(
                                     EngrLogger.ColumnNums.comment, EngrLogger.getPrefix(qStructure.timeStamp, qStructure.state, depthPIDHeader),
                                     EngrLogger.ColumnNums.PID_setPoint, pidLogValues.setPoint,
                                     EngrLogger.ColumnNums.PID_PV, pidLogValues.PV,
                                     EngrLogger.ColumnNums.PID_y1, pidLogValues.y1,
                                     EngrLogger.ColumnNums.PID_y2, pidLogValues.y2,
                                     EngrLogger.ColumnNums.PID_I, pidLogValues.I,
                                     EngrLogger.ColumnNums.PID_v, pidLogValues.v,
                                     EngrLogger.ColumnNums.PID_u, pidLogValues.u,
                                     EngrLogger.ColumnNums.PID_uCPS, pidLogValues.uCPS
                                     );
                                    Array.Clear(returnedByteArray, 0, returnedByteArray.Length);
                                    Array.Copy(Encoding.UTF8.GetBytes(returnedSB.ToString()), returnedByteArray, returnedSB.Length);
                                    EngrLogger.qWriter(returnedByteArray);
                                }
                            }
                        }
                        if (verbosityLevel > 2)
                        {
                            returnedSB = EngrLogger.formatRecord(
                            EngrLogger.ColumnNums.comment, EngrLogger.getPrefix(qStructure.timeStamp, qStructure.state, SBE41Header),
                            EngrLogger.ColumnNums.pressureTimestamp, SBE41.pressureTimestamp,
                            EngrLogger.ColumnNums.pressure, pressure,
                            EngrLogger.ColumnNums.platformLPFVel, lpfResults.LPFVel,
                            EngrLogger.ColumnNums.platformDiffVel, lpfResults.diffVel,
                            EngrLogger.ColumnNums.platformLPFAcc, lpfResults.LPFAcc,
                            EngrLogger.ColumnNums.pressureAverage, lpfResults.pressureAverage,
                            EngrLogger.ColumnNums.pressureVariance, lpfResults.pressureVariance);
                            Array.Clear(returnedByteArray, 0, returnedByteArray.Length);
                            Array.Copy(Encoding.UTF8.GetBytes(returnedSB.ToString()), returnedByteArray, returnedSB.Length);
                            EngrLogger.qWriter(returnedByteArray);
                        }
                        if (pressure > configFile.maxPressure) // in case we dive too deep before loss of motor
                        {
                            Elmo.stopMotor();
                            runPVPID = false;
                            runDepthPID = false;
                            EngrLogger.write(EngrLogger.ColumnNums.comment, EngrLogger.getPrefix(DepthError));
                            CPFStateTimer = null;
                            CPFState = CPFStates.EmergencyAscend;
                        }
                        if ((lpfResults.pressureVariance > -0.01 && lpfResults.pressureVariance < 0.01) && pressure > configFile.anchorPressureMinimum && CPFState == CPFStates.Descend) // we are at the bottom, could add a time window here too
                        {
                            EngrLogger.write(EngrLogger.ColumnNums.comment, EngrLogger.getPrefix(BottomDetect));
                            Elmo.stopMotor();
                            runPVPID = false;
                            runDepthPID = false;
                            CPFStateTimer.Change(configFile.anchorTimeout, configFile.timeoutDefaultPeriod);
                            stateEntry = true;
                            CPFState = CPFStates.Anchor;
                        }
                        break;
                    // Optode records are formatted by Optode.qHandler and written as it returns
                    // them.
                    case StructQueue.QRecordType.Optode:
                        returnedByteArray = Optode.qHandler(qStructure);
                        EngrLogger.qWriter(returnedByteArray);
                        break;
                    // Bellows position from the MTS sensor. It replaces the value from the last
                    // CN0254 scan.
                    case StructQueue.QRecordType.MTS:
                        bellowsPosition = MTS.parse(qStructure.byteArray);
                        if (verbosityLevel > 2)
                        {
                        }
                        // The limit trip is skipped during EmergencyAscend, so that state keeps
                        // driving the bellows itself.
                        if (!(CPFState == CPFStates.EmergencyAscend))
                        {
                            if (bellowsPosition > configFile.maxBellowsPosition || bellowsPosition < configFile.minBellowsPosition)
                            {
                                Elmo.stopMotor();
                                CPFStateTimer = null;
                                runPVPID = false;
                                runDepthPID = false;
                                EngrLogger.write(EngrLogger.ColumnNums.comment, EngrLogger.getPrefix(BPError));
                                CPFState = CPFStates.EmergencyAscend;
                            }
                        }
                        break;
                    // The ADC is read here, when the record is handled, not when the timer queued
                    // it. timeNow is the handling time and is used in the log prefix.
                    case StructQueue.QRecordType.CN0254:
                        timeNow = DateTime.Now;
                        CN0254Volts = CN0254.scanAll(); // ~6 ms to scanAll
                        // Each channel uses a linear calibration of volts × scale + offset. For
                        // example, 2.0 V with scale 10 and offset 5 gives 25. Channel 0 feeds
                        // bellowsPosition; channels 1 to 4 feed batteryBusVolts, batteryBusAmps,
                        // amps12V and amps33V.
                        bellowsPosition = CN0254Volts[0] * configFile.cn0254CH0Scale + configFile.cn0254CH0Offset;
                        batteryBusVolts = CN0254Volts[1] * configFile.cn0254CH1Scale + configFile.cn0254CH1Offset;
                        batteryBusAmps = CN0254Volts[2] * configFile.cn0254CH2Scale + configFile.cn0254CH2Offset;
                        amps12V = CN0254Volts[3] * configFile.cn0254CH3Scale + configFile.cn0254CH3Offset;
                        amps33V = CN0254Volts[4] * configFile.cn0254CH4Scale + configFile.cn0254CH4Offset;
                        if (verbosityLevel > 2)
                        {
                            returnedSB = EngrLogger.formatRecord(
                             EngrLogger.ColumnNums.comment, EngrLogger.getPrefix(timeNow, CPFState, CN0254Header),
                            EngrLogger.ColumnNums.bellowsPosition, bellowsPosition,
                            EngrLogger.ColumnNums.batteryBusVolts, batteryBusVolts,
                            EngrLogger.ColumnNums.batteryBusAmps, batteryBusAmps,
                            EngrLogger.ColumnNums.Amps12V, amps12V,
                            EngrLogger.ColumnNums.Amps33V, amps33V);
                            Array.Clear(returnedByteArray, 0, returnedByteArray.Length);
                            Array.Copy(Encoding.UTF8.GetBytes(returnedSB.ToString()), returnedByteArray, returnedSB.Length);
                            EngrLogger.qWriter(returnedByteArray);
                        }
                        // Once EmergencyAscend is active, neither the bellows-limit trip nor the
                        // low-battery trip runs again.
                        if (!(CPFState == CPFStates.EmergencyAscend))
                        {
                            // if the bp exceeds the safe range, switch to emergencyAscend so we reel in the cable and state still?
                            if (bellowsPosition > configFile.maxBellowsPosition || bellowsPosition < configFile.minBellowsPosition)
                            {
                                Elmo.stopMotor();
                                CPFStateTimer = null;
                                runPVPID = false;
                                runDepthPID = false;
                                EngrLogger.write(EngrLogger.ColumnNums.comment, EngrLogger.getPrefix(BPError));
                                CPFState = CPFStates.EmergencyAscend;
                            }
                            // A low battery bus voltage alone forces EmergencyAscend. The motor is
                            // stopped and both PID flags are cleared before the state is switched.
                            if (batteryBusVolts < configFile.minBatteryBusVolts)
                            {
                                Elmo.stopMotor();
                                CPFStateTimer = null;
                                runPVPID = false;
                                runDepthPID = false;
                                EngrLogger.write(EngrLogger.ColumnNums.comment, EngrLogger.getPrefix(BBVError));
                                CPFState = CPFStates.EmergencyAscend;
                            }
                        }
                        break;
                    // Console text arrives through the same queue and is handled in order with the
                    // sensor records.
                    case StructQueue.QRecordType.Console:
                        processConsoleCommand(qStructure.byteArray);
                        break;
                }
            }
        }


        /// <summary>
        /// Runs on a timer thread and only raises the flag. The main loop notices it at its next
        /// state step, up to one SMSleepPeriod later plus queue processing.
        /// </summary>
        private static void CPFStateTimerCallback(object o)
        {
            stateTimedout = true;
        }

        /// <summary>
        /// Runs on a timer thread every second. It stamps the reused ADCQStruct with the current
        /// time and state and queues it, leaving the scan to processStructQ.
        /// </summary>
        private static void ADCTimerCallback(object o)
        {
            ADCQStruct.timeStamp = DateTime.Now;
            ADCQStruct.state = CPFState;
            lock (ADCTimerLock)
            {
                sQueue.Enqueue(ADCQStruct);
            }
        }

        /// <summary>
        /// Decodes the command text, logs it, acts on it and resets sbConsoleCommand to NONE.
        /// Matching is case-insensitive through ToUpper. Only UPENGR, GO and EXIT change program
        /// state; any other text is only logged.
        /// </summary>
        private static void processConsoleCommand(byte[] consoleCommandMessage)
        {
            sbConsoleCommand.Clear();
            // The text starts at index 1 and runs up to the first zero byte, so the message must
            // contain one. Bytes [x, 'G', 'O', 0] give a count of 3 - 1 = 2 and the text GO.
            sbConsoleCommand.Append(Encoding.UTF8.GetChars(consoleCommandMessage, 1, (Array.IndexOf(consoleCommandMessage, (byte)0x00) - 1)));
            consoleCommandComment.Clear();
            consoleCommandComment.Append("Processing Console Command: ");
            consoleCommandComment.Append(sbConsoleCommand);
            EngrLogger.write(EngrLogger.ColumnNums.comment, EngrLogger.getPrefix(consoleCommandComment));
            switch (sbConsoleCommand.ToString().ToUpper())
            {
                case "DIR":
                    break;
                case "DOWNENGR": // downloads current engr file via console message
                    break;
                case "DOWNMIS": // downloads the mission.cfg file for verification and reprogramming, reloads mission.cfg and writes new one
                    break;
                case "UPDATAFILE":
                    break;
                case "UPENGR": // uploads current engr file to surface
                    // SurfaceOps performs the upload on its next pass.
                    uploadEngrFile = true;
                    break;
                case "GO":
                    // Read by PreMissionDelay and SurfaceOps; only SurfaceOps clears it.
                    surfaceOpsGo = true;
                    break;
                case "EXIT":
                    // Takes effect at the next state step from any state, including
                    // EmergencyAscend.
                    CPFState = CPFStates.Exit;
                    break;
            }
            sbConsoleCommand.Clear();
            sbConsoleCommand.Append("NONE");
        }

        /// <summary>
        /// Builds one status comment per loop pass. Each flag field is followed by a comma whether
        /// or not its text is appended, so field positions stay fixed. With the velocity PID on,
        /// the depth PID off, the float not parked and the bellows extending, the line reads
        /// depthTableNum = N,PVPID Running,,,Extending,,, and so on.
        /// </summary>
        private static void writeSystemStateMessage()
        {
            sbTemp.Clear();
            sbTemp.Append("CPF State,");
            sbTemp.Append("depthTableNum = ");
            sbTemp.Append(depthTableNum.ToString());
            sbTemp.Append(",");
            if (runPVPID)
                sbTemp.Append("PVPID Running");
            sbTemp.Append(",");
            if (runDepthPID)
                sbTemp.Append("DepthPID Running");
            sbTemp.Append(",");
            if (parked)
                sbTemp.Append("Parked");
            sbTemp.Append(",");
            if (Elmo.extending)
                sbTemp.Append("Extending");
            sbTemp.Append(",");
            if (Elmo.retracting)
                sbTemp.Append("Retracting");
            sbTemp.Append(",");
            if (Elmo.motorStopped)
                sbTemp.Append("MotorStopped");
            sbTemp.Append(",");
            // The sub-state names are appended only in Descend and Ascend, so those lines carry
            // two extra fields.
            if (CPFState == CPFStates.Descend || CPFState == CPFStates.Ascend)
            {
                sbTemp.Append(MovingStateNames[(int)MovingState]);
                sbTemp.Append(",");
                sbTemp.Append(VelStateNames[(int)VelState]);
                sbTemp.Append(",");
            }
            // The comment goes in the comment column, with the current pressure, bellows position
            // and battery bus voltage in their own columns.
            EngrLogger.write(EngrLogger.ColumnNums.comment, EngrLogger.getPrefix(sbTemp), EngrLogger.ColumnNums.pressure, pressure, EngrLogger.ColumnNums.bellowsPosition, bellowsPosition, EngrLogger.ColumnNums.batteryBusVolts, batteryBusVolts);
        }
        /// <summary>
        /// Common entry step: stops the motor, logs the entry, turns both PIDs off, marks the entry
        /// as done and discards any earlier timeout. States that need a PID turn it back on after
        /// calling this.
        /// </summary>
        private static void basicStateEntry()
        {
            Elmo.stopMotor();
            EngrLogger.qWriter(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateEntry).ToString()));
            runPVPID = false;
            runDepthPID = false;
            stateEntry = false;
            // A timeout raised before this call is discarded. Only a timeout that fires after
            // entry ends the state.
            stateTimedout = false;
        }
    }
}
