// The example host: plays BepInEx's and the game's part, one typed player action a line (see README.md).
using System;
using System.IO;

var data = args.Length == 2 && args[0] == "--data" ? args[1] : Path.Combine(Path.GetTempPath(), "inventorytweaks-" + Guid.NewGuid().ToString("N"));
Console.WriteLine("data: " + data);
var host = new Example.Host(data);
string? line;
while ((line = Console.ReadLine()) != null) host.Execute(line);
