// Starts the example host's room for a test, with config folders written from the given text.
using System;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Host
{
    static Host()
    {
        ClientContext.Isolated.Add("DalroVo.Tests");
    }

    public static string Folder(string config = "")
    {
        string dir = Directory.CreateTempSubdirectory("dalrovo").FullName;
        File.WriteAllText(Path.Combine(dir, "alranix.repo.walkietalkies.cfg"), config.Replace(';', '\n'));
        return dir;
    }

    public static Room Solo(string config = "", string pluginDir = null) => new Room(pluginDir ?? AppContext.BaseDirectory, Folder(config));

    /// <summary>Two clients, player 2 joined and both in a fresh level.</summary>
    public static Room Pair(string config1 = "", string config2 = "")
    {
        var room = new Room(AppContext.BaseDirectory, Folder(config1), Folder(config2));
        room.Command("join");
        room.Command("level");
        return room;
    }

    /// <summary>The lines of one client's part of a command's output.</summary>
    public static string Client(string output, int player)
    {
        string[] parts = output.Split($"p{player} client");
        return parts[^1].Split(" client (")[0];
    }

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++) global::Client.Current.Tick();
    }
}
