using System.IO.Ports;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.IO;
using GHI.IO.Storage;       /* GHI.Hardware.dll v4.2.1 */
using SWModules;

namespace HWModules
{
	// This class creates a singleton SDStorage strictly to initially mount the SD card

	public sealed class SDStorage
	{

		private MotherBoard mb;

		private static SDStorage _instance;
		public AutoResetEvent evt = new AutoResetEvent(false);
        static GHI.IO.Storage.SDCard sdCard = null;

		public static SDStorage Instance
		{
			get
			{
				if (_instance == null)
					_instance = new SDStorage();

				return _instance;
			}
		}

		/// <summary>
		/// The card is mounted once, on first access to Instance, after the MotherBoard singleton
		/// has been obtained.
		/// </summary>
		private SDStorage()
		{

			mb = MotherBoard.Instance;

            sdCard = new GHI.IO.Storage.SDCard();
            sdCard.Mount();
		}
	}
}
