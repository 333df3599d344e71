// Example host, the network's part: one client per player, each in its own load context so its
// statics stay its own (Harmony and MonoMod stay shared in the default one), a room that hands RPCs
// to the other clients' queues and keeps buffered ones for late joiners, and the typed commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using System.Text;
using HarmonyLib;

/// <summary>
/// Gives each client its own copy of the plug-in and of the Stubs and Example assemblies. Every
/// other assembly, HarmonyLib included, resolves to the default context, so all clients share it.
/// </summary>
public sealed class ClientContext : AssemblyLoadContext
{
    /// <summary>Assemblies loaded once per client; all others come from the default context.</summary>
    public static readonly HashSet<string> Isolated = new HashSet<string> { "Stubs", "Example" };
    private readonly string _pluginDir;

    public ClientContext(string pluginDir) : base("client")
    {
        _pluginDir = pluginDir;
    }

    protected override Assembly Load(AssemblyName name)
    {
        if (name.Name == "DalroVo") return LoadFromAssemblyPath(Path.Combine(_pluginDir, "DalroVo.dll"));
        // Returning null falls back to the default context. That is why Quit's Harmony query sees
        // patches from every client.
        return Isolated.Contains(name.Name) ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;
    }
}

public sealed class Room : IDisposable
{
    /// <summary>
    /// Client is held as object because each context has its own Client type, distinct from any the
    /// Room's assembly could name. Calls therefore go by method name, which works only while those
    /// names are not overloaded.
    /// </summary>
    private sealed class Handle
    {
        public int Actor;
        public ClientContext Context;
        public object Client;

        public object Call(string method, params object[] args) => Client.GetType().GetMethod(method).Invoke(Client, args);
    }

    private readonly string[] _folders;
    private readonly string _pluginDir;
    private readonly List<Handle> _clients = new List<Handle>();
    /// <summary>
    /// Kept in send order and replayed to a client that joins later.
    /// PhotonNetwork.RemoveBufferedRPCs drops entries through the remove callback built in Start.
    /// </summary>
    private readonly List<(int sender, int viewId, string method, object[] args)> _buffered = new List<(int, int, string, object[])>();
    private readonly StringBuilder _output = new StringBuilder();
    private int _level = 1;
    private bool _isLevel = true;
    /// <summary>
    /// Quit may be reached by the "quit" command, by Program after its loop and by Dispose; this
    /// flag makes only the first call act.
    /// </summary>
    private bool _quit;

    public Room(string pluginDir, params string[] folders)
    {
        _pluginDir = Path.GetFullPath(pluginDir);
        _folders = folders;
        // Only player 1 starts here; player 2 comes in with the "join" command.
        Start(1);
    }

    private void Start(int actor)
    {
        var context = new ClientContext(_pluginDir);
        Type type = context.LoadFromAssemblyName(new AssemblyName("Example")).GetType("Client");
        Action<string> output = line => _output.AppendLine(line);
        Action<int, int, string, object[], bool> send = Send;
        Action<int, string> remove = (viewId, method) => _buffered.RemoveAll(b => b.viewId == viewId && b.method == method);
        // Player N reads its config from the Nth folder. The client counts as in a room only when
        // two folders were given, so a single player runs offline and its RPCs stay local.
        var handle = new Handle { Actor = actor, Context = context, Client = Activator.CreateInstance(type, actor, _folders[actor - 1], _pluginDir, _folders.Length > 1, output, send, remove) };
        // Existing clients learn of the newcomer first, then the newcomer is added and told of
        // every client, itself included.
        foreach (Handle other in _clients) other.Call("AddPlayer", actor);
        _clients.Add(handle);
        foreach (Handle client in _clients) handle.Call("AddPlayer", client.Actor);
        handle.Call("LoadLevel", _level, _isLevel);
        // A joiner's scene is up and started before the buffered calls reach it.
        if (actor > 1) handle.Call("Tick");
        // The replayed calls are only queued; they run at the newcomer's next Tick, which the
        // command's Wait supplies.
        foreach (var call in _buffered) handle.Call("Receive", call.sender, call.viewId, call.method, call.args);
    }

    private void Send(int sender, int viewId, string method, object[] args, bool buffered)
    {
        // Buffered before delivery, so a later joiner gets it even if nobody else is here yet.
        if (buffered) _buffered.Add((sender, viewId, method, args));
        // The sender is skipped, since PhotonView.RPC already ran the local copy for All targets.
        foreach (Handle client in _clients.Where(c => c.Actor != sender)) client.Call("Receive", sender, viewId, method, args);
    }

