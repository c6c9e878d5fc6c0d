// Stand-in for macOS's Foundation, AppKit and ObjCRuntime: only what MainClass calls.
using System.Runtime.InteropServices;

namespace Foundation
{
	public class NSObject
	{
	}
}

namespace AppKit
{
	public class NSApplication : Foundation.NSObject
	{
		public static NSApplication SharedApplication { get; } = new ();

		public static void Init ()
		{
		}

		public void Run () => Thread.Sleep (Timeout.Infinite);

		public void Terminate (Foundation.NSObject sender) => Environment.Exit (0);
	}
}

namespace ObjCRuntime
{
	public static class Dlfcn
	{
		static string error;

		public static IntPtr dlopen (string path, int mode)
		{
			try {
				return NativeLibrary.Load (path);
			} catch (Exception ex) {
				error = ex.Message;
				return IntPtr.Zero;
			}
		}

		public static string dlerror () => error;
	}
}
