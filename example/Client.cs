// Example host, one player's client: runs inside its own load context and does the game's and
// BepInEx's part there: paths, the plug-in component, the level's objects, keys, config changes and
// the frame tick, and it describes what the player would see.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Built through reflection by Room.Start inside a ClientContext, so each player has its own copy
/// of this class and of the statics it sets (PhotonNetwork, Paths, ManualLogSource.Sink,
/// PlayerAvatar.instance); Room then drives it by method name: AddPlayer, LoadLevel, Tick, Receive
/// and the command methods.
/// </summary>
public class Client
{
    /// <summary>This load context's client, for code run inside it.</summary>
    public static Client Current;

    /// <summary>
    /// This client's actor number; 1 is always the master, as the constructor fixes MasterClient to
    /// player 1.
    /// </summary>
    private readonly int _actor;
    /// <summary>
    /// Every actor in the room, this client's own included, in the order Room announced them;
    /// LoadLevel rebuilds an avatar for each.
    /// </summary>
    private readonly List<int> _players = new List<int>();
    private readonly Dictionary<int, GameObject> _voices = new Dictionary<int, GameObject>();
    /// <summary>
    /// Owns the plug-in component; it is marked to survive scene loads, and Unload destroys it.
    /// </summary>
    private readonly GameObject _loader;
    /// <summary>
    /// Level counter handed in by Room; it is 0 until the first LoadLevel and goes into avatar view
    /// IDs.
    /// </summary>
    private int _level;
    public BaseUnityPlugin Plugin;

