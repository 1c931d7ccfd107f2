/*
 * Builds a joystick HID report descriptor in native memory and hosts the program's entry point,
 * alongside imports of registry, C runtime and vJoy library functions. Main starts the Windows
 * Forms UI with Form1. CreateHidReportDesc clamps its counts and allocates a zeroed buffer with
 * calloc. It then appends bytes through EmitByte and EmitShort, which share a moving cursor and a
 * running size passed by reference. The caller receives the buffer start through the data pointer
 * and the byte count as the return value.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows.Forms;
using vJoyConf;

internal class Module1
{
	/// <summary>
	/// FixedAddressValueType keeps this static struct at one address for its whole lifetime, so a
	/// pointer to it stays valid.
	/// </summary>
	[FixedAddressValueType]
	internal static Guid GUID_DEVINTERFACE_VJOY;

	/// <summary>
	/// These registry imports return a Win32 status code, zero on success, instead of throwing, and
	/// pass key handles as raw pointers.
	/// </summary>
	[DllImport("ADVAPI32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "RegSetValueExW")]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int RegSetValueExW(HKEY__* key, char* valueName, uint reserved, uint type, byte* data, uint size);

	[DllImport("ADVAPI32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "RegCreateKeyW")]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int RegCreateKeyW(HKEY__* key, char* subKey, HKEY__** result);

	[DllImport("ADVAPI32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "RegCloseKey")]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int RegCloseKey(HKEY__* key);

	[DllImport("ADVAPI32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "RegDeleteKeyW")]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int RegDeleteKeyW(HKEY__* key, char* subKey);

	[DllImport("ADVAPI32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "RegOpenKeyExW")]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int RegOpenKeyExW(HKEY__* key, char* subKey, uint options, uint access, HKEY__** result);

	/// <summary>
	/// Memory from these C runtime allocators must be released through the same runtime's free or
	/// delete, not through .NET allocation APIs.
	/// </summary>
	[DllImport("MSVCR120.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "realloc")]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void* realloc(void* block, uint size);

	[DllImport("MSVCR120.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "calloc")]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void* calloc(uint count, uint size);

	[DllImport("MSVCR120.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "malloc")]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void* malloc(uint size);

	[DllImport("MSVCR120.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "??2@YAPAXI@Z")]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void* @new(uint size);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("vJoyInterface.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GetvJoyVersion")]
	internal static extern short GetvJoyVersion();

	/// <summary>
	/// This function is imported by ordinal 13 rather than by an exported name, so that ordinal
	/// must match the DLL that gets loaded.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[DllImport("vJoyInstall.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "#13")]
	internal static extern void refresh_vjoy_specific(ushort deviceId);

	[DllImport("vJoyInterface.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GetVJDStatus")]
	[SuppressUnmanagedCodeSecurity]
	internal static extern VjdStat GetVJDStatus(uint deviceId);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("MSVCR120.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "memmove")]
	internal unsafe static extern void* memmove(void* destination, void* source, uint count);

	[DllImport("MSVCR120.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "??3@YAXPAX@Z")]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void @delete(void* block);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("MSVCR120.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "free")]
	internal unsafe static extern void free(void* block);

	/// <summary>
	/// Windows Forms needs STAThread. SetCompatibleTextRenderingDefault must run before any window
	/// is created, which is why it comes before Form1 is constructed.
	/// </summary>
	[STAThread]
	internal static int Main(string[] args)
	{
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(defaultValue: false);
		// Application.Run blocks until the main form closes, and the exit code is then always 0.
		Application.Run(new Form1());
		return 0;
	}

	/// <summary>
	/// The axes argument must point to at least eight bools. The return value is the number of
	/// bytes written into the buffer handed back through data.
	/// </summary>
	internal unsafe static int CreateHidReportDesc(void** data, uint nButtons, bool* axes, int nPovHatsCont, int nPovHatsDir, byte ReportId)
	{
		// With these clamps the largest descriptor is 121 bytes (eight axes, four continuous hats,
		// 127 buttons), well inside the 1023-byte buffer.
		if (nButtons > 128)
		{
			nButtons = 128u;
		}
		if (nPovHatsCont < 0)
		{
			nPovHatsCont = 0;
		}
		else if (nPovHatsCont > 4)
		{
			nPovHatsCont = 4;
		}
		if (nPovHatsDir < 0)
		{
			nPovHatsDir = 0;
		}
		else if (nPovHatsDir > 4)
		{
			nPovHatsDir = 4;
		}

		// calloc zeroes the buffer, and start keeps its beginning because cursor moves on every
		// emit. Nothing here frees the buffer, so it passes to the caller.
		byte* cursor = (byte*)calloc(1023u, 1u);
		byte* start = cursor;
		int size = 0;

		// Joystick application collection with the report id
		EmitByte(ref cursor, ref size, 5);
		EmitByte(ref cursor, ref size, 1);
		EmitByte(ref cursor, ref size, 21);
		EmitByte(ref cursor, ref size, 0);
		EmitByte(ref cursor, ref size, 9);
		EmitByte(ref cursor, ref size, 4);
		EmitByte(ref cursor, ref size, 161);
		EmitByte(ref cursor, ref size, 1);
		EmitByte(ref cursor, ref size, 5);
		EmitByte(ref cursor, ref size, 1);
		EmitByte(ref cursor, ref size, 133);
		// The caller-supplied report id goes into the header, so the same layout can be built for
		// different ids.
		EmitByte(ref cursor, ref size, ReportId);
		EmitByte(ref cursor, ref size, 9);
		EmitByte(ref cursor, ref size, 1);
		EmitByte(ref cursor, ref size, 21);
		EmitByte(ref cursor, ref size, 0);
		EmitByte(ref cursor, ref size, 38);
		// EmitShort stores two bytes at once and adds 2 to size.
		EmitShort(ref cursor, ref size, 32767);
		EmitByte(ref cursor, ref size, 117);
		EmitByte(ref cursor, ref size, 32);
		EmitByte(ref cursor, ref size, 149);
		EmitByte(ref cursor, ref size, 1);
		EmitByte(ref cursor, ref size, 161);
		EmitByte(ref cursor, ref size, 0);

		// Eight axes, each either reported or padded
		for (int i = 0; i < 8; i++)
		{
			// A bool takes one byte, so entry i is read as a byte and any nonzero value counts as
			// present. A present axis writes four bytes with 48 + i (48 for entry 0, 55 for entry
			// 7), and an absent one writes two. For example, axes 0 and 2 alone give 2*4 + 6*2 =
			// 20 bytes.
			if (*((byte*)axes + i) != 0)
			{
				EmitByte(ref cursor, ref size, 9);
				EmitByte(ref cursor, ref size, (byte)(48 + i));
				EmitByte(ref cursor, ref size, 129);
				EmitByte(ref cursor, ref size, 2);
			}
			else
			{
				EmitByte(ref cursor, ref size, 129);
				EmitByte(ref cursor, ref size, 1);
			}
		}
		EmitByte(ref cursor, ref size, 192);

		// Direction hats take priority: with nPovHatsDir = 1 and nPovHatsCont = 3, only the
		// direction block is written.
		if (nPovHatsDir != 0)
		{
			EmitByte(ref cursor, ref size, 21);
			EmitByte(ref cursor, ref size, 0);
			EmitByte(ref cursor, ref size, 37);
			EmitByte(ref cursor, ref size, 3);
			EmitByte(ref cursor, ref size, 53);
			EmitByte(ref cursor, ref size, 0);
			EmitByte(ref cursor, ref size, 70);
			EmitShort(ref cursor, ref size, 270);
			EmitByte(ref cursor, ref size, 101);
			EmitByte(ref cursor, ref size, 20);
			EmitByte(ref cursor, ref size, 117);
			EmitByte(ref cursor, ref size, 4);
			EmitByte(ref cursor, ref size, 149);
			EmitByte(ref cursor, ref size, 1);
			// Each direction hat adds one four-byte group.
			for (int i = 0; i < nPovHatsDir; i++)
			{
				EmitByte(ref cursor, ref size, 9);
				EmitByte(ref cursor, ref size, 57);
				EmitByte(ref cursor, ref size, 129);
				EmitByte(ref cursor, ref size, 2);
			}
			EmitByte(ref cursor, ref size, 149);
			// The pad count is 32 minus the hat count, so 2 hats give 30.
			EmitByte(ref cursor, ref size, (byte)(32 - nPovHatsDir));
			EmitByte(ref cursor, ref size, 129);
			EmitByte(ref cursor, ref size, 1);
		}
		else if (nPovHatsCont != 0)
		{
			EmitByte(ref cursor, ref size, 21);
			EmitByte(ref cursor, ref size, 0);
			EmitByte(ref cursor, ref size, 39);
			EmitShort(ref cursor, ref size, unchecked((short)35900));
			EmitShort(ref cursor, ref size, 0);
			EmitByte(ref cursor, ref size, 53);
			EmitByte(ref cursor, ref size, 0);
			EmitByte(ref cursor, ref size, 71);
			EmitShort(ref cursor, ref size, unchecked((short)35900));
			EmitShort(ref cursor, ref size, 0);
			EmitByte(ref cursor, ref size, 101);
			EmitByte(ref cursor, ref size, 20);
			EmitByte(ref cursor, ref size, 117);
			EmitByte(ref cursor, ref size, 32);
			EmitByte(ref cursor, ref size, 149);
			EmitByte(ref cursor, ref size, 1);
			for (int i = 0; i < nPovHatsCont; i++)
			{
				EmitByte(ref cursor, ref size, 9);
				EmitByte(ref cursor, ref size, 57);
				EmitByte(ref cursor, ref size, 129);
				EmitByte(ref cursor, ref size, 2);
			}
			// Only fewer than four hats need this padding block. One hat gives a count of 3, and
			// four hats skip the block.
			if (nPovHatsCont < 4)
			{
				EmitByte(ref cursor, ref size, 149);
				EmitByte(ref cursor, ref size, (byte)(4 - nPovHatsCont));
				EmitByte(ref cursor, ref size, 129);
				EmitByte(ref cursor, ref size, 1);
			}
		}
		else
		{
			// With no hats of either kind, a fixed six-byte block is written in place of both hat
			// blocks.
			EmitByte(ref cursor, ref size, 117);
			EmitByte(ref cursor, ref size, 32);
			EmitByte(ref cursor, ref size, 149);
			EmitByte(ref cursor, ref size, 4);
			EmitByte(ref cursor, ref size, 129);
			EmitByte(ref cursor, ref size, 1);
		}

		// Buttons, padded to 128 bits
		EmitByte(ref cursor, ref size, 5);
		EmitByte(ref cursor, ref size, 9);
		EmitByte(ref cursor, ref size, 21);
		EmitByte(ref cursor, ref size, 0);
		EmitByte(ref cursor, ref size, 37);
		EmitByte(ref cursor, ref size, 1);
		EmitByte(ref cursor, ref size, 85);
		EmitByte(ref cursor, ref size, 0);
		EmitByte(ref cursor, ref size, 101);
		EmitByte(ref cursor, ref size, 0);
		EmitByte(ref cursor, ref size, 25);
		EmitByte(ref cursor, ref size, 1);
		EmitByte(ref cursor, ref size, 41);
		// nButtons is at most 128 here, so the byte cast keeps its value. Zero buttons gives a
		// zero count, followed by padding of 128.
		byte buttonCount = (byte)nButtons;
		EmitByte(ref cursor, ref size, buttonCount);
		EmitByte(ref cursor, ref size, 117);
		EmitByte(ref cursor, ref size, 1);
		EmitByte(ref cursor, ref size, 149);
		EmitByte(ref cursor, ref size, buttonCount);
		EmitByte(ref cursor, ref size, 129);
		EmitByte(ref cursor, ref size, 2);
		// The padding is 128 minus the button count, so 20 buttons give 108. At exactly 128
		// buttons no padding is written.
		if (nButtons < 128)
		{
			EmitByte(ref cursor, ref size, 117);
			EmitByte(ref cursor, ref size, (byte)(128 - nButtons));
			EmitByte(ref cursor, ref size, 149);
			EmitByte(ref cursor, ref size, 1);
			EmitByte(ref cursor, ref size, 129);
			EmitByte(ref cursor, ref size, 1);
		}
		EmitByte(ref cursor, ref size, 192);
		*data = start;
		return size;
	}

	/// <summary>
	/// Size is incremented before the write, so it counts every byte written including this one.
	/// The value is then stored and the cursor moves forward by one.
	/// </summary>
	private unsafe static void EmitByte(ref byte* cursor, ref int size, byte value)
	{
		if (++size > 1023)
		{
			cursor = (byte*)realloc(cursor, 2023u);
		}
		*cursor = value;
		cursor++;
	}

	/// <summary>
	/// The short is written as two bytes in the machine's byte order through an unaligned store at
	/// the cursor. Size grows by 2 before the check, matching EmitByte's counting.
	/// </summary>
	private unsafe static void EmitShort(ref byte* cursor, ref int size, short value)
	{
		size += 2;
		if (size > 1023)
		{
			cursor = (byte*)realloc(cursor, 2023u);
		}
		*(short*)cursor = value;
		cursor += 2;
	}
}
