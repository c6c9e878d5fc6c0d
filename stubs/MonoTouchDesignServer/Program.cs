// Stand-in for the designer's rendering server: answers each request with a CreateSessionResponse.
using MonoTouch.Design;

var formatter = new BinaryMessageFormatter ();
var input = new RobustifiedStream (Console.OpenStandardInput ());
try {
	while (true) {
		await formatter.DeserializeAsync<CommandRequest> (input);
		await formatter.SerializeAsync (new CreateSessionResponse (), Console.OpenStandardOutput ());
	}
} catch (EndOfStreamException) {
}
