// Stand-in for NETMF's Microsoft.SPOT.IO (VolumeInfo, RemovableMedia, MediaEventArgs). A volume named
// "\SD" or "\USB" is the folder SD/ or USB/ in the working directory.
using System;
using System.IO;

namespace Microsoft.SPOT.IO
{
    public delegate void InsertEventHandler(object sender, MediaEventArgs e);
    public delegate void EjectEventHandler(object sender, MediaEventArgs e);

    public class VolumeInfo
    {
        public VolumeInfo(string volumeName)
        {
            Name = volumeName.TrimStart('\\', '/');
        }

        public string Name { get; private set; }

        /// <summary>The volume's folder, relative to the working directory.</summary>
        public string RootDirectory
        {
            get { return Name; }
        }

        /// <summary>A volume is formatted once its folder exists.</summary>
        public bool IsFormatted
        {
            get { return Directory.Exists(Name); }
        }

        public long TotalSize
        {
            get { return new DriveInfo(Path.GetFullPath(".")).TotalSize; }
        }

        public long TotalFreeSpace
        {
            get { return new DriveInfo(Path.GetFullPath(".")).TotalFreeSpace; }
        }

        /// <summary>Formatting empties the volume's folder.</summary>
        public void Format(string fileSystem, uint parameter)
        {
            if (Directory.Exists(Name))
                Directory.Delete(Name, true);
            Directory.CreateDirectory(Name);
        }
    }

    public class MediaEventArgs
    {
        public MediaEventArgs(VolumeInfo volume, DateTime time)
        {
            Volume = volume;
            Time = time;
        }

        public VolumeInfo Volume { get; private set; }
        public DateTime Time { get; private set; }
    }

    public static class RemovableMedia
    {
        public static event InsertEventHandler Insert;
        public static event EjectEventHandler Eject;

        /// <summary>Raised by the storage stand-ins when a volume is mounted or removed.</summary>
        internal static void RaiseInsert(VolumeInfo volume)
        {
            InsertEventHandler handler = Insert;
            if (handler != null)
                handler(null, new MediaEventArgs(volume, DateTime.Now));
        }

        internal static void RaiseEject(VolumeInfo volume)
        {
            EjectEventHandler handler = Eject;
            if (handler != null)
                handler(null, new MediaEventArgs(volume, DateTime.Now));
        }
    }
}
