namespace MonoTouch.Hosting
{
	// The 64-bit hosting libraries loaded for the current Xcode; this host loads none.
	public static class Library64
	{
		public static void DisposeAll ()
		{
		}
	}
}
