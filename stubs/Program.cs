// Stand-in entry point: runs the stand-ins alone for a try of the app (see README).
// `dotnet run --project stubs [-- port]` starts the stand-in account and update server on 127.0.0.1.
using Pulse.Stubs;

using var server = new AccountServer(args.Length > 0 && int.TryParse(args[0], out int port) ? port : 0);
Console.WriteLine($"Stand-in account server (a sign-in and billing stand-in) at {server.Address}");
Console.WriteLine($"Point Pulse at it with the environment variable PULSE_SERVER={server.Address}");
Console.WriteLine("Every account is on the Free plan. A sign-up's code is shown in the app; nothing is emailed.");
Console.WriteLine("It publishes no update: its test key is not the app's. Ctrl+C stops it.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
