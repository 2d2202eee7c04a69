// Stand-in for the board maker's SDK (GHI.Premium): only the members the firmware calls. The SD
// card is the folder SD where the program runs; the host clock stands for the real-time clock.
using System;
using System.IO;

namespace GHI.Premium.IO
{
    public class PersistentStorage
    {
        string deviceName;

        public PersistentStorage(string deviceName)
        {
            this.deviceName = deviceName;
        }

        public void MountFileSystem()
        {
            Directory.CreateDirectory(deviceName);
        }

        public void UnmountFileSystem()
        {
        }
    }
}

namespace GHI.Premium.Hardware
{
    public static class RealTimeClock
    {
        public static DateTime GetTime()
        {
            return DateTime.Now;
        }

        public static void SetTime(DateTime time)
        {
        }
    }
}

namespace GHI.Premium.System
{
}
