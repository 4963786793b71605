/*
 * Starts the example: dotnet run --project example -- --root DIR < script.txt
 */
using System;
using ResourcePins.Example;

var root = "run";
for (var i = 0; i + 1 < args.Length; i++)
    if (args[i] == "--root") root = args[++i];
new Host(root).RunScript(Console.In);
