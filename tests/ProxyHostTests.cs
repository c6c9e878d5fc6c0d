using System.Diagnostics;
using System.Net.Sockets;
using MonoTouch.Design;
using Xunit;

public class ProxyHostTests : IDisposable
{
	readonly Process host = Process.Start (new ProcessStartInfo ("../../../../bin/CSProxyHost") { RedirectStandardOutput = true });
	readonly BinaryMessageFormatter formatter = new ();
	readonly NetworkStream stream;
	readonly ConnectionAttributes [] targets;

	public ProxyHostTests ()
	{
		host.StandardOutput.ReadLine ();
		stream = new TcpClient ("localhost", int.Parse (host.StandardOutput.ReadLine () ["CSProxyHost Port: ".Length..])).GetStream ();
		Send (new InitializeRequest { XcodePath = "../../../../stubs/Xcode.app" });
		targets = ((FetchConnectionAttributesResponse)Send (new FetchConnectionAttributesRequest ())).Payload;
	}

	CommandResponse Send (CommandRequest request, ConnectionAttributes attributes = null)
	{
		formatter.SerializeAsync (new SshRequest { Attributes = attributes, Request = request }, stream).Wait ();
		return formatter.DeserializeAsync<CommandResponse> (stream).Result;
	}

	public void Dispose ()
	{
		stream.Close ();
		Assert.True (host.WaitForExit (10000));
		Assert.Equal (0, host.ExitCode);
	}

	[Fact]
	public void ListsTheTargetsAndRefusesNoXcode ()
	{
		Assert.Equal (["10.0", "9.3"], targets.Select (target => target.SdkVersion).Order ());
		Assert.Equal ("/", Assert.IsType<InvalidXcodeErrorResponse> (Send (new InitializeRequest { XcodePath = "/" })).XcodePath);
	}

	[Fact]
	public void ConvertsAWellFormedDocumentOnly ()
	{
		ConvertDocumentResponse Convert (string xml) => (ConvertDocumentResponse)Send (new ConvertDocumentRequest { Format = "MonoTouch.Design.XibFormat", Xml = xml }, targets [0]);
		Assert.Contains ("<document/>", Convert ("<document/>").Payload);
		Assert.Null (Convert ("<document>").Payload);
		Assert.IsType<ExceptionErrorResponse> (Send (new ConvertDocumentRequest { Format = "System.String" }));
	}

	[Fact]
	public void CreatesRecyclesAndKillsASession ()
	{
		int Servers () => Process.GetProcessesByName ("MonoTouchDesignServer").Length;
		Assert.IsType<CreateSessionResponse> (Send (new CreateSessionRequest (), targets [0]));
		Send (new RecycleRequest (), targets [0]);
		Assert.Equal (1, Servers ());
		Send (new KillRequest (), targets [0]);
		Assert.Equal (0, Servers ());
		Assert.IsType<ExceptionErrorResponse> (Send (new CreateSessionRequest ()));
	}
}
