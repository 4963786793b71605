/*
 * Starts the example: dotnet run --project example -- --root DIR [--server PORT | --connect PORT] < script.txt
 */
using System;
using ResourcePins.Example;
using UnityEngine;

var root = "run";
for (var i = 0; i + 1 < args.Length; i += 2)
    switch (args[i])
    {
        case "--root": root = args[i + 1]; break;
        // With peers, time runs as on the clock so that they keep pace.
        case "--server": ZNet.SetDedicated(true, int.Parse(args[i + 1])); Frames.RealTime = true; break;
        case "--connect": ZNet.SetConnect(int.Parse(args[i + 1])); Frames.RealTime = true; break;
    }
new Host(root).RunScript(Console.In);
