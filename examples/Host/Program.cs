using System;

string cs = Environment.GetEnvironmentVariable("ERA_DB") ?? "Host=localhost;Username=era;Password=era;Database=era";
switch (args.Length > 0 ? args[0] : "")
{
	default:
		Console.WriteLine("usage: Host <command> [args]");
		return 1;
}
