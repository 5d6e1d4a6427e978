// Stand-in for the legacy system calls of the agent's host: the free space of a disk.
using System.IO;

namespace Legacy.Kernel
{
    public static class WinAPI
    {
        /// <summary>
        /// The free bytes of the disk that holds the path.
        /// </summary>
        public static long GetFreeDiskSpace(string path)
        {
            return new DriveInfo(Path.GetFullPath(path)).AvailableFreeSpace;
        }
    }
}
