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

	/// <summary>
	/// The lock screen's picture now, as an address (a file URI for a local file); empty when
	/// Windows reports none.
	/// </summary>
	public static unsafe string Current()
	{
		nint statics = 0, uri = 0, text = 0;
		try
		{
			statics = Factory("Windows.System.UserProfile.LockScreen", LockScreenStatics);
			// ILockScreenStatics.get_OriginalImageFile, a Windows.Foundation.Uri.
			Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, nint*, int>)Table(statics)[6])(statics, &uri));
			if (uri == 0)
				return "";

			// IUriRuntimeClass.get_AbsoluteUri.
			Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, nint*, int>)Table(uri)[6])(uri, &text));
			var chars = WindowsGetStringRawBuffer(text, out var length);
			return new string(chars, 0, (int)length);
		}
		finally
		{
			WindowsDeleteString(text);
			Release(uri);
			Release(statics);
		}
	}

	/// <summary>Sets the lock screen's picture and waits for Windows to finish; throws if it refuses.</summary>
	public static unsafe void Set(string file)
	{
		nint files = 0, path = 0, opening = 0, storage = 0, statics = 0, setting = 0;
		try
		{
			files = Factory("Windows.Storage.StorageFile", StorageFileStatics);
			Marshal.ThrowExceptionForHR(WindowsCreateString(file, file.Length, out path));
			// IStorageFileStatics.GetFileFromPathAsync, then IAsyncOperation<StorageFile>.GetResults.
			Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, nint, nint*, int>)Table(files)[6])(files, path, &opening));
			Wait(opening);
			Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, nint*, int>)Table(opening)[8])(opening, &storage));
			if (storage == 0)
				throw new COMException("Windows could not open the picture.");

			statics = Factory("Windows.System.UserProfile.LockScreen", LockScreenStatics);
			// ILockScreenStatics.SetImageFileAsync; a StorageFile's default interface is the
			// IStorageFile it asks for.
			Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, nint, nint*, int>)Table(statics)[8])(statics, storage, &setting));
			Wait(setting);
		}
		finally
		{
			Release(setting);
			Release(statics);
			Release(storage);
			Release(opening);
			WindowsDeleteString(path);
			Release(files);
		}
	}

	/// <summary>
	/// Waits for a WinRT operation by polling its IAsyncInfo status (0 started, 1 completed,
	/// 2 canceled, 3 error); throws unless it completes within the time limit.
	/// </summary>
	private static unsafe void Wait(nint operation)
	{
		Marshal.ThrowExceptionForHR(Marshal.QueryInterface(operation, in AsyncInfo, out var info));
		try
		{
			var table = Table(info);
			var until = Environment.TickCount64 + 30_000;
			while (true)
			{
				int status;
				// IAsyncInfo.get_Status.
				Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, int*, int>)table[7])(info, &status));
				switch (status)
				{
					case 1:
						return;
					case 2:
						throw new OperationCanceledException("Windows canceled the operation.");
					case 3:
						int error;
						// IAsyncInfo.get_ErrorCode.
						Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, int*, int>)table[8])(info, &error));
						throw Marshal.GetExceptionForHR(error) ?? new COMException("Windows reported a failure.");
				}

				if (Environment.TickCount64 > until)
				{
					// IAsyncInfo.Cancel.
					((delegate* unmanaged[Stdcall]<nint, int>)table[9])(info);
					throw new TimeoutException("Windows did not finish in time.");
				}

				Thread.Sleep(20);
			}
		}
		finally
		{
			Release(info);
		}
	}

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

	/// <summary>WinRT interfaces put IUnknown's three methods first, then IInspectable's three, then their own (from slot 6).</summary>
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
