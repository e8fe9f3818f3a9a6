using System.Runtime.InteropServices;

namespace Mural.Core;

/// <summary>
/// The Windows lock screen picture, reached through WinRT without projections.
/// </summary>
public static class LockScreen
{
	private static readonly Guid LockScreenStatics = new("3EE9D3AD-B607-40AE-B426-7631D9821269");
	private static readonly Guid StorageFileStatics = new("5984C710-DAF2-43C8-8BB4-A4D3EACFD03F");
	private static readonly Guid AsyncInfo         = new("00000036-0000-0000-C000-000000000046");

	/// <summary>
	/// Whether Group Policy fixes the lock screen.
	/// </summary>
	public static bool PolicyBlocks
	{
		get
		{
			try
			{
				using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
					@"SOFTWARE\Policies\Microsoft\Windows\Personalization");

				if (key is null)
					return false;

				if (key.GetValue("NoChangingLockScreen") is int n && n != 0)
					return true;

				// A fixed image path, or the lock screen being turned off, also counts as the
				// policy blocking the lock screen.
				return key.GetValue("LockScreenImage") is string s && s.Length > 0
				    || (key.GetValue("NoLockScreen") is int b && b != 0);
			}
			catch { return false; }
		}
	}

	/// <summary>Whether policy allows it and the runtime can provide the type at all.</summary>
	public static bool Possible
	{
		get
		{
			// The first answer is cached for the life of the process, so later policy changes are
			// not seen.
			if (_possible is { } p)
				return p;

			var possible = false;
			try
			{
				if (!PolicyBlocks)
				{
					// Only tests whether the activation factory can be obtained. The reference is
					// released straight away.
					var f = Factory("Windows.System.UserProfile.LockScreen", LockScreenStatics);
					possible = f != 0;
					Release(f);
				}
			}
			catch { }

			_possible = possible;
			return possible;
		}
	}

	private static bool? _possible;

	// ------------------------------------------------------- combase bindings

	[DllImport("combase.dll", CharSet = CharSet.Unicode)]
	private static extern int WindowsCreateString(
		string text, int length, out nint hstring);

	[DllImport("combase.dll")]
	private static extern int WindowsDeleteString(nint hstring);

	[DllImport("combase.dll")]
	private static extern unsafe char* WindowsGetStringRawBuffer(
		nint hstring, out uint length);

	[DllImport("combase.dll")]
	private static extern int RoGetActivationFactory(
		nint classId, in Guid iid, out nint factory);

	// ------------------------------------------------------- vtable plumbing

	/// <summary>WinRT interfaces put their three IUnknown methods first, then their own.</summary>
	private static unsafe void** Table(nint p) => *(void***)p;

	private static void Release(nint p)
	{
		if (p != 0) Marshal.Release(p);
	}

	private static nint Factory(string name, in Guid iid)
	{
		// The HSTRING must be deleted whatever happens afterwards, hence the finally. If creating
		// it fails, this throws before the try block.
		Marshal.ThrowExceptionForHR(WindowsCreateString(name, name.Length, out var hs));
		try
		{
			Marshal.ThrowExceptionForHR(RoGetActivationFactory(hs, in iid, out var f));
			return f;
		}
		finally
		{
			WindowsDeleteString(hs);
		}
	}
}