    /// <summary>Runs one typed command and returns what it printed: log lines, then each client's view.</summary>
    public string Command(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (words.FirstOrDefault()?.ToLowerInvariant())
            {
                case "hold":
                    Handle holder = Player(words[1]);
                    holder.Call("SetKey", words[2], true);
                    Wait(Seconds(words[3]));
                    holder.Call("SetKey", words[2], false);
                    Wait(0.02f);
                    break;
                case "wait":
                    Wait(Seconds(words[1]));
                    break;
                case "set":
                    // Everything after the key is joined with single spaces, so "set 1 Color light
                    // blue" passes "light blue". An unknown key returns its message here.
                    _output.Append(Player(words[1]).Call("Set", words[2], string.Join(" ", words.Skip(3))));
                    Wait(0.02f);
                    break;
                case "spectate":
                    Player(words[1]).Call("Spectate", words[2] == "on");
                    Wait(0.02f);
                    break;
                case "join":
                    // Refused when only one folder was given or player 2 has already joined.
                    if (_folders.Length < 2 || _clients.Count > 1) return "nobody left to join\n";
                    Start(2);
                    Wait(0.02f);
                    break;
                case "level":
                case "lobby":
                    // Both commands advance the level number, so each load gets fresh avatar view
                    // IDs.
                    _isLevel = words[0] == "level";
                    _level++;
                    foreach (Handle client in _clients) client.Call("LoadLevel", _level, _isLevel);
                    Wait(0.02f);
                    break;
                case "quit":
                    return Quit();
                case null:
                    return string.Empty;
                default:
                    return $"unknown command: {line}\n";
            }
        }
        catch (Exception ex) when (ex is IndexOutOfRangeException || ex is FormatException || ex is ArgumentException)
        {
            return $"usage: hold <player> <key> <seconds> | wait <seconds> | set <player> <Key> <value> | spectate <player> on|off | join | level | lobby | quit ({ex.Message})\n";
        }

        // Log lines gathered during the command come first, then each client's view in actor
        // order.
        return Flush() + string.Concat(_clients.Select(c => (string)c.Call("View")));
    }

    /// <summary>
    /// Parsed with the invariant culture, so "0.5" works whatever the machine's culture.
    /// </summary>
    private static float Seconds(string text) => float.Parse(text, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Matches the actor number as text, so only "1" or "2". Any other value throws
    /// ArgumentException, which Command turns into its usage line.
    /// </summary>
    private Handle Player(string text) => _clients.FirstOrDefault(c => c.Actor.ToString() == text) ?? throw new ArgumentException($"player {text} is not here");

    /// <summary>Ticks every client at 50 frames a simulated second.</summary>
    public void Wait(float seconds)
    {
        // The frame count is seconds × 50 rounded, e.g. 0.02 gives 1 frame and 1 gives 50.
        for (int frame = 0; frame < (int)Math.Round(seconds * 50f); frame++)
        {
            // Clients tick in actor order, so p2 handles p1's calls in the same frame, while p1
            // handles p2's at the next.
            foreach (Handle client in _clients) client.Call("Tick");
        }
    }

    private string Flush()
    {
        string text = _output.ToString();
        _output.Clear();
        return text;
    }

    /// <summary>Unloads every plug-in and says whether any Harmony patch is left.</summary>
    public string Quit()
    {
        if (_quit) return string.Empty;
        _quit = true;
        foreach (Handle client in _clients) client.Call("Unload");
        Wait(0.02f);
        // Counts only methods that still have a patch owner. The context is shared, so this covers
        // the patches of every client.
        List<MethodBase> left = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m)?.Owners.Count > 0).ToList();
        return Flush() + "plug-ins unloaded; Harmony patches left: " + (left.Count == 0 ? "none" : string.Join(", ", left.Select(m => m.DeclaringType?.Name + "." + m.Name))) + "\n";
    }

    /// <summary>Runs code inside a player's client, where it sees that client's objects and statics; the code captures no locals.</summary>
    public void Run(int player, Action body)
    {
        // The delegate's method is found again in the client's own copy of its assembly by
        // metadata token. This works only for assemblies ClientContext loads per client; any other
        // resolves to the default context's copy and so sees shared statics.
        MethodInfo method = body.Method;
        Assembly copy = Player(player.ToString()).Context.LoadFromAssemblyName(method.Module.Assembly.GetName());
        MethodBase inside = copy.ManifestModule.ResolveMethod(method.MetadataToken);
        // A new instance of the declaring type stands in for the delegate's target, which is why
        // the body may not capture locals.
        object target = inside.IsStatic ? null : Activator.CreateInstance(inside.DeclaringType, true);
        try
        {
            inside.Invoke(target, null);
        }
        catch (TargetInvocationException ex)
        {
            // Rethrows the real exception with its original stack, not the reflection wrapper.
            ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
        }
    }

    public void Dispose() => Quit();
}
