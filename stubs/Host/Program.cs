// Stand-in for starting Valheim: the host program. Starts a Session and reads one command a line from standard input.
using System;
using StandIn;

var options = SessionOptions.Parse(args);
using var session = Session.Start(options);
System.Console.WriteLine($"ready: {(options.Dedicated ? "dedicated server" : options.JoinPort.HasValue ? "client" : "single player")}, world {options.World}, game folder {options.DataDir}");
string line;
while ((line = System.Console.ReadLine()) != null) {
    if (line.Trim() == "quit") break;
    try { System.Console.WriteLine(session.Run(line)); }
    catch (Exception e) { System.Console.WriteLine($"error: {e.Message}"); }
}
System.Console.WriteLine("quit");
