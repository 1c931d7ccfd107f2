namespace vJoyConf
{
	/// <summary>
	/// An open registry key. Native code owns it, so it is only ever handled through pointers.
	/// </summary>
	internal struct HKEY__
	{
	}

	/// <summary>
	/// What the driver answers for a device.
	/// </summary>
	internal enum VjdStat
	{
		Own,
		Free,
		Busy,
		Missing,
		Unknown
	}
}
