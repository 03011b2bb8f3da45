// Stand-in entry point: runs the stand-ins alone for a try of the app (see README).
Console.WriteLine("Pulse stand-ins: nothing to run yet.");
