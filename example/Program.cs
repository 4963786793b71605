/*
 * Starts the example: dotnet run --project example -- --root DIR [--server PORT | --connect PORT] < script.txt
 */
using System;
using ResourcePins.Example;
using UnityEngine;

var root = "run";
for (var i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--root") root = args[++i];
    else if (args[i] == "--server") ZNet.SetDedicated(true, int.Parse(args[++i]));
    else if (args[i] == "--connect") ZNet.SetConnect(int.Parse(args[++i]));
    else continue;
    // With peers, time runs as on the clock so that they keep pace.
    if (args[i - 1] != "--root") Frames.RealTime = true;
}
new Host(root).RunScript(Console.In);
