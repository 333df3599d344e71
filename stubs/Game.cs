// Stand-in for the game's own types that the plug-in touches: voice chat, avatar, right arm, the
// voice low-pass logic, the energy HUD and the directors. Plain: each holds the state the plug-in
// reads or writes, and the arm's Update does a normal pose. It is not the game.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class PlayerVoiceChat : MonoBehaviour
{
    private void Awake()
    {
    }
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PhotonView photonView;
    private bool spectating;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        if (photonView && photonView.IsMine) instance = this;
    }
}

public class PlayerAvatarRightArm : MonoBehaviour
{
    public static readonly Vector3 NormalPose = new Vector3(70f, 0f, 0f);
    public PlayerAvatar playerAvatar;
    public Transform rightArmTransform;
    public Vector3 poseTarget;
    public Vector3 poseCurrent;
    public bool headAnimating;

    private void Update()
    {
        SetPose(NormalPose);
        HeadAnimate(true);
        AnimatePose();
    }

    private void SetPose(Vector3 pose)
    {
        poseTarget = pose;
    }

    private void HeadAnimate(bool active)
    {
        headAnimating = active;
    }

    private void AnimatePose()
    {
        poseCurrent = poseTarget;
    }
}

public class AudioLowPassLogic : MonoBehaviour
{
    public bool LogicActive = true;
    public AudioLowPassFilter AudioLowpassFilter;
    public float LowPassMax = 20000f;
}

public class EnergyUI : MonoBehaviour
{
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Start, Main, Outro, EndWait }

    public static GameDirector instance;
    public gameState currentState = gameState.Main;

    private void Awake()
    {
        instance = this;
    }
}

public static class SemiFunc
{
    /// <summary>Set by the host: whether the current scene is a level of the run.</summary>
    public static bool LevelIsRun;

    public static bool RunIsLevel() => LevelIsRun;

    public static bool IsMasterClientOrSingleplayer() => PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    /// <summary>Every investigate ping, so it can be seen.</summary>
    public readonly List<(Vector3 position, float radius)> pings = new List<(Vector3, float)>();

    private void Awake()
    {
        instance = this;
    }

    public void SetInvestigate(Vector3 position, float radius, bool pathfindOnly)
    {
        pings.Add((position, radius));
    }
}

public class DataDirector : MonoBehaviour
{
    public enum Setting { MasterVolume, MusicVolume, SfxVolume }

    public static DataDirector instance;
    /// <summary>Percent values that the host sets.</summary>
    public readonly Dictionary<Setting, int> settings = new Dictionary<Setting, int>();

    private void Awake()
    {
        instance = this;
    }

    public int SettingValueFetch(Setting setting) => settings[setting];
}
