/*
 * Relays designer command requests from one local client to a design server process over a
 * loopback TCP socket. Main loads the native hosting library, starts a listener on an OS-chosen
 * port and prints that port, then runs the AppKit loop. Meanwhile BeginListening serves one
 * connection, reading, handling and answering each request in order. HandleMessage unwraps SSH
 * envelopes and calls TryInitialize so the designer service matches the requested Xcode, then
 * answers locally or forwards the request, mapping known exceptions to error responses.
 * CurrentXcode is the shared state that decides whether the service must be rebuilt.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Runtime.ExceptionServices;
using System.Linq;

using Foundation;
using AppKit;
using ObjCRuntime;
using MonoTouch.Hosting;
using MonoTouch.Design;
using MonoTouch.Design.Client;
using MonoTouch.Design.Client.Mac;

namespace CSProxyHost
{
	class MainClass
	{
		static readonly BinaryMessageFormatter Formatter = new BinaryMessageFormatter ();
		/// <summary>
		/// Xcode install the current designer service was built for, null until the first switch;
		/// TryInitialize compares it with a freshly built XcodeInfo to decide whether to rebuild.
		/// </summary>
		static XcodeInfo CurrentXcode;

		public static int Main (string [] args)
		{
			Console.InputEncoding = System.Text.Encoding.UTF8;
			Console.OutputEncoding = System.Text.Encoding.UTF8;
			string dylib = System.IO.Path.Combine (System.IO.Path.GetDirectoryName (typeof (MainClass).Assembly.Location), "libmthosting.dylib");
			Console.WriteLine ("loading dylib from: {0}", dylib);
			// dlopen returns IntPtr.Zero on failure; exit code 1 separates this case from the
			// listener failure, which returns 2.
			if (Dlfcn.dlopen (dylib, 0) == IntPtr.Zero) {
				Console.WriteLine ("Critical Failure - could not load libmthosting.dylib.");
				Console.WriteLine ("Load failure reason: {0}", Dlfcn.dlerror ());
				return 1;
			}

			// Init must precede any use of SharedApplication, including Run below and Terminate in
			// BeginListening.
			NSApplication.Init ();
			try {
				// listening on port 0, causes a different port to be dynamically picked
				var listener = new TcpListener (IPAddress.Loopback, 0);
				listener.Start ();
				Console.WriteLine ("CSProxyHost Port: {0}", ((IPEndPoint)listener.LocalEndpoint).Port);
				// BeginListening is async void, so it returns at its first await and Main goes on
				// to Run the app loop; that loop ends through the Terminate call in
				// BeginListening's finally block.
				BeginListening (listener);
			} catch (Exception ex) {
				Console.WriteLine ("Critical Failure - could not load initialize a socket listener.");
				Console.WriteLine (ex);
				return 2;
			}

			NSApplication.SharedApplication.Run ();
			return 0;
		}

		static async void BeginListening (TcpListener listener)
		{
			try {
				// Only one client is ever accepted; later connection attempts are not served.
				var s = await listener.AcceptSocketAsync ();
				using (var stream = new RobustifiedStream (new NetworkStream (s, true))) {
					// The loop has no normal exit, so it ends only when reading, handling or
					// writing throws, for example when the client disconnects.
					while (true) {
						var inMsg = await Formatter.DeserializeAsync<CommandRequest> (stream);
						var outMsg = HandleMessage (inMsg);
						await Formatter.SerializeAsync (outMsg, stream);
					}
				}
			} catch (Exception ex) {
				Console.WriteLine ("Unexpected exception while inside the message loop, terminating.{0}{1}", Environment.NewLine, ex);
				Library64.DisposeAll ();
				listener.Stop ();
			} finally {
				// Runs on every exit from the loop, so the end of the connection always ends the
				// process.
				NSApplication.SharedApplication.Terminate (NSApplication.SharedApplication);
			}
		}

		static CommandResponse HandleMessage (CommandRequest message)
		{
			ConnectionAttributes attributes = null;
			// Only SshRequest carries attributes; for an unwrapped request, attributes stays null.
			if (message is SshRequest) {
				attributes = ((SshRequest)message).Attributes;
				message = ((SshRequest)message).Request;
			}

			Console.WriteLine ("I got the message {0} with attrs: {1}", message, attributes);

			ErrorResponse initErr;
			// Initialization errors return before the try block, so the exception mapping below
			// does not apply to them.
			if (!TryInitialize (message, attributes, out initErr))
				return initErr;

			if (message is InitializeRequest)
				return new InitializeResponse (); // noop - initialization took place above.

			if (message is FetchConnectionAttributesRequest) {
				return new FetchConnectionAttributesResponse () {
					Payload = IPhoneDesignerService.Instance.KnownAttributes.ToArray (),
				};
			}

			try {
				if (message is ConvertDocumentRequest) {
					var cdr = (ConvertDocumentRequest)message;
					// With throwOnError true, an unknown type name throws; that exception and the
					// ArgumentException both reach the final catch as an ExceptionErrorResponse.
					var formatType = Type.GetType (cdr.Format, true);
					if (!typeof (FileFormat).IsAssignableFrom (formatType) || formatType.IsAbstract)
						throw new ArgumentException (string.Format ("'{0}' is not a document format.", cdr.Format));
					var ft = (FileFormat)Activator.CreateInstance (formatType);
					var xi = new XcodeInfo (attributes.XcodeAppRoot);
					var converted = ft.TryConvert (xi.DeveloperRoot, xi.IBToolPath, cdr.Xml);
					return new ConvertDocumentResponse () {
						Payload = converted,
					};
				}

				if (message is RecycleRequest) {
					// silently allow recycle requests even if they are not running.
					Console.WriteLine ("Recycling: {0}", attributes);
					ServerProcessConnection conn;
					if (IPhoneDesignerService.Instance.TryGetConnection (attributes, out conn))
						conn.Recycle ();
					return new RecycleResponse ();
				} else if (message is KillRequest) {
					Console.WriteLine ("Killing: {0}", attributes);
					ServerProcessConnection conn;
					if (IPhoneDesignerService.Instance.TryGetConnection (attributes, out conn))
						conn.Kill ();
					return new KillResponse ();
				} else {
					// non CreateSessionRequest messages should not result in a GetConnection failing.
					var throwIfNotRunning = !(message is CreateSessionRequest);
					Console.WriteLine ("Propagating {0} with throwIfNotRunning={1}", message, throwIfNotRunning);
					// Only CreateSessionRequest is sent with throwIfNotRunning false; every other
					// forwarded request is sent with true.
					var proc = IPhoneDesignerService.Instance.GetConnection (attributes, false);
					return proc.SendRequest (message, throwIfNotRunning);
				}
			} catch (InvalidSessionException) {
				// The specific exception types must stay ahead of the general Exception clause;
				// DesignerRemoteException passes on its ProxiedException rather than the wrapper.
				return new InvalidSessionErrorResponse ();
			} catch (PartialReloadFailedException) {
				return new PartialReloadFailedErrorResponse ();
			} catch (CouldNotInitializeRendererException ex) {
				LoggingService.LogError ("Could not initialize renderer", ex);
				return new CouldNotInitializeRendererResponse ();
			} catch (DesignerRemoteException ex) {
				return new ExceptionErrorResponse (ex.ProxiedException);
			} catch (Exception ex) {
				return new ExceptionErrorResponse (ex);
			}
		}

		static bool TryInitialize (CommandRequest msg, ConnectionAttributes attrs, out ErrorResponse err)
		{
			string requiredXcode;
			// InitializeRequest names its Xcode directly; other requests take it from the
			// attributes, which may be null.
			if (msg is InitializeRequest)
				requiredXcode = ((InitializeRequest)msg).XcodePath;
			else
				requiredXcode = attrs?.XcodeAppRoot;

			// A missing path logs an error but still succeeds and leaves the existing service in
			// place.
			if (String.IsNullOrEmpty (requiredXcode)) {
				LoggingService.LogError ("A message with no XcodePath was received: {0}", msg.GetType ().Name);
				err = null;
				return true;
			}

			XcodeInfo xcodeInfo;
			try {
				xcodeInfo = new XcodeInfo (requiredXcode);
			} catch {
				LoggingService.LogError ("Could not create an XcodeInfo for {0}", requiredXcode);
				err = new InvalidXcodeErrorResponse (requiredXcode);
				return false;
			}

			// If they are the same pointer, we don't actually *do* anything.
			if (CurrentXcode == xcodeInfo) {
				err = null;
				return true;
			}

			// On a switch, the old service and the Library64 instances are disposed first, then a
			// new service is created for the MonoTouchDesignServer.app bundle beside this
			// assembly.
			LoggingService.LogInfo ("Changing from {0} -> {1}", CurrentXcode?.AppRoot ?? "<null>", xcodeInfo?.AppRoot ?? "<null>");

			// if nothing is initializing, we should tear down the old service so that the
			//   server will perhaps go away and shut things down.
			IPhoneDesignerService.Dispose ();

			// Dispose Library64
			Library64.DisposeAll ();

			// Now, we need to lay down the apppath/
			var appPath = Path.Combine (Path.GetDirectoryName (typeof (MainClass).Assembly.Location), "MonoTouchDesignServer.app");
			IPhoneDesignerService.Instance = new IPhoneDesignerServiceMac (new Uri (appPath), null);

			// These known attributes are what FetchConnectionAttributesRequest later returns.
			foreach (var cfg in DeviceConfig.EnumerateTargets (xcodeInfo))
				IPhoneDesignerService.Instance.AddKnownAttributes (cfg.ToConnectionAttributes ());

			// Exceptions from service creation or target enumeration are not caught here or in
			// HandleMessage, so they reach BeginListening's catch and end the process.
			CurrentXcode = xcodeInfo;

			LoggingService.LogInfo ("Initialized with {0}", xcodeInfo.AppRoot);

			err = null;
			return true;
		}
	}
}
