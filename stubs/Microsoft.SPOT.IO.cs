// Stand-in for the board's file system API (Microsoft.SPOT.IO): only the members the firmware
// calls. The SD card is the folder SD where the program runs, and its sizes are that disk's.
using System.IO;

namespace Microsoft.SPOT.IO
{
    public class VolumeInfo
    {
        DriveInfo drive;

        public VolumeInfo(string volumeName)
        {
            drive = new DriveInfo(Path.GetFullPath(volumeName));
            // The firmware joins a file name to this with the board's backslash, which the host
            // keeps in the name: the file lands in the folder as "\name".
            RootDirectory = volumeName + Path.DirectorySeparatorChar;
        }

        public readonly string RootDirectory;

        public long TotalSize
        {
            get { return drive.TotalSize; }
        }

        public long TotalFreeSpace
        {
            get { return drive.TotalFreeSpace; }
        }
    }
}
