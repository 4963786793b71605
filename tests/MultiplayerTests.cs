/*
 * Each player and server runs as a separate process of the example host, started through dotnet
 * with a script on standard input, and only its standard output is kept. Session builds the whole
 * scenario once, since xUnit shares one fixture across all tests of the class. The tests then only
 * read the stored outputs and the server's files. Events in different processes are ordered only
 * by the sleeps here and the waits inside the scripts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace ResourcePins.Tests;

/// <summary>
/// A dedicated server and players, each an example process on 127.0.0.1: a single-player game makes
/// the world with a cartography table; the server runs it while P1 pins, picks, mines and walks and
/// P2 watches from afar; then the server starts again for P3, who joins after both have left.
/// </summary>
public sealed class Session
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "resourcepins-mp-" + Environment.ProcessId);
    /// <summary>
    /// The full console output of the second player, the third player and the restarted server.
    /// </summary>
    public readonly string P2, P3, Server2;

    public Session()
    {
        Directory.CreateDirectory(Path.Combine(Root, "S", "BepInEx", "config"));
        // Turning on ExportExplored makes the server write W_explored.bin, which the last test
        // decodes.
        File.WriteAllText(Path.Combine(Root, "S", "BepInEx", "config", Plugin.Guid + ".cfg"), "[Sync]\nExportExplored = true\n");
        // The single-player run creates world W in the server's folder, with a table at the
        // origin, and must exit before a server opens that folder.
        Start("S", "", "join W Solo\nspawn piece_cartographytable 0 0\nwalk 0 60\ntable 0 0").WaitForExit();

        var port = Port();
        // P2 looks at the pins some 5 s after P1 made them and 5 s before P1 picks and mines, and
        // again some 8 s after the mined node's absence has run out.
        var server = Start("S", "--server " + port, "join W\nwait 38");
        // The second of sleep gives the server time to listen before a client connects.
        Thread.Sleep(1000);
        var p1 = Start("1", "--connect " + port, "join W P1\nspawn rock4_copper 10 40\nspawn RaspberryBush -10 40\nspawn rock4_copper 30 20\n"
            + "wait 3\nwalk 0 40\nwait 6\npick -10 40\nwait 2\nmine 30 20\nwait 15");
        Thread.Sleep(4000);
        P2 = Output(Start("2", "--connect " + port, "config Scan.ScanRadius 10\njoin W P2\nwait 4\npins\nwait 24\npins\nexplored 0 40 0"));
        // Both processes must have exited before the second server starts on the same folder.
        Output(p1);
        Output(server);

        port = Port();
        var server2 = Start("S", "--server " + port, "join W\nwait 10");
        Thread.Sleep(1000);
        // P3 joins only after everyone else has left, so what it sees must come from the server's
        // saved state.
        P3 = Output(Start("3", "--connect " + port, "join W P3\nwait 6\npins\nexplored 0 40 0"));
        Server2 = Output(server2);
    }

    /// <summary>
    /// Binding to port 0 makes the system pick a free loopback port, which is read back and then
    /// released.
    /// </summary>
    static int Port()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// The script is written and standard input is closed, so the host reaches the end of its input
    /// after the last command.
    /// </summary>
    Process Start(string dir, string args, string script)
    {
        var example = typeof(ResourcePins.Example.Host).Assembly.Location;
        var info = new ProcessStartInfo("dotnet", $"\"{example}\" --root \"{Path.Combine(Root, dir)}\" {args}")
            { RedirectStandardInput = true, RedirectStandardOutput = true };
        var process = Process.Start(info);
        process.StandardInput.Write(script + "\n");
        process.StandardInput.Close();
        return process;
    }

    /// <summary>
    /// Reading to the end before waiting keeps a full output pipe from blocking the child process.
    /// </summary>
    static string Output(Process process)
    {
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }
}

public class MultiplayerTests : IClassFixture<Session>
{
    readonly Session _s;
    public MultiplayerTests(Session session) { _s = session; }

    [Fact]
    public void Players_share_new_pins_the_X_and_gone_nodes_live()
    {
        // The first scan shows all three of P1's pins. The second scan shows the picked bush with
        // an X and no longer lists the mined node at (30, 20).
        var pins = _s.P2.Split("> pins");
        Assert.Contains("\"Copper ore\" (10, 40) shown", pins[1]);
        Assert.Contains("\"Raspberries\" (-10, 40) shown", pins[1]);
        Assert.Contains("\"Copper ore\" (30, 20)", pins[1]);
        Assert.Contains("\"Raspberries\" (-10, 40) X", pins[2]);
        Assert.DoesNotContain("(30, 20)", pins[2]);
    }

    [Fact]
    public void The_server_keeps_every_players_pins_saves_them_and_hands_them_to_a_later_joiner()
    {
        // The two stored pins are the copper node at (10, 40) and the bush at (-10, 40).
        Assert.Contains("Server store W_server.json: 2 pins.", _s.Server2);
        var pins = _s.P3.Split("> pins")[1];
        Assert.Contains("\"Copper ore\" (10, 40) shown", pins);
        Assert.Contains("\"Raspberries\" (-10, 40) X", pins);
    }

    [Fact]
    public void Explored_map_is_shared_live_and_kept_by_the_server_for_later_joiners()
    {
        Assert.Contains("explored round 0 40: 1 walked", _s.P2);
        Assert.Contains("Server map W_map.bin: 512x512 pixels.", _s.Server2);
        Assert.Contains("explored round 0 40: 1 walked", _s.P3);
    }

    /// <summary>
    /// The file is gzip-compressed and holds the tag, three header values and one bit per pixel of
    /// a 512 by 512 grid, with the lowest bit first. For example, (256, 261) is index 261·512+256 =
    /// 133888, which is byte 16736, bit 0.
    /// </summary>
    [Fact]
    public void The_server_exports_the_union_of_the_cartography_tables_maps()
    {
        using var reader = new BinaryReader(new GZipStream(File.OpenRead(Path.Combine(_s.Root, "S", "BepInEx", "ResourcePins", "W_explored.bin")),
            CompressionMode.Decompress));
        Assert.Equal("RPEX", new string(reader.ReadChars(4)));
        Assert.Equal((1, 512, 12f), (reader.ReadInt32(), reader.ReadInt32(), reader.ReadSingle()));
        var bits = reader.ReadBytes(512 * 512 / 8);
        bool Explored(int x, int y) => (bits[(y * 512 + x) >> 3] & 1 << ((y * 512 + x) & 7)) != 0;
        Assert.True(Explored(256, 261));
        Assert.False(Explored(256, 200));
    }
}
