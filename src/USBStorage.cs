/*
 * Sets up USB host mass storage once: the singleton attaches removable-media Insert and Eject
 * handlers and a mass-storage connection handler, then starts the host controller. A connected
 * device is mounted, and the resulting Insert event records the volume root and prints its
 * entries, or formats the volume as FAT if it is unformatted. Both paths then set evt, so a thread
 * waiting on it can go on once storage is ready.
 */
using System.IO;
using System.IO.Ports;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.IO;
using GHI.Usb;
using GHI.Usb.Host;
using SWModules;

namespace HWModules
{
	// This class creates a singleton USBStorage which is used to set up the USB
	// protocol stack for USB memory and to handle USB insertions and removals

	public sealed class USBStorage
	{
		private static MassStorage USB;
		private static string sRootDirectory;
		private static USBStorage _instance;
		public AutoResetEvent evt = new AutoResetEvent(false);

		public static USBStorage Instance
		{
			get
			{
				if (_instance == null)
					_instance = new USBStorage();

				return _instance;
			}
		}

		private USBStorage()
		{
			// Handlers are attached before Controller.Start, so they are in place when the
			// controller begins reporting devices.
			Microsoft.SPOT.IO.RemovableMedia.Insert += new InsertEventHandler(Inserted);
			GHI.Usb.Host.Controller.MassStorageConnected += new GHI.Usb.Host.Controller.MassStorageConnectedEventHandler((sender, massStorage) =>
			{
				USB = massStorage;
				USB.Mount();
			});
			Microsoft.SPOT.IO.RemovableMedia.Eject += new EjectEventHandler(Ejected);
			GHI.Usb.Host.Controller.Start();
		}

		private void Inserted(object sender, MediaEventArgs e)
		{
			if (e.Volume.IsFormatted)
			{
				sRootDirectory = e.Volume.RootDirectory;
				string[] dirs = Directory.GetDirectories(e.Volume.RootDirectory);
				for (int i = 0; i < dirs.Length; i++)
					dirs = Directory.GetFiles(e.Volume.RootDirectory);

				for (int i = 0; i < dirs.Length; i++)
					Debug.Print(dirs[i]);
			}
			else
			{
                // An unformatted volume is formatted as FAT, which erases it, before its root is
                // recorded.
                e.Volume.Format("FAT", 0);
                sRootDirectory = e.Volume.RootDirectory;
			}

			evt.Set();

		}

		private void Ejected(object sender, MediaEventArgs e)
		{
		}
	}
}
