// Stand-in for the TelvaVel game client, so that the launcher's Play can be tried: it is not the
// game, it only shows what the launcher passed on.
var token = Environment.GetEnvironmentVariable("TELVAVEL_ACCESS_TOKEN");
Console.WriteLine("TelvaVel client stand-in (not the game).");
Console.WriteLine("TELVAVEL_USERNAME: " + (Environment.GetEnvironmentVariable("TELVAVEL_USERNAME") ?? "(not set)"));
Console.WriteLine("TELVAVEL_ACCESS_TOKEN: " + (string.IsNullOrEmpty(token) ? "not set" : "set"));
Console.WriteLine("Press Enter to exit.");
Console.ReadLine();
