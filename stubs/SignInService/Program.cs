// Stand-in for the sign-in service: starts SignInServer on 127.0.0.1 (port 18427, or the first
// argument) with the users file beside the program, and runs until Ctrl+C.
using GalvaRia.Stubs.SignInService;

int port = args.Length > 0 ? int.Parse(args[0]) : 18427;
using var server = new SignInServer(port, Path.Combine(AppContext.BaseDirectory, "users.json"), Console.WriteLine);
server.Start();
Console.WriteLine($"sign-in stand-in listening on http://127.0.0.1:{port}/ (Ctrl+C ends it)");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
