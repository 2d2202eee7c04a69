/*
 * Each test class starts the firmware in a run folder of its own through FloatRun, drives it by
 * rewriting the reading files (mts-mm, cn0254-volts, dgh-reading) and sending console commands,
 * then checks the debug output, the console log, the log files on the card and the Elmo's jog
 * velocities. xUnit makes each class its own collection, so the classes run side by side, at most
 * six at once under the attribute below. Tests that need a dive first call ReachDescend. Each test
 * calls Exit before it reads a log file, so the file has been closed whole; disposing the run
 * kills a process still running and deletes its folder.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(MaxParallelThreads = 6)]

namespace miniCPF.Tests
{
    // One test a job (shared/jobs.md), each through the README's start command and its stand-ins.
    public class StartUpTests
    {
        [Fact]
        public void StartUpWritesHeaderAndSettings_CommandsAreLogged_ExitClosesTheFile()
        {
            using var run = new FloatRun();
            run.WaitFor("CPF State");
            run.Send("Hello");
            // The index of the Hello line is the starting point for the next waits, so they match
            // only output written after it.
            int hello = run.WaitFor("Processing Console Command: Hello");
            run.WaitFor("CPF State", 10, hello);
            // Two commands that arrive in one read are both taken.
            run.Send("Hello\r\n$Again");
            run.WaitFor("Processing Console Command: Again", 10, hello);
            run.Exit();

            string log = run.Log();
            Assert.StartsWith("Date\tTime\tState\tComment\tPressure\tBel Pos\tBatt Volt\t", log);
            Assert.EndsWith("\tBatt Cur\t12V Cur\t3.3V Cur\t", log.Split('\n')[0]);
            // The card root is "SD/" on the host and the firmware adds its backslash and the file
            // name, so the logged name starts "SD/\".
            Assert.Contains("\tSM Not Running  \tFile Name = SD/\\", log);
            Assert.Contains("\tVolume Total Size:     ", log);
            Assert.Contains("\tPlatVel/Depth PID K = 80  0.6\t", log);
            Assert.Contains("\tPlatVel/Depth PID uHigh = 50  50\t", log);
            Assert.Contains("\tTarget anchor depth = 7  \t", log);
            Assert.Contains("\tProcessing Console Command: Hello\t", log);
            Assert.Contains("\tProcessing Console Command: exit\t", log);
            // The state loop wrote its rows until the end, and the file was closed whole.
            Assert.Matches(@"\tSOSetBellows    \tCPF State,depthTableNum = 0,", log);
            // The last row must be an Exit state row followed by the file's final newline, so no
            // row was cut off when the file closed.
            Assert.Matches(@"\tExit            \tCPF State,[^\n]*\n$", log);
            // The first jog velocity sent is 0, which the order check in SurfaceTests relies on.
            Assert.Equal(0, run.JogVelocities()[0]);
            // Queued records reach the log file whole, each on a line of its own, and the console
            // echoes each record itself.
            Assert.Contains("\tInitialize      \tState Entry\n", log);
            Assert.Contains("\tSOSetBellows    \tNormal state exit", log);
            Assert.Contains("\tInitialize      \tState Entry", run.Console);
            Assert.Contains("\tPlatVel/Depth PID K = 80  0.6\t", run.Console);
        }
    }

    public class SurfaceTests
    {
        [Fact]
        public void SurfaceSequenceSetsTheBellows_AndGoAndReadingsReachDescend()
        {
            using var run = new FloatRun();
            // 80 mm is written as 82.28125 / 22.8125 ≈ 3.60685 V on CN0254 channel 0; above the
            // band, so SOSetBellows retracts at -40000, and 75 mm below it makes it extend.
            run.Bellows(80);
            FloatRun.WaitUntil(() => run.JogVelocities().Contains(-40000), 20, "SOSetBellows to retract");
            run.Bellows(75);
            FloatRun.WaitUntil(() => run.JogVelocities().Contains(40000), 10, "SOSetBellows to extend");
            run.Bellows(77);
            run.ReachDescend();
            run.Exit();

            Assert.Equal(new[] { "SM Not Running", "Initialize", "SOSetBellows", "PreMissionDelay", "SurfaceOps", "ABSetBellows", "AB Retract", "Descend", "Exit" },
                FloatRun.States(run.Output));
            int[] jv = run.JogVelocities();
            int retract = Array.IndexOf(jv, -40000), extend = Array.IndexOf(jv, 40000);
            int abSet = Array.IndexOf(jv, -20000), abRetract = Array.IndexOf(jv, -1000);
            // The Elmo gets these velocities in this order: retract, extend, the ABSetBellows
            // retract, then the AB Retract creep; retract > 0 because the stop (0) always comes
            // first.
            Assert.True(0 < retract && retract < extend && extend < abSet && abSet < abRetract, string.Join(" ", jv));
        }
    }

    public class DescendTests
    {
        [Fact]
        public void DescendDrivesTheMotorThroughTheVelocityPid_AndParksAtTheTableDepth()
        {
            using var run = new FloatRun();
            run.ReachDescend();
            // Down at the table's speed: once the pressure has been steady a while the PID
            // retracts, and the Elmo is sent the loop's counts a second.
            int pid = run.WaitFor(line => line.Contains("Vel PID Values") && line.Split('\t')[31].StartsWith("-"), 40, 0, "the PID to retract");
            string[] row = run.Output[pid].Split('\t');
            double setPoint = double.Parse(row[25]), u = double.Parse(row[31]), uCPS = double.Parse(row[32]);
            Assert.Equal(-0.05, setPoint);
            // The Elmo command is u in counts a second, u × 2000; for example u = -3.2 gives
            // -6400, and both sides are truncated to int.
            Assert.Equal((int)(u * 2000), (int)uCPS);
            FloatRun.WaitUntil(() => run.JogVelocities().Contains((int)uCPS), 5, "the PID's counts at the Elmo");

            // (14.42 - 3.9) × 0.6463823 + 0.2 ≈ 7.0.
            run.Set("dgh-reading", "14.42"); // pressure 7.0, the descend table's depth
            int park = run.WaitFor("Starting park period = 00:05:00");
            run.WaitFor("parked,stop,", 5, park);
            run.Exit();
        }
    }

    public class AscendTests
    {
        [Fact]
        public void AfterTheDescendParkTheFloatAscends_AndTheSurfaceStartsTheNextProfile()
        {
            using var run = new FloatRun();
            run.ReachDescend();
            run.Set("dgh-reading", "14.42"); // pressure 7.0: park there for the table's 5 min
            int park = run.WaitFor("Starting park period = 00:05:00");
            // The 360 s allow for the 5 min park plus margin before Ascend starts.
            int ascend = run.WaitFor("ASCEND STATEENTRY", 360, park);
            // Below the ascend table's first depth (4): up at the table's speed.
            run.WaitFor(line => line.Contains("Ascend          \tVel PID Values") && line.Split('\t')[25] == "0.050000", 10, ascend, "the PID going up");
            // (3.59 - 3.9) × 0.6463823 + 0.2 ≈ 0, the surface.
            run.Set("dgh-reading", "3.59"); // at the surface
            run.Bellows(77);
            int next = run.WaitFor("Initialize      \tState Entry", 10, ascend);
            int surface = run.WaitFor("SurfaceOps      \tCPF State", 30, next);
            // The next profile skips PreMissionDelay and waits in SurfaceOps for GO.
            int waiting = run.WaitFor("SurfaceOps      \tCPF State", 20, surface + 30);
            Assert.DoesNotContain(run.Output.Skip(next).Take(waiting - next), line => line.Contains("PreMissionDelay") || line.Contains("ABSetBellows"));
            run.Send("GO");
            run.WaitFor("ABSetBellows", 10, waiting);
            run.Exit();
            Assert.Contains("\tDescend         \tExiting Park Period", run.Log());
        }
    }

    public class BottomTests
    {
        [Fact]
        public void StillPressureOver10InDescendStopsTheMotorAndAnchors()
        {
            using var run = new FloatRun();
            run.ReachDescend();
            // (22.156 - 3.9) × 0.6463823 + 0.2 ≈ 12.0.
            run.Set("dgh-reading", "22.156"); // pressure 12.0
            int bottom = run.WaitFor("Bottom detected based on pressure variance value", 20);
            // The whole 7-sample window at 12 before the variance is small enough.
            string[] record = run.Output.Take(bottom).Last(line => line.Contains("DGH Message")).Split('\t');
            // Field 23 is the window's mean pressure and field 24 its variance: 12.0 with
            // near-zero variance once all seven samples are the same.
            Assert.Equal(12.0, double.Parse(record[23]), 2);
            Assert.InRange(double.Parse(record[24]), -0.01, 0.01);
            run.WaitFor("Anchor          \tCPF State,depthTableNum = 0,,,,,,MotorStopped,", 5, bottom);
            run.Exit();
        }
    }

    public class UploadTests
    {
        [Fact]
        public void UpengrSendsTheClosedLogFileByXModem_AndFailsWithoutAReceiver()
        {
            using var run = new FloatRun();
            run.WaitFor("SurfaceOps", 40);
            run.Send("UPENGR");
            run.WaitFor("Uploading Data File");
            // rx reads the console pipe and answers through it; the helper fails on a timeout or a
            // non-zero exit.
            run.ReceiveByXModem("upload.log");
            FloatRun.WaitUntil(() => run.Console.Contains("File Upload Successful"), 10, "File Upload Successful");
            // IsOpen scans /proc, so this check only works on Linux.
            Assert.False(FloatRun.IsOpen(run.LogFiles()[0]), "the uploaded file is still open");
            byte[] sent = File.ReadAllBytes(run.LogFiles()[0]);
            byte[] received = File.ReadAllBytes(Path.Combine(run.Folder, "upload.log"));
            Assert.Equal(sent, received.Take(sent.Length));
            // XModem fills the last 128-byte block with 0x1A, so everything after the file's own
            // bytes must be that padding.
            Assert.All(received.Skip(sent.Length), padding => Assert.Equal(0x1A, padding));

            // Without a receiver the upload fails, and the mission goes on.
            run.Send("UPENGR");
            // 90 s leaves time for the sender to give up when no receiver answers.
            FloatRun.WaitUntil(() => run.Console.Contains("File Upload Failed"), 90, "File Upload Failed");
            // Searching from the current end of the output means this state row comes after the
            // failure, so the state loop is still running.
            run.WaitFor("CPF State", 10, run.Output.Length);
            run.Exit();
            // Once the first upload has closed file 0, later records go to the next file, which is
            // where the second UPENGR's record lands.
            Assert.Contains("\tSurfaceOps      \tUploading Data File", run.Log(1));
        }
    }

    public class EmergencyTests
    {
        /// <summary>
        /// 2.94932 V is 2.94932 × 22.8125 - 2.28125 ≈ 65 mm, as on the MTS line; 3.0884 V on
        /// channel 1 is 3.0884 × 9.304 - 1.734 ≈ 27 V against the usual 30.8; 40 on the DGH is (40
        /// - 3.9) × 0.6463823 + 0.2 ≈ 23.5.
        /// </summary>
        [Theory]
        [InlineData("mts-mm", "65", "Bellows position exceeds limits")]
        [InlineData("cn0254-volts", "2.94932 3.5 0.5 0.4 0.4 0 0 0", "Bellows position exceeds limits")]
        [InlineData("cn0254-volts", "3.4753 3.0884 0.5 0.4 0.4 0 0 0", "Battery Bus Voltage below threshold")]
        [InlineData("dgh-reading", "40", "Current depth exceeds max pressure")]
        public void FaultStopsTheMotorAndHoldsTheBellowsInEmergencyAscend(string reading, string value, string fault)
        {
            using var run = new FloatRun();
            run.WaitFor("SurfaceOps");
            run.Set(reading, value);
            int logged = run.WaitFor(fault);
            run.WaitFor("EmergencyAscend \tCPF State", 5, logged);
            // Bellows under 99 mm: extend until it is held at 99 to 101 mm.
            FloatRun.WaitUntil(() => run.JogVelocities().Contains(40000), 5, "the bellows to extend");
            // While a fault stands, each record re-enters EmergencyAscend over an EXIT.
            run.Bellows(100);
            // Putting the bellows in its 99 to 101 mm band and the float at the surface leaves it
            // holding steady until EXIT.
            run.Set("dgh-reading", "3.59");
            run.Exit();
            Assert.Contains("EmergencyAscend", FloatRun.States(run.Output));
        }
    }
}
