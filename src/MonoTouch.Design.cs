using System.Diagnostics;
using System.Runtime.Serialization.Formatters.Binary;

namespace MonoTouch.Design
{
	[Serializable] public abstract class CommandRequest { }
	[Serializable] public abstract class CommandResponse { }
	[Serializable] public class ErrorResponse : CommandResponse { }
	[Serializable] public class SshRequest : CommandRequest { public ConnectionAttributes Attributes; public CommandRequest Request; }
	[Serializable] public class InitializeRequest : CommandRequest { public string XcodePath; }
	[Serializable] public class InitializeResponse : CommandResponse { }
	[Serializable] public class FetchConnectionAttributesRequest : CommandRequest { }
	[Serializable] public class FetchConnectionAttributesResponse : CommandResponse { public ConnectionAttributes [] Payload; }
	[Serializable] public class ConvertDocumentRequest : CommandRequest { public string Format, Xml; }
	[Serializable] public class ConvertDocumentResponse : CommandResponse { public string Payload; }
	[Serializable] public class RecycleRequest : CommandRequest { }
	[Serializable] public class RecycleResponse : CommandResponse { }
	[Serializable] public class KillRequest : CommandRequest { }
	[Serializable] public class KillResponse : CommandResponse { }
	[Serializable] public class CreateSessionRequest : CommandRequest { }
	[Serializable] public class CreateSessionResponse : CommandResponse { }
	[Serializable] public class InvalidSessionErrorResponse : ErrorResponse { }
	[Serializable] public class PartialReloadFailedErrorResponse : ErrorResponse { }
	[Serializable] public class CouldNotInitializeRendererResponse : ErrorResponse { }
	[Serializable] public class ExceptionErrorResponse (Exception exception) : ErrorResponse { public Exception Exception = exception; }
	[Serializable] public class InvalidXcodeErrorResponse (string xcodePath) : ErrorResponse { public string XcodePath = xcodePath; }

	[Serializable] public record ConnectionAttributes (string XcodeAppRoot, string SdkVersion);

	public class InvalidSessionException : Exception { }
	public class PartialReloadFailedException : Exception { }
	public class CouldNotInitializeRendererException : Exception { }
	public class DesignerRemoteException (Exception proxiedException) : Exception { public Exception ProxiedException = proxiedException; }

	public class BinaryMessageFormatter
	{
		readonly BinaryFormatter formatter = new ();

		public Task<T> DeserializeAsync<T> (Stream stream) => Task.Run (() => (T)formatter.Deserialize (stream));

		public Task SerializeAsync (object message, Stream stream) => Task.Run (() => {
			formatter.Serialize (stream, message);
			stream.Flush ();
		});
	}

	// Its reads fill the whole count asked for, or throw at the end.
	public class RobustifiedStream (Stream inner) : Stream
	{
		public override bool CanRead => inner.CanRead;
		public override bool CanSeek => inner.CanSeek;
		public override bool CanWrite => inner.CanWrite;
		public override long Length => inner.Length;
		public override long Position { get => inner.Position; set => inner.Position = value; }
		public override void Flush () => inner.Flush ();
		public override long Seek (long offset, SeekOrigin origin) => inner.Seek (offset, origin);
		public override void SetLength (long value) => inner.SetLength (value);
		public override void Write (byte [] buffer, int offset, int count) => inner.Write (buffer, offset, count);

		public override int Read (byte [] buffer, int offset, int count)
		{
			inner.ReadExactly (buffer, offset, count);
			return count;
		}

		protected override void Dispose (bool disposing)
		{
			if (disposing)
				inner.Dispose ();
			base.Dispose (disposing);
		}
	}

	public static class LoggingService
	{
		public static void LogInfo (string format, params object [] args) => Console.Error.WriteLine ("INFO: " + format, args);

		public static void LogError (string format, params object [] args) => Console.Error.WriteLine ("ERROR: " + format, args);
	}

	public record XcodeInfo
	{
		public XcodeInfo (string appRoot)
		{
			AppRoot = appRoot;
			if (!File.Exists (IBToolPath))
				throw new FileNotFoundException (null, IBToolPath);
		}

		public string AppRoot { get; }
		public string DeveloperRoot => AppRoot + "/Contents/Developer";
		public string IBToolPath => DeveloperRoot + "/usr/bin/ibtool";
	}

	// A simulator target of an Xcode.
	public record DeviceConfig (XcodeInfo Xcode, string SdkVersion)
	{
		public static IEnumerable<DeviceConfig> EnumerateTargets (XcodeInfo xcode)
		{
			foreach (var sdk in Directory.EnumerateDirectories (xcode.DeveloperRoot + "/Platforms/iPhoneSimulator.platform/Developer/SDKs", "iPhoneSimulator*.sdk"))
				yield return new DeviceConfig (xcode, Path.GetFileNameWithoutExtension (sdk) ["iPhoneSimulator".Length..]);
		}

		public ConnectionAttributes ToConnectionAttributes () => new (Xcode.AppRoot, SdkVersion);
	}

	public abstract class FileFormat (string extension)
	{
		public string TryConvert (string developerRoot, string ibtool, string xml)
		{
			var file = Path.Combine (Path.GetTempPath (), Guid.NewGuid () + extension);
			try {
				File.WriteAllText (file, xml);
				using var process = Process.Start (new ProcessStartInfo (ibtool, ["--upgrade", file, "--write", file]) { Environment = { ["DEVELOPER_DIR"] = developerRoot } });
				process.WaitForExit ();
				return process.ExitCode == 0 ? File.ReadAllText (file) : null;
			} finally {
				File.Delete (file);
			}
		}
	}

	public class XibFormat () : FileFormat (".xib");
	public class StoryboardFormat () : FileFormat (".storyboard");
}