    public Client(int actor, string configDir, string pluginDir, bool inRoom, Action<string> output, Action<int, int, string, object[], bool> send, Action<int, string> removeBuffered)
    {
        Current = this;
        _actor = actor;
        // Must be set before the plug-in component is added below, since BaseUnityPlugin's
        // constructor builds its config path from Paths.ConfigPath and the plug-in GUID.
        Paths.ConfigPath = Path.GetFullPath(configDir);
        Paths.PluginPath = pluginDir;
        // Set before the plug-in loads so its first log lines already carry the player tag, e.g.
        // "[p2] [Info   :Name] ...".
        ManualLogSource.Sink = line => output($"[p{actor}] {line}");
        PhotonNetwork.InRoom = inRoom;
        PhotonNetwork.LocalPlayer = PhotonNetwork.GetPlayer(actor);
        PhotonNetwork.MasterClient = PhotonNetwork.GetPlayer(1);
        // Wraps Room.Send with this client's actor as sender, so Room can skip the sender when it
        // hands the call on.
        PhotonNetwork.RoomSend = (viewId, method, args, buffered) => send(actor, viewId, method, args, buffered);
        PhotonNetwork.RoomRemoveBuffered = removeBuffered;

        // As BepInEx's chainloader: load the plug-in assembly and add each plug-in class found.
        Assembly plugin = AssemblyLoadContext.GetLoadContext(GetType().Assembly).LoadFromAssemblyName(new AssemblyName("DalroVo"));
        _loader = new GameObject("BepInEx_Manager");
        // In Unity, a single-mode LoadScene removes every object not marked like this, so without
        // it LoadLevel would also remove the plug-in.
        Object.DontDestroyOnLoad(_loader);
        foreach (Type type in plugin.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
        {
            // If the assembly holds several plug-in classes, each is added, but Plugin keeps only
            // the last one.
            Plugin = (BaseUnityPlugin)_loader.AddComponent(type);
        }
    }

    /// <summary>A player is in this client's room: their voice object, kept across scenes, and their avatar if a level is up.</summary>
    public void AddPlayer(int actor)
    {
        // Room calls this for every actor, this client's own included.
        _players.Add(actor);
        var voice = new GameObject("Voice " + actor);
        Object.DontDestroyOnLoad(voice);
        PhotonView view = voice.AddComponent<PhotonView>();
        // Voice IDs end in 1, e.g. actor 2 gets 2001; avatar IDs end in 10 + level, so the two
        // never collide, and DispatchIncoming finds views by this ID alone.
        view.ViewID = actor * 1000 + 1;
        view.Owner = PhotonNetwork.GetPlayer(actor);
        voice.AddComponent<AudioSource>().maxDistance = 25f;
        AudioLowPassLogic logic = voice.AddComponent<AudioLowPassLogic>();
        // Wired here so the low-pass logic and View can read the filter's cutoff.
        logic.AudioLowpassFilter = voice.AddComponent<AudioLowPassFilter>();
        voice.AddComponent<PlayerVoiceChat>();
        _voices[actor] = voice;
        // Before the first LoadLevel, _level is 0 and LoadLevel adds the avatar. A player added
        // later to a loaded level gets one at once.
        if (_level > 0) AddAvatar(actor);
    }

    /// <summary>A single-mode load of a level (or of a non-level scene), then the level's objects.</summary>
    public void LoadLevel(int level, bool isLevel)
    {
        // Set before any avatar is made, as AddAvatar puts it into the view ID.
        _level = level;
        // Both branches advance the level number, so after "lobby" and then "level" the avatar IDs
        // differ from before. Buffered calls for an old ID then find no view and are dropped.
        SceneManager.LoadScene(isLevel ? "Level " + level : "Lobby", LoadSceneMode.Single);
        SemiFunc.LevelIsRun = isLevel;
        var directors = new GameObject("Directors");
        directors.AddComponent<GameDirector>().currentState = GameDirector.gameState.Main;
        DataDirector data = directors.AddComponent<DataDirector>();
        data.settings[DataDirector.Setting.MasterVolume] = 100;
        data.settings[DataDirector.Setting.SfxVolume] = 50;
        directors.AddComponent<EnemyDirector>();

        // View lists text objects that sit directly under "HUD Canvas", except "Energy" itself,
        // and reads their "EnergyMax" child for the value after the slash.
        var hud = new GameObject("HUD Canvas");
        var energy = new GameObject("Energy");
        energy.transform.parent = hud.transform;
        energy.transform.localPosition = new Vector3(-300f, 200f, 0f);
        energy.AddComponent<TextMeshProUGUI>().text = "100";
        energy.AddComponent<Image>();
        energy.AddComponent<EnergyUI>();
        var energyMax = new GameObject("EnergyMax");
        energyMax.transform.parent = energy.transform;
        energyMax.AddComponent<TextMeshProUGUI>().text = "<b>/</b>100";

        // Runs after the directors and HUD exist, so avatar components added here can already find
        // them.
        foreach (int actor in _players) AddAvatar(actor);
    }

    /// <summary>
    /// Builds root "Player N" at x = 2N (actor 2 at x 4) holding PlayerAvatar/[RIG]/Grabber Target,
    /// Local Camera and Right Arm/Right Arm Mesh. The view's ID and owner are set before
    /// PlayerAvatar is added, because its Awake reads IsMine to claim PlayerAvatar.instance; in
    /// Unity, Awake runs inside AddComponent.
    /// </summary>
    private void AddAvatar(int actor)
    {
        var root = new GameObject("Player " + actor);
        root.transform.localPosition = new Vector3(actor * 2f, 0f, 0f);
        var avatar = new GameObject("PlayerAvatar");
        avatar.transform.parent = root.transform;
        PhotonView view = avatar.AddComponent<PhotonView>();
        view.ViewID = actor * 1000 + 10 + _level;
        view.Owner = PhotonNetwork.GetPlayer(actor);
        PlayerAvatar playerAvatar = avatar.AddComponent<PlayerAvatar>();
        Child(Child(avatar, "[RIG]"), "Grabber Target");
        Child(root, "Local Camera");
        PlayerAvatarRightArm arm = Child(root, "Right Arm").AddComponent<PlayerAvatarRightArm>();
        arm.playerAvatar = playerAvatar;
        arm.rightArmTransform = Child(arm.gameObject, "Right Arm Mesh").transform;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.parent = parent.transform;
        return child;
    }

    public void Tick()
    {
        // Queued RPCs run first, so calls another client sent earlier in this frame take effect in
        // this frame.
        PhotonNetwork.DispatchIncoming();
        // 0.02 s is the frame length that Room.Wait counts at 50 frames a second.
        Engine.Tick(0.02f);
    }

    public void Receive(int sender, int viewId, string method, object[] args) => PhotonNetwork.Receive(sender, viewId, method, args);

    /// <summary>
    /// The key name is parsed without regard to case, so "space" gives KeyCode.Space.
    /// </summary>
    public void SetKey(string key, bool down) => Input.SetKey(Enum.Parse<KeyCode>(key, true), down);

    /// <summary>A live change, as a config manager makes it.</summary>
    public string Set(string key, string value)
    {
        // The first entry whose key matches, ignoring case, is taken across all sections. A value
        // that does not convert is ignored by the entry, and this still returns empty text.
        var entry = Plugin.Config.Entries.FirstOrDefault(e => e.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
        if (entry == null) return $"p{_actor}: no setting {key}\n";
        entry.SetSerializedValue(value);
        return string.Empty;
    }

    public void Spectate(bool on)
    {
        // Sets the private field on PlayerAvatar.instance, the avatar this client owns, so a level
        // must be loaded first.
        typeof(PlayerAvatar).GetField("spectating", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(PlayerAvatar.instance, on);
    }

    /// <summary>
    /// Room.Quit ticks a frame after this, then checks for Harmony patches left behind.
    /// </summary>
    public void Unload() => Object.Destroy(_loader);

    /// <summary>What this player would see and hear.</summary>
    public string View()
    {
        // "offline" when not in a room; otherwise "master" only for the master, so in a two-player
        // room p1 is master and p2 is guest.
        var text = new StringBuilder($"p{_actor} client ({(!PhotonNetwork.InRoom ? "offline" : PhotonNetwork.IsMasterClient ? "master" : "guest")}):\n");
        foreach (TextMeshProUGUI hud in Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsInactive.Include, FindObjectsSortMode.None).Where(t => t.transform.parent != null && t.transform.parent.name == "HUD Canvas" && t.name != "Energy"))
        {
            string max = hud.transform.Find("EnergyMax")?.GetComponent<TextMeshProUGUI>()?.text;
            text.AppendLine($"  hud {hud.name}: {(hud.gameObject.activeSelf ? "shown" : "hidden")}, {hud.text} {max}, #{ColorUtility.ToHtmlStringRGB(hud.color)}");
        }

        foreach (Renderer prop in Object.FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            var block = new MaterialPropertyBlock();
            prop.GetPropertyBlock(block);
            // "none" when nothing has set a property block on the renderer; otherwise the block's
            // _Color as RRGGBB.
            string tint = block.isEmpty ? "none" : "#" + ColorUtility.ToHtmlStringRGB(block.GetColor(Shader.PropertyToID("_Color")));
            // Invariant formatting with at most three decimals, so a volume of 0.25 prints "0.25"
            // in any culture.
            string sounds = string.Join(", ", prop.GetComponentsInChildren<AudioSource>(true).Select(s => FormattableString.Invariant($"{s.name} {(s.gameObject.activeSelf ? "on" : "off")} {s.volume:0.###}")));
            text.AppendLine($"  prop on {PathOf(prop.transform.parent)}: {(prop.gameObject.activeSelf ? "shown" : "hidden")}, tint {tint}, scale {prop.transform.localScale}; sounds {sounds}");
        }

        foreach (KeyValuePair<int, GameObject> voice in _voices)
        {
            AudioLowPassLogic logic = voice.Value.GetComponent<AudioLowPassLogic>();
            AudioHighPassFilter high = voice.Value.GetComponent<AudioHighPassFilter>();
            // The high-pass filter is not created by this host, so "none" means nothing has added
            // one.
            string highText = high ? $"{high.cutoffFrequency} Hz {(high.enabled ? "on" : "off")}" : "none";
            text.AppendLine($"  voice p{voice.Key}: range {voice.Value.GetComponent<AudioSource>().maxDistance}, low-pass logic {(logic.LogicActive ? "on" : "off")} cutoff {logic.AudioLowpassFilter.cutoffFrequency} Hz, high-pass {highText}");
        }

        // Unlike the HUD and prop searches, this overload skips inactive arms.
        foreach (PlayerAvatarRightArm arm in Object.FindObjectsByType<PlayerAvatarRightArm>(FindObjectsSortMode.None))
        {
            text.AppendLine($"  arm p{arm.playerAvatar.photonView.Owner.ActorNumber}: pose {arm.poseCurrent}");
        }

        // Absent until the first LoadLevel creates the directors.
        if (EnemyDirector.instance)
        {
            text.AppendLine("  enemy pings: " + (EnemyDirector.instance.pings.Count == 0 ? "none" : string.Join(", ", EnemyDirector.instance.pings.Select(p => $"{p.position} r{p.radius}"))));
        }

        return text.ToString();
    }

    /// <summary>
    /// Builds a slash path recursively, e.g. the parent of Right Arm Mesh gives "Player 2/Right
    /// Arm"; a null transform gives "(none)".
    /// </summary>
    private static string PathOf(Transform transform) => transform == null ? "(none)" : transform.parent == null ? transform.name : PathOf(transform.parent) + "/" + transform.name;
}
