/*
 * Adds a push-to-talk radio to each player's voice object. A Harmony postfix on
 * PlayerVoiceChat.Awake attaches a WalkieController, and a prefix on the right arm's Update holds
 * a fixed pose for any avatar whose view ID is in the shared PlayersTalking set. On the owning
 * client the controller bootstraps once per level and builds a cloned battery HUD and a hand-held
 * prop. Each frame it then reads the key, drains or recharges the battery, and sends Photon RPCs
 * that widen the voice range, filter the voice, raise the talking flag and show the prop on other
 * clients. The master client's battery and enemy settings are pushed to all players, and each
 * player's colour goes out as a buffered RPC so late joiners receive it.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Alranix.WalkieTalkies
{
    /// <summary>
    /// BepInEx entry point. Awake binds the config, copies the host-only values into statics and
    /// applies both patch classes. OnDestroy undoes the patching and clears the shared talking set.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class DalroVoPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "alranix.repo.walkietalkies";
        public const string PluginName = "DalroVo";
        public const string PluginVersion = "1.5.6";

        /// <summary>
        /// Assigned in Awake. Other code calls it as Log?., so a call made before Awake logs
        /// nothing instead of throwing.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Directory of the plugin DLL, which AssetLoader searches for the bundle. It falls back to
        /// the BepInEx plugin path when Info.Location yields no directory.
        /// </summary>
        internal static string PluginDirectory = string.Empty;

        /// <summary>
        /// Only WalkieColor is watched for live changes. The talk key is read in each controller's
        /// Start, and the battery and enemy entries are read in Awake and in Bootstrap on the
        /// master or in single player.
        /// </summary>
        internal static ConfigEntry<string> CFG_TalkKey;
        internal static ConfigEntry<int> CFG_MaxBattery;
        internal static ConfigEntry<bool> CFG_Recharge;
        internal static ConfigEntry<bool> CFG_EnemiesHear;
        internal static ConfigEntry<string> CFG_WalkieColor;
        internal static ConfigEntry<float> CFG_WorldScale;
        internal static ConfigEntry<float> CFG_RollDegrees;

        /// <summary>
        /// Effective shared settings. Awake seeds them from local config, Bootstrap rereads the
        /// config on the master or in single player, and RPC_SyncSettings overwrites them on every
        /// client with the master's values.
        /// </summary>
        internal static int MaxBattery = 40;
        internal static bool Recharge = true;
        internal static bool EnemiesHear = true;
        /// <summary>
        /// Resolved local colour and its hex form, always written together by RefreshLocalColor.
        /// The initial values are the same pair that is used as the fallback for an invalid
        /// setting.
        /// </summary>
        internal static Color LocalColor = new Color(0.87f, 0.69f, 1f, 1f);
        internal static string LocalColorHex = "#DDB0FF";

        private const string DefaultColorPreset = "Alranix";
        private const string ColorBandName = "ALRANIXWalkieColorBand";
        /// <summary>
        /// The comparer is case-insensitive, so "red" or "RED" resolve to the Red entry.
        /// IsDefaultWalkieColor also compares against the default entry in this table.
        /// </summary>
        private static readonly Dictionary<string, Color> ColorPresets = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase)
        {
            { DefaultColorPreset, new Color(0.87f, 0.69f, 1f, 1f) },
            { "Red", new Color(1f, 0.16f, 0.16f, 1f) },
            { "Orange", new Color(1f, 0.48f, 0.12f, 1f) },
            { "Yellow", new Color(1f, 0.86f, 0.18f, 1f) },
            { "Green", new Color(0.2f, 0.95f, 0.38f, 1f) },
            { "Cyan", new Color(0.18f, 0.9f, 1f, 1f) },
            { "Blue", new Color(0.25f, 0.48f, 1f, 1f) },
            { "Purple", new Color(0.65f, 0.28f, 1f, 1f) },
            { "Pink", new Color(1f, 0.34f, 0.78f, 1f) },
            { "White", new Color(0.95f, 0.95f, 0.95f, 1f) },
            { "Black", new Color(0.02f, 0.02f, 0.025f, 1f) }
        };

        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            PluginDirectory = System.IO.Path.GetDirectoryName(Info.Location) ?? Paths.PluginPath;

            CFG_TalkKey = Config.Bind("Controls", "PushToTalkKey", "V", "Key to hold for radio talk. Example: V, F, Mouse4, LeftShift");
            // The range is a BepInEx acceptable-value constraint. RPC_SyncSettings clamps to the
            // same 5 to 200 span when the value arrives over the network.
            CFG_MaxBattery = Config.Bind("Battery (host only)", "MaxBattery", 40, new ConfigDescription("Walkie battery capacity.", new AcceptableValueRange<int>(5, 200)));
            CFG_Recharge = Config.Bind("Battery (host only)", "RechargeDuringLevel", true, "Recharge slowly when not transmitting.");
            CFG_EnemiesHear = Config.Bind("Enemies (host only)", "EnemiesHearRadio", true, "If true, enemy AI will get an investigate ping when a player transmits.");
            CFG_WalkieColor = Config.Bind("Appearance", "WalkieColor", DefaultColorPreset, new ConfigDescription("Local walkie color preset.", new AcceptableValueList<string>(DefaultColorPreset, "Red", "Orange", "Yellow", "Green", "Cyan", "Blue", "Purple", "Pink", "White", "Black")));
            CFG_WorldScale = Config.Bind("Visual", "WorldScale", 0.05f, new ConfigDescription("World size of the radio model.", new AcceptableValueRange<float>(0.005f, 1f)));
            CFG_RollDegrees = Config.Bind("Visual", "RollDegrees", 0f, new ConfigDescription("Roll degrees for the radio model.", new AcceptableValueRange<float>(0f, 45f)));

            // Clients that are neither master nor single player keep these local copies until
            // RPC_SyncSettings replaces them with the master's values. Bootstrap hands them to the
            // controller either way.
            MaxBattery = CFG_MaxBattery.Value;
            Recharge = CFG_Recharge.Value;
            EnemiesHear = CFG_EnemiesHear.Value;
            RefreshLocalColor();
            // Subscribed only after RefreshLocalColor has run once, so the handler always starts
            // from a resolved colour.
            CFG_WalkieColor.SettingChanged += OnAppearanceConfigChanged;

            _harmony = new Harmony(PluginGuid);
            // Each patch class supplies its own TargetMethod, so passing the class type is enough
            // to patch the method it returns.
            _harmony.PatchAll(typeof(Patch_AttachController));
            _harmony.PatchAll(typeof(Patch_RightArmPose));
        }

        private void OnDestroy()
        {
            if (CFG_WalkieColor != null)
            {
                CFG_WalkieColor.SettingChanged -= OnAppearanceConfigChanged;
            }

            _harmony?.UnpatchSelf();
            // Empties the static set so no avatar stays marked as talking if the plugin is loaded
            // again.
            WalkieController.PlayersTalking.Clear();
        }

        /// <summary>
        /// Runs when the WalkieColor entry changes. It re-resolves the colour and has each
        /// controller this client owns republish it; remote copies receive the colour only through
        /// their owner's RPC.
        /// </summary>
        private static void OnAppearanceConfigChanged(object sender, EventArgs args)
        {
            RefreshLocalColor();

            foreach (WalkieController controller in FindObjectsByType<WalkieController>(FindObjectsSortMode.None))
            {
                if (controller != null && controller.photonView != null && controller.photonView.IsMine)
                {
                    controller.PublishLocalColor();
                }
            }
        }

        /// <summary>
        /// On any parse failure both LocalColor and LocalColorHex fall back to the default pair,
        /// and a warning names the rejected value.
        /// </summary>
        private static void RefreshLocalColor()
        {
            if (TryParseConfiguredColor(CFG_WalkieColor.Value, out Color color, out string hex))
            {
                LocalColor = color;
                LocalColorHex = hex;
                return;
            }

            LocalColor = new Color(0.87f, 0.69f, 1f, 1f);
            LocalColorHex = "#DDB0FF";
            Log?.LogWarning("[DalroVo] Invalid WalkieColor '" + CFG_WalkieColor.Value + "', using Alranix.");
        }

        /// <summary>
        /// Tries three forms in order: a preset name; an HTML colour string, where a bare 6 or 8
        /// hex digits gets a '#' prefix; then three or four numbers split by commas or spaces. The
        /// outputs start at the default pair, so a false return leaves them there. Examples: "blue"
        /// hits the preset table, "FF8800" becomes "#FF8800" and parses, and "255, 128, 0" is
        /// divided by 255 to about (1, 0.502, 0).
        /// </summary>
        private static bool TryParseConfiguredColor(string configured, out Color color, out string hex)
        {
            color = new Color(0.87f, 0.69f, 1f, 1f);
            hex = "#DDB0FF";

            if (string.IsNullOrWhiteSpace(configured))
            {
                return false;
            }

            string value = configured.Trim();
            if (ColorPresets.TryGetValue(value, out Color preset))
            {
                color = preset;
                // The hex is rebuilt from the colour, so it is always '#' plus six RGB digits with
                // no alpha, whatever the user typed.
                hex = "#" + ColorUtility.ToHtmlStringRGB(preset);
                return true;
            }

            string htmlValue = value;
            // Only strings of exactly 6 or 8 hex digits get the prefix. Any other text is passed
            // to TryParseHtmlString unchanged.
            if (!htmlValue.StartsWith("#", StringComparison.Ordinal) && IsHexColor(htmlValue))
            {
                htmlValue = "#" + htmlValue;
            }

            if (ColorUtility.TryParseHtmlString(htmlValue, out Color htmlColor))
            {
                // Alpha is forced to 1, so the alpha part of an 8-digit value has no effect on the
                // stored colour.
                htmlColor.a = 1f;
                color = htmlColor;
                hex = "#" + ColorUtility.ToHtmlStringRGB(htmlColor);
                return true;
            }

            string[] parts = value.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // A fourth number is accepted but never read; the resulting alpha is always 1.
            if (parts.Length != 3 && parts.Length != 4)
            {
                return false;
            }

            if (!TryParseFloat(parts[0], out float red) || !TryParseFloat(parts[1], out float green) || !TryParseFloat(parts[2], out float blue))
            {
                return false;
            }

            // The scale is decided for all three channels together. If any channel exceeds 1, the
            // whole triple is read as 0 to 255, so "0.5, 0.5, 2" becomes roughly (0.002, 0.002,
            // 0.008).
            if (red > 1f || green > 1f || blue > 1f)
            {
                red /= 255f;
                green /= 255f;
                blue /= 255f;
            }

            // Clamping keeps negative or still-oversized channels, such as 300 which divides to
            // about 1.18, within 0 to 1.
            color = new Color(Mathf.Clamp01(red), Mathf.Clamp01(green), Mathf.Clamp01(blue), 1f);
            hex = "#" + ColorUtility.ToHtmlStringRGB(color);
            return true;
        }

        /// <summary>
        /// True only for strings of 6 or 8 characters that are all hex digits, in either case.
        /// </summary>
        private static bool IsHexColor(string value)
        {
            if (value.Length != 6 && value.Length != 8)
            {
                return false;
            }

            foreach (char character in value)
            {
                if (!Uri.IsHexDigit(character))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Uses the invariant culture so "0.5" parses the same whatever decimal separator the
        /// system locale uses.
        /// </summary>
        private static bool TryParseFloat(string value, out float result)
        {
            return float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// Postfix on PlayerVoiceChat.Awake that gives each voice chat object, local or remote, a
        /// WalkieController. The TryGetComponent check keeps a second controller from being added
        /// if one is already present.
        /// </summary>
        [HarmonyPatch]
        internal static class Patch_AttachController
        {
            static System.Reflection.MethodBase TargetMethod()
            {
                return AccessTools.Method(typeof(PlayerVoiceChat), "Awake");
            }

            static void Postfix(PlayerVoiceChat __instance)
            {
                if (!__instance.gameObject.TryGetComponent<WalkieController>(out _))
                {
                    __instance.gameObject.AddComponent<WalkieController>();
                }
            }
        }

        [HarmonyPatch]
        internal static class Patch_RightArmPose
        {
            /// <summary>
            /// The arm's non-public methods are bound to delegates once, at class load, so the
            /// per-frame prefix calls them directly without looking them up each time.
            /// </summary>
            private static readonly Action<PlayerAvatarRightArm, Vector3> SetPose =
                AccessTools.MethodDelegate<Action<PlayerAvatarRightArm, Vector3>>(
                    AccessTools.Method(typeof(PlayerAvatarRightArm), "SetPose"));
            private static readonly Action<PlayerAvatarRightArm, bool> HeadAnimate =
                AccessTools.MethodDelegate<Action<PlayerAvatarRightArm, bool>>(
                    AccessTools.Method(typeof(PlayerAvatarRightArm), "HeadAnimate"));
            private static readonly Action<PlayerAvatarRightArm> AnimatePose =
                AccessTools.MethodDelegate<Action<PlayerAvatarRightArm>>(
                    AccessTools.Method(typeof(PlayerAvatarRightArm), "AnimatePose"));

            static System.Reflection.MethodBase TargetMethod()
            {
                return AccessTools.Method(typeof(PlayerAvatarRightArm), "Update");
            }

            /// <summary>
            /// Returning false skips the game's own arm Update for avatars in PlayersTalking and
            /// instead sets WalkiePose and animates toward it. Any exception, such as a missing
            /// avatar or view, falls through to true so the normal Update runs.
            /// </summary>
            static bool Prefix(PlayerAvatarRightArm __instance)
            {
                try
                {
                    // PlayersTalking holds avatar view IDs, not voice chat view IDs, which is why
                    // the arm's avatar view is used for the lookup.
                    if (WalkieController.PlayersTalking.Contains(__instance.playerAvatar.photonView.ViewID))
                    {
                        SetPose(__instance, WalkieController.WalkiePose);
                        HeadAnimate(__instance, false);
                        AnimatePose(__instance);
                        return false;
                    }
                }
                catch
                {
                }

                return true;
            }
        }

        /// <summary>
        /// One instance lives on each player's voice chat object on every client, and photonView is
        /// that object's view. An RPC the owner sends therefore reaches the same player's copies on
        /// other clients. Only the owning copy runs the Update logic; remote copies hold the prop,
        /// filters and colour that RPCs set on them.
        /// </summary>
        public class WalkieController : MonoBehaviourPun
        {
            private const string BundleBase = "walky";
            private const string PrefabName = "Talky";
            private const string SfxOnName = "OnSound";
            private const string SfxOffName = "OffSound";
            private const string SfxIdleName = "IdleOnSound";

            /// <summary>
            /// Accessors for non-public game fields. They are read and written per frame or per RPC
            /// without repeating the reflection lookup.
            /// </summary>
            private static readonly AccessTools.FieldRef<PlayerAvatar, bool> Spectating =
                AccessTools.FieldRefAccess<PlayerAvatar, bool>("spectating");
            private static readonly AccessTools.FieldRef<AudioLowPassLogic, bool> LogicActive =
                AccessTools.FieldRefAccess<AudioLowPassLogic, bool>("LogicActive");
            private static readonly AccessTools.FieldRef<AudioLowPassLogic, AudioLowPassFilter> LowPass =
                AccessTools.FieldRefAccess<AudioLowPassLogic, AudioLowPassFilter>("AudioLowpassFilter");
            private static readonly AccessTools.FieldRef<AudioLowPassLogic, float> MaxFrequency =
                AccessTools.FieldRefAccess<AudioLowPassLogic, float>("LowPassMax");
            /// <summary>
            /// Static, so it is shared by every controller on this client. It holds the avatar view
            /// IDs currently transmitting, is filled and emptied by RPC_SetTalkingFlag, and is read
            /// by the arm-pose prefix.
            /// </summary>
            public static readonly HashSet<int> PlayersTalking = new HashSet<int>();

            public static readonly Vector3 WalkiePose = new Vector3(0f, -30f, 0f);
            /// <summary>
            /// These offsets apply only when a prop is parented to the camera or the right arm.
            /// Under a grabber target the prop sits at the local origin.
            /// </summary>
            private static readonly Vector3 TalkiePos = new Vector3(-0.1f, -0.05f, 0.3f);
            private static readonly Quaternion TalkieRotation = Quaternion.Euler(350f, 179f, 45f);
            private static readonly Vector3 RemoteTalkiePos = new Vector3(-0.15f, -0.25f, 0.65f);
            private static readonly Quaternion RemoteTalkieRotation = Quaternion.Euler(15f, 215f, 345f);
            /// <summary>
            /// Several colour property IDs are set together so one property block tints materials
            /// whichever colour property their shader reads. Properties a shader lacks simply have
            /// no effect.
            /// </summary>
            private static readonly int ColorProperty = Shader.PropertyToID("_Color");
            private static readonly int BaseColorProperty = Shader.PropertyToID("_BaseColor");
            private static readonly int AlbedoColorProperty = Shader.PropertyToID("_AlbedoColor");
            private static readonly int EmissionColorProperty = Shader.PropertyToID("_EmissionColor");
            private static readonly int FresnelColorProperty = Shader.PropertyToID("_FresnelColor");

            /// <summary>
            /// -1 means no avatar is known yet; ResetRadio sets it back to -1.
            /// </summary>
            private int _avatarViewId = -1;
            private KeyCode _pushKey = KeyCode.V;
            private bool _bootstrapped;
            /// <summary>
            /// Unscaled time before which Bootstrap is not attempted again.
            /// </summary>
            private float retryAt;
            private PlayerAvatar _localAvatar;
            /// <summary>
            /// Per-controller copies of the shared settings, taken at Bootstrap and updated by
            /// RPC_SyncSettings.
            /// </summary>
            private float _maxBattery;
            private float _battery;
            private bool _recharge;
            private bool _enemiesHear;
            /// <summary>
            /// False during the release delay in StopTalkingAfter, so the key cannot start a new
            /// transmission until the voice has been restored.
            /// </summary>
            private bool _canToggle = true;
            private WalkieBatteryUI _batteryUi;

            private Transform _localParent;
            private GameObject _talkieLocal;
            private GameObject _talkieRemote;
            private AudioSource _sfxOn;
            private AudioSource _sfxOff;
            private AudioSource _sfxIdle;
            private bool _usingRadio;
            /// <summary>
            /// True between applying and restoring the radio filters. It guards both steps so the
            /// previous* values are captured once and restored once.
            /// </summary>
            private bool radioFilterActive;
            private bool previousLogic;
            private float previousCutoff;
            /// <summary>
            /// Voice range bounds. Every applied range is clamped into this span. The stop path
            /// sends MinVoiceRange, but with talking false the range argument is ignored and the
            /// saved distance is restored instead.
            /// </summary>
            private const int MinVoiceRange = 25;
            private const int MaxVoiceRange = 10000;
            private float previousDistance;
            private float previousHighCutoff;
            private bool previousHighEnabled;
            private AudioHighPassFilter highPass;
            /// <summary>
            /// True when the high-pass filter was added by this controller, so RestoreVoice removes
            /// it instead of just resetting it.
            /// </summary>
            private bool addedHigh;
            private Color _talkieColor = new Color(0.87f, 0.69f, 1f, 1f);
            private string _talkieColorHex = "#DDB0FF";
            /// <summary>
            /// Last config string seen by RefreshLocalColorConfig; it stops the colour being
            /// republished every frame.
            /// </summary>
            private string _lastWalkieColorConfig = string.Empty;

            /// <summary>
            /// Subscribes while enabled; OnDisable unsubscribes and tears the radio down.
            /// </summary>
            private void OnEnable()
            {
                SceneManager.sceneLoaded += OnSceneLoaded;
            }

            private void OnDisable()
            {
                SceneManager.sceneLoaded -= OnSceneLoaded;
                ResetRadio();
            }

            /// <summary>
            /// Tears down everything this controller built and returns it to its pre-bootstrap
            /// state, so the next Update in a level bootstraps again. StopAllCoroutines can cancel
            /// a pending StopTalkingAfter, so _canToggle is set back to true here and the voice
            /// filters are restored directly.
            /// </summary>
            private void ResetRadio()
            {
                StopAllCoroutines();
                // Runs before _avatarViewId is reset. While the ID is still -1 the removal simply
                // finds nothing.
                PlayersTalking.Remove(_avatarViewId);

                if (_batteryUi)
                {
                    Destroy(_batteryUi.gameObject);
                }

                if (_talkieLocal)
                {
                    Destroy(_talkieLocal);
                }

                if (_talkieRemote)
                {
                    Destroy(_talkieRemote);
                }

                if (radioFilterActive)
                {
                    RestoreVoice();
                }

                _localAvatar = null;
                _avatarViewId = -1;
                _usingRadio = false;
                _canToggle = true;
                _bootstrapped = false;
                retryAt = 0f;
            }

            /// <summary>
            /// A single-mode load replaces the scene, so the prop and cloned HUD belong to the old
            /// level. Additive loads leave them in place.
            /// </summary>
            private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
            {
                if (mode == LoadSceneMode.Single)
                {
                    ResetRadio();
                }
            }

            private void Start()
            {
                // The key is resolved only here, so a changed PushToTalkKey affects only
                // controllers that start afterward.
                TryResolveKey(CFG_TalkKey.Value);
                _lastWalkieColorConfig = CFG_WalkieColor.Value;
                _talkieColor = LocalColor;
                _talkieColorHex = LocalColorHex;
            }

            private void Update()
            {
                if (!photonView.IsMine)
                {
                    return;
                }

                // Polls the colour config each frame on the owning copy, alongside the
                // SettingChanged handler.
                RefreshLocalColorConfig();

                bool inGame = IsInGame();

                // Bootstrap is attempted at most every 0.5 seconds of unscaled time while in a
                // level and not yet bootstrapped. retryAt is pushed forward before the call, so a
                // failed attempt waits rather than repeating every frame.
                if (inGame && !_bootstrapped && Time.unscaledTime >= retryAt && PlayerAvatar.instance)
                {
                    retryAt = Time.unscaledTime + 0.5f;
                    Bootstrap();
                }

                // Outside a level, before an avatar is found, or while spectating, any
                // transmission is cut at once and the HUD hidden. The method returns here, so the
                // battery neither drains nor recharges in that state.
                if (!inGame || _localAvatar == null || Spectating(_localAvatar))
                {
                    if (_usingRadio)
                    {
                        ForceStopTalking();
                    }

                    if (_batteryUi != null && _batteryUi.gameObject.activeSelf)
                    {
                        _batteryUi.gameObject.SetActive(false);
                    }

                    return;
                }

                if (_batteryUi != null && !_batteryUi.gameObject.activeSelf)
                {
                    _batteryUi.gameObject.SetActive(true);
                }

                // Holding the key calls BeginTalking every frame, and its guards turn repeat calls
                // into no-ops. The release frame ends the transmission.
                if (Input.GetKey(_pushKey))
                {
                    BeginTalking();
                }
                else if (Input.GetKeyUp(_pushKey))
                {
                    EndTalking();
                }

                // The battery ticks after input handling, so drain starts in the same frame
                // talking begins.
                TickBattery();
                UpdateSfxVisibility();
            }

            /// <summary>
            /// Finds the locally owned avatar, copies the effective settings, picks the prop
            /// parent, builds the HUD and prop, then announces this player to the room. On the
            /// master or in single player the statics are first refreshed from config; other
            /// clients use whatever the statics hold, normally the master's values.
            /// </summary>
            private void Bootstrap()
            {
                if (IsMasterOrSingle())
                {
                    MaxBattery = CFG_MaxBattery.Value;
                    Recharge = CFG_Recharge.Value;
                    EnemiesHear = CFG_EnemiesHear.Value;
                }

                _maxBattery = MaxBattery;
                // The battery starts full at each bootstrap, so every level begins at capacity.
                // The Max keeps the charge from starting below zero.
                _battery = Mathf.Max(0f, _maxBattery);
                _recharge = Recharge;
                _enemiesHear = EnemiesHear;
                _talkieColor = LocalColor;
                _talkieColorHex = LocalColorHex;

                // The first avatar whose view this client owns is taken as the local player. If
                // there is none yet, the method returns with _bootstrapped still false and is
                // retried.
                foreach (var av in FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None))
                {
                    if (av.photonView && av.photonView.IsMine)
                    {
                        _localAvatar = av;
                        break;
                    }
                }

                if (_localAvatar == null)
                {
                    Log?.LogWarning("[DalroVo] No local PlayerAvatar yet.");
                    return;
                }

                _avatarViewId = _localAvatar.photonView.ViewID;

                // Prefers the avatar's grabber target and otherwise tries a "Local Camera"
                // sibling. It may stay null, in which case TryCreateLocalTalkie skips the prop.
                _localParent = FindGrabberTarget(_localAvatar.transform);
                if (_localParent == null)
                {
                    _localParent = _localAvatar.transform.parent != null
                        ? _localAvatar.transform.parent.Find("Local Camera")
                        : null;
                }

                // Marked done before the HUD and prop are built. Those steps log and skip on
                // failure without clearing the flag, so they are not retried in this level.
                _bootstrapped = true;

                // Only the master sends settings, and RPC_SyncSettings also rejects any other
                // sender.
                if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
                {
                    photonView.RPC(
                        "RPC_SyncSettings",
                        RpcTarget.All,
                        MaxBattery,
                        Recharge,
                        EnemiesHear);
                }

                TryCreateBatteryUi();
                TryCreateLocalTalkie();
                PublishLocalColor();

                // Offline there are no other clients to tell about the remote prop or the avatar
                // view ID.
                if (!PhotonNetwork.InRoom)
                {
                    return;
                }

                // Other clients each build a hidden prop on this player's avatar. Every client
                // then records the avatar view ID, so its copy can clear that ID from
                // PlayersTalking on reset.
                photonView.RPC("RPC_CreateRemoteTalkieOnRightArm", RpcTarget.Others, _avatarViewId);
                photonView.RPC("RPC_SetLocalAvatarViewId", RpcTarget.All, _avatarViewId);
            }

            /// <summary>
            /// Applies the current LocalColor to this controller's prop and HUD and sends it to
            /// every copy of this controller. In a room the earlier buffered colour RPC for this
            /// view is removed before a new buffered one is sent, so a late joiner receives only
            /// the latest colour. Offline the RPC method is called directly.
            /// </summary>
            internal void PublishLocalColor()
            {
                _talkieColor = LocalColor;
                _talkieColorHex = LocalColorHex;
                ApplyWalkieColor(_talkieLocal, _talkieColor);

                if (_batteryUi != null)
                {
                    _batteryUi.Tint(_talkieColor);
                }

                // Without an avatar there is no view ID to send, but the local prop and HUD have
                // already been recoloured.
                if (_localAvatar == null)
                {
                    return;
                }

                _avatarViewId = _localAvatar.photonView.ViewID;

                if (PhotonNetwork.InRoom)
                {
                    PhotonNetwork.RemoveBufferedRPCs(photonView.ViewID, "RPC_SetWalkieColor");
                    photonView.RPC("RPC_SetWalkieColor", RpcTarget.AllBuffered, _avatarViewId, _talkieColor.r, _talkieColor.g, _talkieColor.b, _talkieColorHex);
                }
                else
                {
                    RPC_SetWalkieColor(_avatarViewId, _talkieColor.r, _talkieColor.g, _talkieColor.b, _talkieColorHex);
                }
            }

            /// <summary>
            /// Runs the colour refresh only when the configured string differs from the one last
            /// seen, compared ordinally.
            /// </summary>
            private void RefreshLocalColorConfig()
            {
                string configured = CFG_WalkieColor.Value;
                if (string.Equals(configured, _lastWalkieColorConfig, StringComparison.Ordinal))
                {
                    return;
                }

                _lastWalkieColorConfig = configured;
                RefreshLocalColor();
                if (_localAvatar != null)
                {
                    PublishLocalColor();
                }
                else
                {
                    _talkieColor = LocalColor;
                    _talkieColorHex = LocalColorHex;
                }
            }

            /// <summary>
            /// Starts a transmission only when not already talking, not in the release delay, and
            /// with more than 1 unit of battery. Three RPCs follow: widen range and filter the
            /// voice on every client, mark this avatar as talking everywhere, and show the prop on
            /// other clients.
            /// </summary>
            private void BeginTalking()
            {
                if (_usingRadio || !_canToggle || _battery <= 1f)
                {
                    return;
                }

                _usingRadio = true;

                if (_talkieLocal != null && !_talkieLocal.activeSelf)
                {
                    _talkieLocal.SetActive(true);
                }

                photonView.RPC("RPC_SetVoiceRangeAndFilters", RpcTarget.All, MaxVoiceRange, true);
                // _localAvatar is non-null here because Update returns earlier without it.
                photonView.RPC("RPC_SetTalkingFlag", RpcTarget.All, _localAvatar.photonView.ViewID, true);
                photonView.RPC("RPC_ShowRemoteTalkie", RpcTarget.Others, true);
            }

            /// <summary>
            /// The prop is hidden for others and the talking flag cleared at once. The voice range,
            /// the filters and the local prop stay on for 0.4 seconds through StopTalkingAfter.
            /// </summary>
            private void EndTalking()
            {
                if (!_usingRadio)
                {
                    return;
                }

                _usingRadio = false;

                photonView.RPC("RPC_ShowRemoteTalkie", RpcTarget.Others, false);
                photonView.RPC("RPC_SetTalkingFlag", RpcTarget.All, _localAvatar.photonView.ViewID, false);
                StartCoroutine(StopTalkingAfter(0.4f));
            }

            /// <summary>
            /// Immediate stop with no delay and no _canToggle lock, used when the player leaves a
            /// playable state.
            /// </summary>
            private void ForceStopTalking()
            {
                _usingRadio = false;

                photonView.RPC("RPC_ShowRemoteTalkie", RpcTarget.Others, false);
                photonView.RPC("RPC_SetVoiceRangeAndFilters", RpcTarget.All, MinVoiceRange, false);
                photonView.RPC("RPC_SetTalkingFlag", RpcTarget.All, _localAvatar.photonView.ViewID, false);

                if (_talkieLocal != null)
                {
                    _talkieLocal.SetActive(false);
                }
            }

            /// <summary>
            /// Holds _canToggle false for the delay, then restores the voice on every client and
            /// hides the local prop.
            /// </summary>
            private IEnumerator StopTalkingAfter(float delay)
            {
                _canToggle = false;
                yield return new WaitForSeconds(delay);

                photonView.RPC("RPC_SetVoiceRangeAndFilters", RpcTarget.All, MinVoiceRange, false);

                if (_talkieLocal != null)
                {
                    _talkieLocal.SetActive(false);
                }

                _canToggle = true;
            }

            /// <summary>
            /// Drains 5 units per second while transmitting and, with recharge on, refills 1 per
            /// second otherwise, capped at capacity. With the default of 40, a full battery lasts 8
            /// seconds of talk and refills from empty in 40 seconds.
            /// </summary>
            private void TickBattery()
            {
                if (_usingRadio)
                {
                    _battery -= Time.deltaTime * 5f;
                    if (_battery <= 0f)
                    {
                        _battery = 0f;
                        // Reaching zero ends talking through the delayed path. Holding the key
                        // afterward does nothing until the charge climbs back above 1.
                        EndTalking();
                    }
                }
                else if (_recharge)
                {
                    _battery += Time.deltaTime * 1f;
                    if (_battery > _maxBattery)
                    {
                        _battery = _maxBattery;
                    }
                }

                if (_batteryUi != null)
                {
                    _batteryUi.Set(_battery, _maxBattery);
                }
            }

            /// <summary>
            /// Builds the battery HUD by cloning the game's Energy HUD object under the same
            /// parent, 33 units lower. The clone's EnergyUI is removed so it no longer drives the
            /// copied text, the first Image found is hidden, and WalkieBatteryUI takes over.
            /// Without an Energy object the HUD is skipped, and later Set and Tint calls are
            /// skipped by their null checks.
            /// </summary>
            private void TryCreateBatteryUi()
            {
                GameObject energy = GameObject.Find("Energy");
                if (energy == null)
                {
                    Log?.LogWarning("[DalroVo] Energy UI not found; skipping battery HUD.");
                    return;
                }

                GameObject clone = Instantiate(energy, energy.transform.parent);
                clone.name = "ALRANIXWalkieEnergy";
                clone.transform.localPosition += new Vector3(0f, -33f, 0f);

                EnergyUI energyUi = clone.GetComponent<EnergyUI>();
                if (energyUi)
                {
                    // Disabled before Destroy because Destroy takes effect only at the end of the
                    // frame; disabling stops it updating in the meantime.
                    energyUi.enabled = false;
                    Destroy(energyUi);
                }

                foreach (var tmp in clone.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true))
                {
                    tmp.color = _talkieColor;
                }

                var img = clone.GetComponentInChildren<Image>(true);
                if (img)
                {
                    img.enabled = false;
                }

                _batteryUi = clone.AddComponent<WalkieBatteryUI>();
                _batteryUi.Tint(_talkieColor);
                _batteryUi.Set(_maxBattery, _maxBattery);
            }

            /// <summary>
            /// Instantiates the bundled prop under _localParent, hidden until BeginTalking. Under a
            /// grabber target it sits at the origin with the configured roll. Under the camera
            /// fallback it uses TalkiePos and TalkieRotation and ignores the roll.
            /// </summary>
            private void TryCreateLocalTalkie()
            {
                if (_localParent == null)
                {
                    Log?.LogWarning("[DalroVo] Grabber Target or Local Camera not found; skipping local talkie mesh.");
                    return;
                }

                GameObject prefab = AssetLoader.GetPrefab(PrefabName, BundleBase);
                if (prefab == null)
                {
                    Log?.LogError($"[DalroVo] Prefab not found in bundle. Place bundle beside the DLL. bundle={BundleBase} prefab={PrefabName}");
                    return;
                }

                _talkieLocal = Instantiate(prefab, _localParent);

                // Any parent whose name contains "Grabber", in any case, counts as a grabber
                // target.
                bool isGrabber = _localParent.name.Equals("Grabber Target", StringComparison.OrdinalIgnoreCase)
                    || _localParent.name.IndexOf("Grabber", StringComparison.OrdinalIgnoreCase) >= 0;

                // Abs keeps the local roll non-negative; the remote prop applies the same angle
                // negated.
                Quaternion roll = Quaternion.AngleAxis(Mathf.Abs(CFG_RollDegrees.Value), Vector3.forward);
                if (isGrabber)
                {
                    _talkieLocal.transform.localPosition = Vector3.zero;
                    _talkieLocal.transform.localRotation = roll;
                }
                else
                {
                    _talkieLocal.transform.localPosition = TalkiePos;
                    _talkieLocal.transform.localRotation = TalkieRotation;
                }

                SetWorldScale(_talkieLocal.transform, CFG_WorldScale.Value);
                ApplyWalkieColor(_talkieLocal, _talkieColor);
                _talkieLocal.SetActive(false);

                // Sound children are looked up by name. Missing ones stay null and are skipped by
                // SetGoActive and the volume code.
                _sfxOn = FindChildAudio(_talkieLocal, SfxOnName);
                _sfxOff = FindChildAudio(_talkieLocal, SfxOffName);
                _sfxIdle = FindChildAudio(_talkieLocal, SfxIdleName);
                SetGoActive(_sfxOn, false);
                SetGoActive(_sfxOff, false);
                SetGoActive(_sfxIdle, false);
            }

            /// <summary>
            /// Runs on other clients' copies of the sender's controller. It finds the owner's
            /// avatar by view ID, replaces any earlier remote prop, and parents a new one to that
            /// avatar's grabber target or else its right arm. The prop stays hidden until
            /// RPC_ShowRemoteTalkie.
            /// </summary>
            [PunRPC]
            private void RPC_CreateRemoteTalkieOnRightArm(int ownerAvatarViewId)
            {
                PlayerAvatar ownerAvatar = null;

                foreach (var av in FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None))
                {
                    if (av != null && av.photonView != null && av.photonView.ViewID == ownerAvatarViewId)
                    {
                        ownerAvatar = av;
                        break;
                    }
                }

                GameObject prefab = AssetLoader.GetPrefab(PrefabName, BundleBase);
                if (prefab == null)
                {
                    return;
                }

                if (ownerAvatar == null)
                {
                    Log?.LogWarning($"[DalroVo] Remote avatar ViewID {ownerAvatarViewId} not found; remote prop skipped.");
                    return;
                }

                // Destroying the old prop first keeps at most one remote prop per controller when
                // this RPC arrives again, such as after the owner bootstraps in a new level.
                if (_talkieRemote)
                {
                    Destroy(_talkieRemote);
                }

                Transform grab = FindGrabberTarget(ownerAvatar.transform);
                // Roll and scale come from this client's own config, not the owner's.
                Quaternion roll = Quaternion.AngleAxis(-Mathf.Abs(CFG_RollDegrees.Value), Vector3.forward);

                if (grab != null)
                {
                    _talkieRemote = Instantiate(prefab, grab);
                    _talkieRemote.transform.localPosition = Vector3.zero;
                    _talkieRemote.transform.localRotation = roll;
                }
                else
                {
                    // The right-arm fallback searches under the avatar's parent, not under the
                    // avatar itself.
                    PlayerAvatarRightArm rightArm = ownerAvatar.transform.parent != null
                        ? ownerAvatar.transform.parent.GetComponentInChildren<PlayerAvatarRightArm>()
                        : null;
                    if (rightArm == null)
                    {
                        Log?.LogWarning("[DalroVo] PlayerAvatarRightArm not found; remote prop skipped.");
                        return;
                    }

                    _talkieRemote = Instantiate(prefab, rightArm.rightArmTransform);
                    _talkieRemote.transform.localPosition = RemoteTalkiePos;
                    _talkieRemote.transform.localRotation = RemoteTalkieRotation;
                }

                SetWorldScale(_talkieRemote.transform, CFG_WorldScale.Value);
                // The colour known at this moment is applied now. A later RPC_SetWalkieColor
                // recolours the prop again.
                ApplyWalkieColor(_talkieRemote, _talkieColor);
                _talkieRemote.SetActive(false);
            }

            [PunRPC]
            private void RPC_ShowRemoteTalkie(bool show)
            {
                if (_talkieRemote != null)
                {
                    _talkieRemote.SetActive(show);
                }
            }

            /// <summary>
            /// Stores and applies a player's colour on each copy of their controller. Channels are
            /// clamped to 0 to 1 and alpha forced to 1, and an empty hex is rebuilt from the
            /// colour. Both props are recoloured, and each is skipped if absent.
            /// </summary>
            [PunRPC]
            private void RPC_SetWalkieColor(int avatarViewId, float red, float green, float blue, string colorHex)
            {
                _avatarViewId = avatarViewId;
                _talkieColor = new Color(Mathf.Clamp01(red), Mathf.Clamp01(green), Mathf.Clamp01(blue), 1f);
                _talkieColorHex = string.IsNullOrWhiteSpace(colorHex)
                    ? "#" + ColorUtility.ToHtmlStringRGB(_talkieColor)
                    : colorHex;

                ApplyWalkieColor(_talkieLocal, _talkieColor);
                ApplyWalkieColor(_talkieRemote, _talkieColor);
            }

            /// <summary>
            /// Sets sound volumes from the game settings and switches sound objects by talking
            /// state: on and idle active while transmitting, off active otherwise. Example: master
            /// 100 and effects 50 give a scalar of 0.5, so idle plays at 0.15 and on and off at
            /// 0.075.
            /// </summary>
            private void UpdateSfxVisibility()
            {
                float volume = GetGameVolumeScalar() * 0.3f;
                if (_sfxOn != null)
                {
                    _sfxOn.volume = volume * 0.5f;
                }

                if (_sfxOff != null)
                {
                    _sfxOff.volume = volume * 0.5f;
                }

                if (_sfxIdle != null)
                {
                    _sfxIdle.volume = volume;
                }

                // SetActive with the current state changes nothing, so these per-frame calls only
                // take effect when _usingRadio flips.
                if (_usingRadio)
                {
                    SetGoActive(_sfxOn, true);
                    SetGoActive(_sfxOff, false);
                    SetGoActive(_sfxIdle, true);
                }
                else
                {
                    SetGoActive(_sfxOn, false);
                    SetGoActive(_sfxOff, true);
                    SetGoActive(_sfxIdle, false);
                }
            }

            /// <summary>
            /// The settings are read as percentages, so 0.01 turns 100 into 1. If the read throws,
            /// both stay at 1.
            /// </summary>
            private float GetGameVolumeScalar()
            {
                float master = 1f;
                float game = 1f;
                try
                {
                    master = 0.01f * DataDirector.instance.SettingValueFetch(DataDirector.Setting.MasterVolume);
                    game = 0.01f * DataDirector.instance.SettingValueFetch(DataDirector.Setting.SfxVolume);
                }
                catch
                {
                }
                return Mathf.Clamp01(master * game);
            }

            /// <summary>
            /// Runs on every copy of the talking player's controller, changing how that player's
            /// voice sounds on each client. On start it saves and overrides the audio source's max
            /// distance, turns off the game's low-pass logic and sets its filter to the logic's
            /// maximum cutoff. It also applies a 1000 Hz high-pass, adding the filter if absent.
            /// </summary>
            [PunRPC]
            private void RPC_SetVoiceRangeAndFilters(int maxDistance, bool talking)
            {
                if (!talking)
                {
                    RestoreVoice();
                    return;
                }

                // Returning here keeps previous* from being overwritten with the radio values;
                // otherwise RestoreVoice would restore the radio settings.
                if (radioFilterActive)
                {
                    return;
                }

                AudioSource source = GetComponent<AudioSource>();
                AudioLowPassLogic logic = GetComponent<AudioLowPassLogic>();

                if (source)
                {
                    previousDistance = source.maxDistance;
                    // MaxVoiceRange arrives when transmitting, so the clamp leaves 10000 as is.
                    source.maxDistance = Mathf.Clamp(maxDistance, MinVoiceRange, MaxVoiceRange);
                }

                if (logic)
                {
                    previousLogic = LogicActive(logic);
                    LogicActive(logic) = false;
                    var filter = LowPass(logic);
                    if (filter)
                    {
                        previousCutoff = filter.cutoffFrequency;
                        filter.cutoffFrequency = MaxFrequency(logic);
                    }
                }

                highPass = GetComponent<AudioHighPassFilter>();
                addedHigh = !highPass;
                if (addedHigh)
                {
                    highPass = gameObject.AddComponent<AudioHighPassFilter>();
                }

                previousHighCutoff = highPass.cutoffFrequency;
                previousHighEnabled = highPass.enabled;
                highPass.enabled = true;
                highPass.cutoffFrequency = 1000f;

                radioFilterActive = true;
            }

            /// <summary>
            /// Puts back the values saved when the filters were applied. The radioFilterActive
            /// guard makes it safe to call twice, for example when a forced stop and the delayed
            /// stop both arrive.
            /// </summary>
            private void RestoreVoice()
            {
                if (!radioFilterActive)
                {
                    return;
                }

                radioFilterActive = false;

                AudioSource source = GetComponent<AudioSource>();
                if (source)
                {
                    source.maxDistance = previousDistance;
                }

                AudioLowPassLogic logic = GetComponent<AudioLowPassLogic>();
                if (logic)
                {
                    LogicActive(logic) = previousLogic;
                    var filter = LowPass(logic);
                    if (filter)
                    {
                        filter.cutoffFrequency = previousCutoff;
                    }
                }

                if (highPass)
                {
                    highPass.cutoffFrequency = previousHighCutoff;
                    // A filter that existed beforehand returns to its earlier state. A filter
                    // added when the radio started is disabled and destroyed.
                    highPass.enabled = !addedHigh && previousHighEnabled;
                    if (addedHigh)
                    {
                        Destroy(highPass);
                    }
                }
            }

            /// <summary>
            /// Adds or removes a talking avatar view ID in the shared set on each client. When
            /// adding, on a copy this client does not own and with the shared EnemiesHear set (the
            /// master's value on every client), it finds the locally owned bootstrapped controller
            /// and calls SetInvestigate at a point 0.2 units above that local player. The listener's
            /// position, not the speaker's, is the one passed.
            /// </summary>
            [PunRPC]
            private void RPC_SetTalkingFlag(int viewId, bool isTalking)
            {
                if (isTalking)
                {
                    PlayersTalking.Add(viewId);
                    if (!photonView.IsMine && EnemiesHear)
                    {
                        foreach (WalkieController controller in FindObjectsByType<WalkieController>(FindObjectsSortMode.None))
                        {
                            if (controller.photonView.IsMine && controller._localAvatar != null)
                            {
                                try
                                {
                                    EnemyDirector.instance.SetInvestigate(controller._localAvatar.transform.position + Vector3.up * 0.2f, 5f, false);
                                }
                                catch
                                {
                                }

                                // Stops after the first local controller found, so each RPC makes
                                // one investigate call.
                                break;
                            }
                        }
                    }
                }
                else
                {
                    PlayersTalking.Remove(viewId);
                }
            }

            /// <summary>
            /// Applies the master client's battery and enemy settings to the statics, to this
            /// controller and to the controller this client owns; other senders are ignored.
            /// Capacity is clamped to 5 to 200, and the current charge is cut to a lowered
            /// capacity, so 60 charge with a new capacity of 40 becomes 40. A raised capacity adds
            /// no charge.
            /// </summary>
            [PunRPC]
            private void RPC_SyncSettings(int maxBattery, bool recharge, bool enemiesHear, PhotonMessageInfo info)
            {
                if (info.Sender != PhotonNetwork.MasterClient)
                {
                    return;
                }

                maxBattery = Mathf.Clamp(maxBattery, 5, 200);
                MaxBattery = maxBattery;
                Recharge = recharge;
                EnemiesHear = enemiesHear;
                _maxBattery = maxBattery;
                _recharge = recharge;
                _enemiesHear = enemiesHear;

                if (_battery > _maxBattery)
                {
                    _battery = _maxBattery;
                }

                if (_batteryUi)
                {
                    _batteryUi.Set(_battery, _maxBattery);
                }

                // A remote copy also hands the settings to the controller this client owns.
                foreach (WalkieController controller in FindObjectsByType<WalkieController>(FindObjectsSortMode.None))
                {
                    if (!photonView.IsMine && controller.photonView.IsMine)
                    {
                        controller.RPC_SyncSettings(maxBattery, recharge, enemiesHear, info);
                    }
                }
            }

            /// <summary>
            /// Records the sending player's avatar view ID on every copy, so ResetRadio can remove
            /// that ID from PlayersTalking.
            /// </summary>
            [PunRPC]
            private void RPC_SetLocalAvatarViewId(int viewId)
            {
                _avatarViewId = viewId;
            }

            /// <summary>
            /// Uses the game's helper. If it throws, the Photon fallback counts the master in a
            /// room, or not being in any room, as true.
            /// </summary>
            private static bool IsMasterOrSingle()
            {
                try
                {
                    return SemiFunc.IsMasterClientOrSingleplayer();
                }
                catch
                {
                    return PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom;
                }
            }

            /// <summary>
            /// In a level means the main game state during a level run. If that check throws, any
            /// existing PlayerAvatar counts as in game.
            /// </summary>
            private static bool IsInGame()
            {
                try
                {
                    return GameDirector.instance != null
                        && GameDirector.instance.currentState == GameDirector.gameState.Main
                        && SemiFunc.RunIsLevel();
                }
                catch
                {
                    return FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None).Length > 0;
                }
            }

            /// <summary>
            /// Matches KeyCode names case-insensitively, so "mouse4" and "Mouse4" both work.
            /// Enum.TryParse also accepts numeric strings. Unparsable text falls back to V.
            /// </summary>
            private void TryResolveKey(string configured)
            {
                if (Enum.TryParse(configured, true, out KeyCode parsed))
                {
                    _pushKey = parsed;
                    return;
                }

                _pushKey = KeyCode.V;
            }

            private static AudioSource FindChildAudio(GameObject root, string childName)
            {
                if (!root)
                {
                    return null;
                }

                // Find with a plain name searches only the immediate children of root.
                Transform child = root.transform.Find(childName);
                return child != null ? child.GetComponent<AudioSource>() : null;
            }

            private static void SetGoActive(Component component, bool active)
            {
                if (component != null)
                {
                    component.gameObject.SetActive(active);
                }
            }

            /// <summary>
            /// Sets local scale so the object's world size equals the requested value, dividing by
            /// the parent's lossy scale on each axis. Example: a request of 0.05 under a parent
            /// with lossy scale 0.5 gives a local scale of 0.1. The request is clamped to 0.001 to
            /// 5, and a parent axis near zero is treated as 1.
            /// </summary>
            private static void SetWorldScale(Transform transform, float worldScale)
            {
                if (transform == null)
                {
                    return;
                }

                float desired = Mathf.Clamp(worldScale, 0.001f, 5f);
                Transform parent = transform.parent;
                float px = parent != null ? parent.lossyScale.x : 1f;
                float py = parent != null ? parent.lossyScale.y : 1f;
                float pz = parent != null ? parent.lossyScale.z : 1f;
                if (Mathf.Approximately(px, 0f)) px = 1f;
                if (Mathf.Approximately(py, 0f)) py = 1f;
                if (Mathf.Approximately(pz, 0f)) pz = 1f;

                transform.localScale = new Vector3(desired / px, desired / py, desired / pz);
            }

            private static Transform FindGrabberTarget(Transform avatarRoot)
            {
                if (avatarRoot == null)
                {
                    return null;
                }

                // Tries the direct path [RIG]/Grabber Target first and falls back to a full
                // depth-first search of the avatar.
                Transform rig = avatarRoot.Find("[RIG]");
                Transform underRig = rig != null ? rig.Find("Grabber Target") : null;
                return underRig != null ? underRig : FindDeepChildByName(avatarRoot, "Grabber Target");
            }

            /// <summary>
            /// Depth-first search in child order with a case-insensitive name match; it returns the
            /// first hit and never tests the parent itself.
            /// </summary>
            private static Transform FindDeepChildByName(Transform parent, string name)
            {
                if (parent == null)
                {
                    return null;
                }

                for (int i = 0; i < parent.childCount; i++)
                {
                    Transform child = parent.GetChild(i);
                    if (child.name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        return child;
                    }

                    Transform found = FindDeepChildByName(child, name);
                    if (found != null)
                    {
                        return found;
                    }
                }
                return null;
            }

            /// <summary>
            /// Tints every renderer under root, including inactive ones, through property blocks so
            /// the prefab's shared materials are left unchanged. The default preset clears the
            /// blocks so the prefab's own colours show. Any other colour goes to all five
            /// properties, with emission scaled to 0.35, so pure red gives emission RGB (0.35, 0,
            /// 0).
            /// </summary>
            private static void ApplyWalkieColor(GameObject root, Color color)
            {
                if (!root)
                {
                    return;
                }

                // Any existing colour band child is destroyed on every call, before the default
                // check.
                RemoveColorBand(root);

                if (IsDefaultWalkieColor(color))
                {
                    foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
                    {
                        renderer.SetPropertyBlock(null);
                    }

                    return;
                }

                foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
                {
                    MaterialPropertyBlock block = new MaterialPropertyBlock();
                    // The existing block is read first so values already set on it by other code
                    // are kept.
                    renderer.GetPropertyBlock(block);
                    block.SetColor(ColorProperty, color);
                    block.SetColor(BaseColorProperty, color);
                    block.SetColor(AlbedoColorProperty, color);
                    block.SetColor(FresnelColorProperty, color);
                    block.SetColor(EmissionColorProperty, color * 0.35f);
                    renderer.SetPropertyBlock(block);
                }
            }

            /// <summary>
            /// Matches the default preset within 0.002 per RGB channel and ignores alpha, so a
            /// colour rebuilt from networked floats still counts as the default.
            /// </summary>
            private static bool IsDefaultWalkieColor(Color color)
            {
                Color defaultColor = ColorPresets[DefaultColorPreset];
                return Mathf.Abs(color.r - defaultColor.r) < 0.002f
                    && Mathf.Abs(color.g - defaultColor.g) < 0.002f
                    && Mathf.Abs(color.b - defaultColor.b) < 0.002f;
            }

            private static void RemoveColorBand(GameObject root)
            {
                Transform band = root.transform.Find(ColorBandName);
                if (band != null)
                {
                    Destroy(band.gameObject);
                }
            }
        }

        /// <summary>
        /// Sits on the root of the cloned HUD. The root text shows the current charge and the child
        /// "EnergyMax" text shows capacity.
        /// </summary>
        public class WalkieBatteryUI : MonoBehaviour
        {
            private TMPro.TextMeshProUGUI _current;
            private TMPro.TextMeshProUGUI _max;

            private void Awake()
            {
                _current = GetComponent<TMPro.TextMeshProUGUI>();
                _max = transform.Find("EnergyMax")?.GetComponent<TMPro.TextMeshProUGUI>();
            }

            /// <summary>
            /// Both numbers are rounded up, so 7.2 shows "8" and capacity 40 shows
            /// "&lt;b&gt;/&lt;/b&gt;40". The charge reads at least 1 until it is exactly zero.
            /// </summary>
            public void Set(float value, float max)
            {
                if (_current)
                {
                    _current.text = Mathf.Ceil(value).ToString();
                }
                if (_max != null)
                {
                    _max.text = "<b>/</b>" + Mathf.Ceil(max);
                }
            }

            /// <summary>
            /// Recolours every TextMeshPro text under this object, including inactive ones.
            /// </summary>
            public void Tint(Color color)
            {
                foreach (var tmp in GetComponentsInChildren<TMPro.TextMeshProUGUI>(true))
                {
                    tmp.color = color;
                }
            }
        }

        /// <summary>
        /// Caches one asset bundle at a time, keyed by its base name.
        /// </summary>
        internal static class AssetLoader
        {
            private static AssetBundle _bundle;
            private static string _loadedFor;

            /// <summary>
            /// Reloads only when nothing is cached or a different base name is asked for. It
            /// returns null, with an error logged, when the bundle or the named prefab is missing.
            /// </summary>
            public static GameObject GetPrefab(string prefabName, string bundleBase)
            {
                if (_bundle == null || _loadedFor != bundleBase)
                {
                    TryLoadBundle(bundleBase);
                }

                if (_bundle == null)
                {
                    return null;
                }

                var prefab = _bundle.LoadAsset<GameObject>(prefabName);
                if (prefab == null)
                {
                    Log?.LogError($"[DalroVo] Prefab '{prefabName}' not found in bundle '{bundleBase}'.");
                }
                return prefab;
            }

            /// <summary>
            /// Unloads the current bundle, then tries four file names in the plugin directory in
            /// order; the first that loads wins. A load exception is logged and the next candidate
            /// is tried.
            /// </summary>
            private static void TryLoadBundle(string baseName)
            {
                Unload();

                string[] candidates =
                {
                    System.IO.Path.Combine(PluginDirectory, baseName),
                    System.IO.Path.Combine(PluginDirectory, baseName + ".assetbundle"),
                    System.IO.Path.Combine(PluginDirectory, baseName + ".unity3d"),
                    System.IO.Path.Combine(PluginDirectory, baseName + ".bundle")
                };

                foreach (string path in candidates)
                {
                    if (!System.IO.File.Exists(path))
                    {
                        continue;
                    }

                    try
                    {
                        _bundle = AssetBundle.LoadFromFile(path);
                        if (_bundle != null)
                        {
                            _loadedFor = baseName;
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log?.LogWarning($"[DalroVo] Failed to load bundle '{path}': {ex}");
                    }
                }

                Log?.LogError($"[DalroVo] Could not find bundle '{baseName}' beside the DLL.");
            }

            /// <summary>
            /// Unload(false) frees the bundle but keeps assets already loaded from it, so existing
            /// props stay intact.
            /// </summary>
            public static void Unload()
            {
                if (_bundle != null)
                {
                    try
                    {
                        _bundle.Unload(false);
                    }
                    catch
                    {
                    }
                }

                _bundle = null;
                _loadedFor = null;
            }
        }
    }
}
