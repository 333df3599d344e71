// One test for each thing the plug-in does, through the plug-in as the example host loads it, then
// the rules those rest on. Code in room.Run runs inside that player's client.
using System;
using System.IO;
using System.Linq;
using Alranix.WalkieTalkies;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

public class PluginTests
{
    private static void Talk()
    {
        // Advances two frames before V goes down and two after it; V stays held after this returns
        // until a test releases it.
        Host.Frames(2);
        Input.SetKey(KeyCode.V, true);
        Host.Frames(2);
    }

    private static GameObject Voice(int actor) => GameObject.Find("Voice " + actor);

    /// <summary>
    /// Includes inactive renderers because the prop starts hidden; First throws if no renderer
    /// shares the local avatar's root.
    /// </summary>
    private static GameObject LocalProp() => Object.FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None)
        .Select(r => r.gameObject).First(p => Root(p.transform) == PlayerAvatar.instance.transform.parent);

    /// <summary>
    /// Walks up the parent chain to the top Transform, which is the player object the prop was
    /// built under.
    /// </summary>
    private static Transform Root(Transform t) => t.parent == null ? t : Root(t.parent);

    /// <summary>
    /// Single throws if the HUD is missing or doubled; the result joins the main text and the
    /// EnergyMax child's text with a space, e.g. "40 &lt;b&gt;/&lt;/b&gt;40".
    /// </summary>
    private static string Hud() => Object.FindObjectsByType<DalroVoPlugin.WalkieBatteryUI>(FindObjectsInactive.Include, FindObjectsSortMode.None)
        .Select(h => h.GetComponent<TextMeshProUGUI>().text + " " + h.transform.Find("EnergyMax").GetComponent<TextMeshProUGUI>().text).Single();

    [Fact]
    public void LoadBindsConfigAndPatches()
    {
        using Room room = Host.Solo("[Battery (host only)];MaxBattery = 300");
        // The file sets MaxBattery to 300, but the bound entry reads 200, and the HUD shows 200
        // <b>/</b>200 as well.
        room.Run(1, () =>
        {
            var entries = Client.Current.Plugin.Config.Entries;
            Assert.Equal(7, entries.Count);
            Assert.Equal(200, ((BepInEx.Configuration.ConfigEntry<int>)entries.Single(e => e.Key == "MaxBattery")).Value);
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerVoiceChat), "Awake")).Postfixes);
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerAvatarRightArm), "Update")).Prefixes);
        });
        Assert.Contains("200 <b>/</b>200, #DEB0FF", room.Command("wait 0.1"));
    }

    [Fact]
    public void UnloadRemovesPatchesAndTalkingSet()
    {
        using Room room = Host.Solo();
        room.Run(1, () =>
        {
            Talk();
            Assert.Single(DalroVoPlugin.WalkieController.PlayersTalking);
        });
        Assert.Contains("Harmony patches left: none", room.Quit());
        room.Run(1, () =>
        {
            Assert.Empty(DalroVoPlugin.WalkieController.PlayersTalking);
            Assert.Null(Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerVoiceChat), "Awake"))?.Postfixes.FirstOrDefault());
        });
    }

    [Fact]
    public void EveryVoiceChatGetsOneController()
    {
        using Room room = Host.Pair();
        room.Run(1, () =>
        {
            Assert.Single(Voice(1).GetComponents<DalroVoPlugin.WalkieController>());
            Assert.Single(Voice(2).GetComponents<DalroVoPlugin.WalkieController>());
            // A second PlayerVoiceChat on the same object must not add a second controller.
            Voice(2).AddComponent<PlayerVoiceChat>();
            Assert.Single(Voice(2).GetComponents<DalroVoPlugin.WalkieController>());
        });
    }

    [Fact]
    public void BootstrapBuildsHudAndHiddenPropAndRetriesWithoutAvatar()
    {
        using Room room = Host.Solo();
        room.Run(1, () =>
        {
            GameObject avatar = PlayerAvatar.instance.gameObject;
            // While the avatar is inactive, 30 frames pass with no HUD built; after it is
            // reactivated, the HUD and the prop appear within 26 frames.
            avatar.SetActive(false);
            Host.Frames(30);
            Assert.Empty(Object.FindObjectsByType<DalroVoPlugin.WalkieBatteryUI>(FindObjectsInactive.Include, FindObjectsSortMode.None));
            avatar.SetActive(true);
            Host.Frames(26);
            GameObject hud = GameObject.Find("ALRANIXWalkieEnergy");
            Assert.Equal(200f - 33f, hud.transform.localPosition.y);
            Assert.Null(hud.GetComponent<EnergyUI>());
            Assert.False(hud.GetComponent<Image>().enabled);
            Assert.Equal("40 <b>/</b>40", Hud());
            Assert.Equal("Grabber Target", LocalProp().transform.parent.name);
            Assert.False(LocalProp().activeSelf);
        });
    }

    [Fact]
    public void CameraFallbackAndNoEnergyHud()
    {
        using Room room = Host.Solo();
        room.Run(1, () =>
        {
            // Renaming Grabber Target to Hand makes the prop fall back to Local Camera at y −0.05,
            // and renaming Energy to Stamina leaves no battery HUD at all.
            PlayerAvatar.instance.transform.Find("[RIG]").Find("Grabber Target").name = "Hand";
            GameObject.Find("Energy").name = "Stamina";
            Host.Frames(2);
            Assert.Equal("Local Camera", LocalProp().transform.parent.name);
            Assert.Equal(-0.05f, LocalProp().transform.localPosition.y, 3);
            Assert.Empty(Object.FindObjectsByType<DalroVoPlugin.WalkieBatteryUI>(FindObjectsInactive.Include, FindObjectsSortMode.None));
        });
    }

    [Fact]
    public void TalkWidensVoiceAndReleaseRestoresAfterDelay()
    {
        using Room room = Host.Solo();
        string talking = room.Command("hold 1 V 1");
        Assert.Contains("prop on Player 1/PlayerAvatar/[RIG]/Grabber Target: shown", talking);
        Assert.Contains("voice p1: range 10000, low-pass logic off cutoff 20000 Hz, high-pass 1000 Hz on", talking);
        room.Run(1, () =>
        {
            // A fresh press within five frames of the earlier release does not count as talking;
            // the range and filters return after the 0.4 second wait.
            Input.SetKey(KeyCode.V, true);
            Host.Frames(5);
            Assert.Empty(DalroVoPlugin.WalkieController.PlayersTalking);
            Input.SetKey(KeyCode.V, false);
        });
        string restored = room.Command("wait 0.4");
        Assert.Contains("voice p1: range 25, low-pass logic on cutoff 5000 Hz, high-pass none", restored);
        Assert.Contains("Grabber Target: hidden", restored);
    }

    [Fact]
    public void KeyNamesInAnyCaseNumbersAndFallback()
    {
        // "mouse4" in lower case gives Mouse4, "102" gives KeyCode 102, which is F (A is 97), and
        // an unknown name falls back to V.
        foreach (var (configured, key) in new[] { ("mouse4", "Mouse4"), ("102", "F"), ("Nonsense", "V") })
        {
            using Room room = Host.Solo("[Controls];PushToTalkKey = " + configured);
            Assert.Contains("range 10000", room.Command("hold 1 " + key + " 0.5"));
        }
    }

    [Fact]
    public void TalkingArmHoldsWalkiePoseOthersMoveNormally()
    {
        using Room room = Host.Pair();
        room.Run(1, () =>
        {
            Input.SetKey(KeyCode.V, true);
            Host.Frames(3);
            var arms = Object.FindObjectsByType<PlayerAvatarRightArm>(FindObjectsSortMode.None);
            // Only the local talking arm is held at pose (0, −30, 0); the other player's arm keeps
            // NormalPose.
            Assert.Equal(new Vector3(0f, -30f, 0f), arms.Single(a => a.playerAvatar.photonView.IsMine).poseCurrent);
            Assert.Equal(PlayerAvatarRightArm.NormalPose, arms.Single(a => !a.playerAvatar.photonView.IsMine).poseCurrent);
        });
    }

    [Fact]
    public void BatteryDrainsRechargesAndBlocksWhenEmpty()
    {
        using Room room = Host.Solo("[Battery (host only)];MaxBattery = 5");
        room.Run(1, () =>
        {
            Host.Frames(2);
            Input.SetKey(KeyCode.V, true);
            // With MaxBattery 5, fifteen held frames show 4 of 5. After 45 more frames talking has
            // stopped while the HUD reads 1. It stays blocked for another 30 frames and resumes
            // after 15 more, with V held throughout.
            Host.Frames(15);
            Assert.Equal("4 <b>/</b>5", Hud());
            Host.Frames(45);
            Assert.Empty(DalroVoPlugin.WalkieController.PlayersTalking);
            Assert.Equal("1 <b>/</b>5", Hud());
            Host.Frames(30);
            Assert.Empty(DalroVoPlugin.WalkieController.PlayersTalking);
            Host.Frames(15);
            Assert.Single(DalroVoPlugin.WalkieController.PlayersTalking);
        });
    }

    [Fact]
    public void SpectateAndLeavingStopAtOnceAndSceneLoads()
    {
        using Room room = Host.Solo();
        room.Run(1, () =>
        {
            Talk();
            // Spectating stops talking within one frame, returns the range to 25, hides the HUD
            // and freezes the battery for 100 frames.
            Client.Current.Spectate(true);
            Host.Frames(1);
            Assert.Empty(DalroVoPlugin.WalkieController.PlayersTalking);
            Assert.Equal(25f, Voice(1).GetComponent<AudioSource>().maxDistance);
            Assert.False(GameObject.Find("HUD Canvas").transform.Find("ALRANIXWalkieEnergy").gameObject.activeSelf);
            string frozen = Hud();
            Host.Frames(100);
            Assert.Equal(frozen, Hud());
            Client.Current.Spectate(false);
            Input.SetKey(KeyCode.V, false);
            GameObject prop = LocalProp();
            // An additive scene load must not destroy the prop; the "level" command shows the HUD
            // again full and "lobby" shows none.
            SceneManager.LoadScene("Extra", LoadSceneMode.Additive);
            Host.Frames(2);
            Assert.True(prop);
        });
        Assert.Contains("hud ALRANIXWalkieEnergy: shown, 40 <b>/</b>40", room.Command("level"));
        Assert.DoesNotContain("hud", room.Command("lobby"));
    }

    [Fact]
    public void MasterSettingsReachEveryClientClampedAndCut()
    {
        using Room room = Host.Pair("", "[Battery (host only)];MaxBattery = 60");
        // Player 2's own MaxBattery of 60 is ignored, because the master's 40 reaches it.
        Assert.Contains("40 <b>/</b>40", Host.Client(room.Command("wait 0.02"), 2));
        room.Run(2, () =>
        {
            // This RPC, sent from player 2's client, leaves the HUD at 40, but the same RPC from
            // player 1 with 1 makes it 5 <b>/</b>5, so a value below 5 is raised to 5.
            Voice(2).GetComponent<PhotonView>().RPC("RPC_SyncSettings", RpcTarget.All, 10, false, false);
            Host.Frames(1);
            Assert.Equal("40 <b>/</b>40", Hud());
        });
        room.Run(1, () =>
        {
            Voice(1).GetComponent<PhotonView>().RPC("RPC_SyncSettings", RpcTarget.All, 1, true, true);
            Assert.Equal("5 <b>/</b>5", Hud());
        });
    }

    [Fact]
    public void ColourFormsTintPropAndHud()
    {
        using Room room = Host.Solo();
        // Accepts a name in any case, hex with or without '#' and alpha (alpha dropped from the
        // tint), 0–255 comma lists and 0–1 space lists: 0.5 × 255 = 127.5 rounds to 128, hex 80.
        foreach (var (value, hex) in new[] { ("rED", "FF2929"), ("ff8800", "FF8800"), ("#00FF0080", "00FF00"), ("255, 128, 0", "FF8000"), ("0.5 0.5 0.5 1", "808080") })
        {
            Assert.Contains($"tint #{hex}", room.Command("set 1 WalkieColor " + value));
        }

        // An unreadable value logs the fallback, removes the tint and shows #DEB0FF on the HUD.
        string invalid = room.Command("set 1 WalkieColor nonsense");
        Assert.Contains("Invalid WalkieColor 'nonsense', using Alranix.", invalid);
        Assert.Contains("tint none", invalid);
        Assert.Contains("#DEB0FF", invalid);
        room.Command("set 1 WalkieColor Red");
        room.Run(1, () =>
        {
            var block = new MaterialPropertyBlock();
            LocalProp().GetComponent<Renderer>().GetPropertyBlock(block);
            Assert.Equal(0.35f, block.GetColor(Shader.PropertyToID("_EmissionColor")).r, 3);
            Assert.Equal(1f, GameObject.Find("ALRANIXWalkieEnergy").GetComponent<TextMeshProUGUI>().color.r);
        });
    }

    [Fact]
    public void LateJoinerGetsOnlyLatestColour()
    {
        using var room = new Room(AppContext.BaseDirectory, Host.Folder(), Host.Folder());
        // Both colours are set before player 2 joins. The join output lacks Red's FF2929, and the
        // prop replayed on client 2 comes out Blue, 407AFF.
        room.Command("set 1 WalkieColor Red");
        room.Command("set 1 WalkieColor Blue");
        Assert.DoesNotContain("FF2929", room.Command("join"));
        room.Run(2, () =>
        {
            Voice(1).GetComponent<PhotonView>().RPC("RPC_CreateRemoteTalkieOnRightArm", RpcTarget.All, 1011);
            var block = new MaterialPropertyBlock();
            Object.FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None).Single(r => Root(r.transform).name == "Player 1").GetPropertyBlock(block);
            Assert.Equal("407AFF", ColorUtility.ToHtmlStringRGB(block.GetColor(Shader.PropertyToID("_Color"))));
        });
    }

    [Fact]
    public void EnemiesHearOtherPlayersRadio()
    {
        using Room room = Host.Pair();
        // Each client's enemies hear the other player's radio, and the ping has radius 5. With
        // EnemiesHearRadio false, no ping appears.
        Assert.Contains("enemy pings: (2, 0.2, 0) r5", Host.Client(room.Command("hold 2 V 0.5"), 1));
        Assert.Contains("enemy pings: (4, 0.2, 0) r5", Host.Client(room.Command("hold 1 V 0.5"), 2));
        using Room quiet = Host.Pair("[Enemies (host only)];EnemiesHearRadio = false");
        Assert.DoesNotContain("r5", quiet.Command("hold 2 V 0.5"));
    }

    [Fact]
    public void SoundsFollowTalkingWithGameVolume()
    {
        using Room room = Host.Solo();
        Assert.Contains("sounds OnSound off 0.075, OffSound on 0.075, IdleOnSound off 0.15", room.Command("wait 0.1"));
        room.Run(1, () =>
        {
            Host.Frames(1);
            // With DataDirector.instance cleared, the volumes read 0.15, 0.15 and 0.3 instead of
            // the 0.075, 0.075 and 0.15 reported before. While talking, OnSound and IdleOnSound
            // are active and OffSound is not.
            DataDirector.instance = null;
            Input.SetKey(KeyCode.V, true);
            Host.Frames(2);
            var sounds = LocalProp().GetComponentsInChildren<AudioSource>(true);
            Assert.Equal(new[] { true, false, true }, sounds.Select(s => s.gameObject.activeSelf));
            Assert.Equal(new[] { 0.15f, 0.15f, 0.3f }, sounds.Select(s => MathF.Round(s.volume, 3)));
        });
    }

    [Fact]
    public void BundleNamesTriedInOrderAndMissingBundleSkipsProp()
    {
        string dir = Directory.CreateTempSubdirectory("dalrovo-plugin").FullName;
        // Copying only the DLL leaves no bundle beside it; talking and the HUD still work without
        // the prop.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "DalroVo.dll"), Path.Combine(dir, "DalroVo.dll"));
        using (Room missing = Host.Solo("", dir))
        {
            string output = missing.Command("hold 1 V 0.5");
            Assert.Contains("Could not find bundle 'walky' beside the DLL.", output);
            Assert.Contains("range 10000", output);
            Assert.Contains("hud ALRANIXWalkieEnergy", output);
        }

        // walky.unity3d holds no valid list, so the prop must come from walky.bundle, which shows
        // that a later name is tried after a failed one.
        File.WriteAllText(Path.Combine(dir, "walky.unity3d"), "not a bundle");
        File.WriteAllText(Path.Combine(dir, "walky.bundle"), "Talky: Renderer");
        using Room renamed = Host.Solo("", dir);
        Assert.Contains("prop on Player 1/PlayerAvatar/[RIG]/Grabber Target", renamed.Command("wait 0.1"));
    }

    [Fact]
    public void PlacementScaleAndRoll()
    {
        using Room room = Host.Solo("[Visual];WorldScale = 0.05;RollDegrees = 30");
        room.Run(1, () =>
        {
            // The prop's scale divides WorldScale by the rig's scale on each axis: 0.05 / 0.5 =
            // 0.1 on x and z, and the zero y axis leaves 0.05. A 30° roll puts sin(15°) in the
            // quaternion's z, since a quaternion uses half the angle.
            PlayerAvatar.instance.transform.Find("[RIG]").localScale = new Vector3(0.5f, 0f, 0.5f);
            Host.Frames(2);
            Transform prop = LocalProp().transform;
            Assert.Equal(new Vector3(0.1f, 0.05f, 0.1f), prop.localScale);
            Assert.Equal(MathF.Sin(15f * Mathf.Deg2Rad), prop.localRotation.z, 4);
        });
    }

    [Fact]
    public void RemotePropReplacedShownAndColoured()
    {
        using Room room = Host.Pair("", "[Appearance];WalkieColor = Cyan");
        string shown = Host.Client(room.Command("hold 2 V 1"), 1);
        Assert.Contains("prop on Player 2/PlayerAvatar/[RIG]/Grabber Target: shown, tint #2EE6FF", shown);
        room.Run(1, () =>
        {
            GameObject.Find("Player 2").transform.Find("PlayerAvatar").Find("[RIG]").Find("Grabber Target").name = "Hand";
            var view = Voice(2).GetComponent<PhotonView>();
            // Sent twice after Grabber Target is renamed to Hand, the RPC leaves one prop under
            // Right Arm Mesh, and player 2 still has only one renderer.
            view.RPC("RPC_CreateRemoteTalkieOnRightArm", RpcTarget.All, 2000 + 10 + 2);
            view.RPC("RPC_CreateRemoteTalkieOnRightArm", RpcTarget.All, 2000 + 10 + 2);
            Host.Frames(1);
            var props = Object.FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None).Where(r => r.transform.parent.name == "Right Arm Mesh");
            Assert.Equal(new Vector3(-0.15f, -0.25f, 0.65f), props.Single().transform.localPosition);
            Assert.Single(Object.FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None), r => Root(r.transform).name == "Player 2");
            // The show RPC makes the replaced prop active.
            view.RPC("RPC_ShowRemoteTalkie", RpcTarget.All, true);
            Assert.True(props.Single().gameObject.activeSelf);
        });
    }
}
