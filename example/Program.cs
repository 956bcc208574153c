using System;
using System.IO;
using System.Linq;
using Example;

// dotnet run --project example -- [--lookingglass] [--batchmode] [script]
// Reads commands from the script file, or from standard input when none is given; at its end the game quits.
bool lookingGlass = args.Contains("--lookingglass"), batchMode = args.Contains("--batchmode");
string script = args.FirstOrDefault(a => !a.StartsWith("--"));
var host = new Host(lookingGlass, batchMode);
TextReader input = script != null ? new StreamReader(script) : Console.In;
for (string line; (line = input.ReadLine()) != null;)
    host.Execute(line);
UnityEngine.Engine.Quit();
