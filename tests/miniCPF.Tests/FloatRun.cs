using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace miniCPF.Tests
{
    // Runs the firmware through the README's start command (stubs/start.sh) in a run folder of its
    // own, with the same stand-ins, and reads what it writes: the debug output, the console, the
    // log files on the card and the Elmo's commands.
    sealed class FloatRun : IDisposable
    {
        static readonly string top = FindTop();
        public readonly string Folder = Directory.CreateTempSubdirectory("minicpf-").FullName;
        readonly Process program = new Process();
        readonly List<string> output = new List<string>();

        public FloatRun()
        {
            program.StartInfo = new ProcessStartInfo("bash") { RedirectStandardOutput = true };
            program.StartInfo.ArgumentList.Add(Path.Combine(top, "stubs", "start.sh"));
            program.StartInfo.ArgumentList.Add(Folder);
            program.StartInfo.Environment["MINICPF_DLL"] = typeof(Program).Assembly.Location;
            program.OutputDataReceived += (sender, e) =>
            {
                if (e.Data != null)
                    lock (output)
                        output.Add(e.Data.Replace("\0", ""));
            };
            program.Start();
            program.BeginOutputReadLine();
            WaitUntil(() => File.Exists(Path.Combine(Folder, "console")), 20, "the console link");
        }

        static string FindTop()
        {
            string top = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(top, "stubs", "start.sh")))
                top = Path.GetDirectoryName(top);
            return top;
        }

        public static void WaitUntil(Func<bool> done, int seconds, string what)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                    Assert.Fail("Timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }

        // Waits for a debug output line from line `from` on that holds `text`; returns its index.
        public int WaitFor(string text, int seconds = 30, int from = 0)
        {
            return WaitFor(line => line.Contains(text), seconds, from, "\"" + text + "\"");
        }

        public int WaitFor(Predicate<string> match, int seconds, int from, string what)
        {
            int found = -1;
            WaitUntil(() =>
            {
                lock (output)
                    found = from > output.Count ? -1 : output.FindIndex(from, match);
                return found >= 0;
            }, seconds, what + " in the debug output");
            return found;
        }

        // Sends a console command as $NAME followed by CR LF.
        public void Send(string command)
        {
            File.WriteAllText(Path.Combine(Folder, "console"), "$" + command + "\r\n");
        }

        public void Set(string reading, string value)
        {
            File.WriteAllText(Path.Combine(Folder, reading), value + "\n");
        }

        // Sets the bellows position on both MTS and CN0254 channel 0, battery bus at 30.8 V.
        public void Bellows(double mm)
        {
            Set("mts-mm", mm.ToString(CultureInfo.InvariantCulture));
            Set("cn0254-volts", ((mm + 2.28125) / 22.8125).ToString("f5", CultureInfo.InvariantCulture) + " 3.5 0.5 0.4 0.4 0 0 0");
        }

        // GO and the readings carry the float from start to Descend.
        public void ReachDescend()
        {
            WaitFor("PreMissionDelay");
            Send("GO");
            WaitFor("ABSetBellows");
            Bellows(72.4);
            WaitFor("AB Retract");
            Set("dgh-reading", "4.0"); // pressure 0.26
            WaitFor("Descend");
        }

        // Whether any process holds the file open, by the links in /proc/<pid>/fd.
        public static bool IsOpen(string file)
        {
            foreach (string process in Directory.GetDirectories("/proc"))
            {
                try
                {
                    if (Directory.GetFiles(Path.Combine(process, "fd")).Any(fd => new FileInfo(fd).LinkTarget == file))
                        return true;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return false;
        }

        // All that the firmware sent on the console.
        public string Console
        {
            get { return File.ReadAllText(Path.Combine(Folder, "console.log")).Replace("\0", ""); }
        }

        // Receives an upload on the console with Debian's rx, as the README says.
        public void ReceiveByXModem(string file)
        {
            var info = new ProcessStartInfo("bash", new[] { "-c", "cat console | rx -c " + file + " > console" }) { WorkingDirectory = Folder, RedirectStandardError = true };
            using var receiver = Process.Start(info);
            string messages = receiver.StandardError.ReadToEnd();
            Assert.True(receiver.WaitForExit(90000), "rx did not end");
            Assert.True(receiver.ExitCode == 0, messages);
        }

        public void Exit()
        {
            Send("exit");
            Assert.True(program.WaitForExit(20000), "the program did not end on EXIT");
        }

        // The log files on the card, oldest first by the time in their names.
        public string[] LogFiles()
        {
            return Directory.GetFiles(Path.Combine(Folder, "SD"))
                .OrderBy(file => DateTime.ParseExact(Path.GetFileName(file).TrimStart('\\'), "yyyy-M-d'T'H-m-s", CultureInfo.InvariantCulture)).ToArray();
        }

        public string Log(int file = 0)
        {
            return File.ReadAllText(LogFiles()[file]).Replace("\0", "");
        }

        public string[] Output
        {
            get
            {
                lock (output)
                    return output.ToArray();
            }
        }

        // The states that rows carry, in the order they first appear.
        public static string[] States(IEnumerable<string> rows)
        {
            return rows.Select(row => row.Split('\t')).Where(fields => fields.Length > 3 && fields[0] != "Date")
                .Select(fields => fields[2].Trim()).Distinct().ToArray();
        }

        // The jog velocities the Elmo was sent, in order.
        public int[] JogVelocities()
        {
            string commands = Path.Combine(Folder, "elmo-commands");
            return Regex.Matches(File.Exists(commands) ? File.ReadAllText(commands) : "", @"JV=(-?\d+);")
                .Select(match => int.Parse(match.Groups[1].Value)).ToArray();
        }

        public void Dispose()
        {
            if (!program.HasExited)
                program.Kill(true);
            program.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }
}
