// Stand-in for starting Valheim: the host program. Starts a Session and reads one command a line from standard input.
using System;
using StandIn;

var options = SessionOptions.Parse(args);
using var session = Session.Start(options);
Console.WriteLine($"ready: {(options.Dedicated ? "dedicated server" : options.JoinPort.HasValue ? "client" : "single player")}, world {options.World}, game folder {options.DataDir}");
string line;
while ((line = Console.ReadLine()) != null) {
    if (line.Trim() == "quit") break;
    try { Console.WriteLine(session.Run(line)); }
    catch (Exception e) { Console.WriteLine($"error: {e.Message}"); }
}
Console.WriteLine("quit");
