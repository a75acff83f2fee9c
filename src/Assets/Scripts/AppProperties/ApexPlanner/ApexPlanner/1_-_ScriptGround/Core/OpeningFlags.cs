using System;

	// Bits of Opening.flags.
	[Flags]
	public enum OpeningFlags
	{
		IsWindow = 1<<0
	}
