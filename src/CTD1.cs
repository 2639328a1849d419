namespace HWModules
{
	/// <summary>
	/// Fixed to COM1 at 9600 baud, 8 data bits, no parity and one stop bit, without STX framing.
	/// </summary>
	public sealed class CTD1 : SBE41CTD
	{
		// This Class is a singleton: only one instance allowed
		
		private static CTD1 instance;
		
		private CTD1() : base("CTD1", "COM1", 9600, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One, 5000,
			20, /* useSTX */false, /* STX */0)
		{
		}

		public static CTD1 Instance
		{
			get
			{
				if (instance == null)
				{
					instance = new CTD1();
				}
				return instance;
			}
		}
	}
}
