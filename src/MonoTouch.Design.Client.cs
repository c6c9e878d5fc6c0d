using System.Diagnostics;

namespace MonoTouch.Design.Client
{
	// The design servers of one Xcode, keyed by their attributes.
	public abstract class IPhoneDesignerService (string server)
	{
		readonly Dictionary<ConnectionAttributes, ServerProcessConnection> connections = [];

		public static IPhoneDesignerService Instance { get; set; }

		public List<ConnectionAttributes> KnownAttributes { get; } = [];

		public static void Dispose ()
		{
			if (Instance != null)
				foreach (var connection in Instance.connections.Values)
					connection.Kill ();
			Instance = null;
		}

		public void AddKnownAttributes (ConnectionAttributes attributes) => KnownAttributes.Add (attributes);

		public bool TryGetConnection (ConnectionAttributes attributes, out ServerProcessConnection connection) => connections.TryGetValue (attributes, out connection);

		public ServerProcessConnection GetConnection (ConnectionAttributes attributes, bool throwIfNotRunning)
		{
			if (!connections.TryGetValue (attributes, out var connection))
				connections [attributes] = connection = new ServerProcessConnection (server, attributes);
			return connection;
		}
	}

	public class ServerProcessConnection (string server, ConnectionAttributes attributes)
	{
		static readonly BinaryMessageFormatter Formatter = new ();
		Process process;
		Stream output;

		bool IsRunning => process is { HasExited: false };

		public CommandResponse SendRequest (CommandRequest request, bool throwIfNotRunning)
		{
			if (!IsRunning) {
				if (throwIfNotRunning)
					throw new InvalidSessionException ();
				Recycle ();
			}
			Formatter.SerializeAsync (request, process.StandardInput.BaseStream).GetAwaiter ().GetResult ();
			return Formatter.DeserializeAsync<CommandResponse> (output).GetAwaiter ().GetResult ();
		}

		public void Recycle ()
		{
			Kill ();
			process = Process.Start (new ProcessStartInfo (server, [attributes.XcodeAppRoot, attributes.SdkVersion]) { RedirectStandardInput = true, RedirectStandardOutput = true });
			output = new RobustifiedStream (process.StandardOutput.BaseStream);
		}

		public void Kill ()
		{
			if (!IsRunning)
				return;
			process.Kill ();
			process.WaitForExit ();
		}
	}
}

namespace MonoTouch.Design.Client.Mac
{
	public class IPhoneDesignerServiceMac (Uri serverApp, string serverName)
		: IPhoneDesignerService (Path.Combine (serverApp.LocalPath, "Contents/MacOS", serverName ?? Path.GetFileNameWithoutExtension (serverApp.LocalPath)));
}
