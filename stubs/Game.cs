// Stand-in for the host game's own classes that the plug-in calls: the run and its levels (RunManager, Level,
// PrefabRef), the level's start room and spawn points (StartRoom, SpawnPoint, LevelGenerator), the local player
// (PlayerController, PlayerAvatar, CameraAim), the environment (EnvironmentDirector) and helpers (SemiFunc, InputKey).
// Global namespace, as in the game. Methods that Harmony patches are kept out of line.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>A level's settings. Its name is the scene the game loads for it.</summary>
public class Level : ScriptableObject
{
    public enum Status { Locked, Unlocked }
    public string NarrativeName, NarrativeNameLocalized;
    public bool HasEnemies = true;
    public int ModuleAmount = 6, ModulesSpecialAmount = 1;
    public List<PrefabRef> ModulesNormal1 = new List<PrefabRef>(), StartRooms = new List<PrefabRef>();
    public Status status = Status.Unlocked;
    public Color AmbientColor, AmbientColorAdaptation, FogColor, ColorFilter = Color.white;
    public float FogStartDistance, FogEndDistance, BloomIntensity, BloomThreshold, VignetteIntensity, ColorTemperature,
        LensDistortionIntensity;
}

/// <summary>A prefab of the game: an inactive GameObject template that is copied into the scene.</summary>
public class PrefabRef
{
    public readonly GameObject Prefab;
    public PrefabRef(GameObject prefab) { Prefab = prefab; prefab.SetActive(false); }
    public GameObject Instantiate() { var copy = Object.Instantiate(Prefab); copy.name = Prefab.name; copy.SetActive(true); return copy; }
}

/// <summary>The room a level starts in; the level is generated once it has started.</summary>
public class StartRoom : MonoBehaviour
{
    public bool Started { get; private set; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() => Started = true;
}

/// <summary>A place where a player may be put when a level starts.</summary>
public class SpawnPoint : MonoBehaviour { }

/// <summary>Finishes a level load: once the start room has started, puts the local player at a spawn point.</summary>
public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    void Awake() => Instance = this;
    void Update()
    {
        var room = RunManager.instance ? RunManager.instance.StartRoom : null;
        if (Generated || !room || !room.Started) return;
        var points = FindObjectsOfType<SpawnPoint>();
        var player = PlayerController.instance;
        if (points.Length > 0 && player)
        {
            int actor = PhotonNetwork.InRoom ? PhotonNetwork.LocalPlayer.ActorNumber : 1;
            var point = points[(actor - 1) % points.Length].transform;
            player.Place(point.position, point.rotation);
        }
        Generated = true;
    }
}

/// <summary>The run: its levels, the current one, and level changes (the scene reload and its start room).</summary>
public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public List<Level> levels = new List<Level>();
    public Level levelLobby, levelCurrent;
    Level debugLevel = null; // a developer's override of the next level (the plug-in sets it by reflection)
    readonly System.Random random = new System.Random();
    GameObject room;
    public StartRoom StartRoom => room ? room.GetComponent<StartRoom>() : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() => instance = this;

    /// <summary>Picks the run's next level at random, another than the current one when there is a choice.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRunLevel()
    {
        var choice = levels.Where(l => l && l != levelCurrent).ToList();
        if (choice.Count == 0) choice = levels.Where(l => l).ToList();
        levelCurrent = choice[random.Next(choice.Count)];
    }

    /// <summary>Loads the debug level when one is set, else the next level of the run: a random level from the
    /// lobby, the lobby from any other level.</summary>
    public void ChangeLevel(bool _completedLevel, bool _levelFailed)
    {
        Level next = debugLevel;
        if (!next && levelCurrent == levelLobby) { SetRunLevel(); next = levelCurrent; }
        Load(next ? next : levelLobby);
    }

    /// <summary>A client hears the master's level by name.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateLevel(string _levelName, int _levelsCompleted, bool _gameOver)
    {
        var level = levels.Append(levelLobby).FirstOrDefault(l => l && l.name == _levelName);
        if (level) Load(level);
    }

    /// <summary>The level becomes the current one, its scene is loaded and its start room created.</summary>
    public void Load(Level level)
    {
        levelCurrent = level;
        if (LevelGenerator.Instance) LevelGenerator.Instance.Generated = false;
        if (room) Destroy(room);
        room = null;
        SceneManager.LoadScene(level.name);
        if (level.StartRooms.Count > 0) room = level.StartRooms[0].Instantiate();
    }
}

/// <summary>The local player's body: a Rigidbody at the body's centre and a collider from the feet up.</summary>
public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public Rigidbody rb;
    public Collider col;
    // What the game was told to override, and for how long (seconds left).
    public float MoveMultiplier = 1, MoveMultTime, CrouchTime, TurnTime, KinematicTime;
    public Quaternion TurnRotation = Quaternion.identity;

    void Awake() { instance = this; rb = GetComponent<Rigidbody>(); col = GetComponent<Collider>(); }
    public void MoveMult(float multiplier, float time) { MoveMultiplier = multiplier; MoveMultTime = time; }
    public void CrouchOverride(float time) => CrouchTime = time;
    public void OverrideTurnRotation(Quaternion rotation, float time) { TurnRotation = rotation; TurnTime = time; }
    public void Kinematic(float time) { KinematicTime = time; rb.isKinematic = true; }

    /// <summary>Puts the body at a position, as a teleport: the velocity is cleared and physics sees it at once.</summary>
    public void Place(Vector3 position, Quaternion rotation)
    {
        if (!rb.isKinematic) { rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
        rb.position = position;
        rb.rotation = rotation;
        Physics.SyncTransforms();
    }

    void Update()
    {
        float dt = Time.deltaTime;
        MoveMultTime -= dt; CrouchTime -= dt; TurnTime -= dt;
        if (MoveMultTime <= 0) MoveMultiplier = 1;
        if (KinematicTime > 0 && (KinematicTime -= dt) <= 0) rb.isKinematic = false;
        // The body turns with the camera's aim, unless a turn is forced.
        rb.rotation = TurnTime > 0 ? TurnRotation
            : CameraAim.Instance ? Quaternion.Euler(0, CameraAim.Instance.Aim.eulerAngles.y, 0) : rb.rotation;
    }
}

/// <summary>The local player's visible avatar.</summary>
public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    void Awake() => instance = this;
}

/// <summary>The camera's aim; the camera follows the player's eyes.</summary>
public class CameraAim : MonoBehaviour
{
    public static CameraAim Instance;
    public Quaternion Aim = Quaternion.identity;
    public const float EyeHeight = 0.6f;
    void Awake() => Instance = this;
    public void SetPlayerAim(Quaternion rotation, bool _setRotation) => Aim = rotation;
    void LateUpdate() => Follow();
    /// <summary>Puts the camera at the player's eyes, turned to the aim (each frame; the host also after a move).</summary>
    public void Follow()
    {
        var player = PlayerController.instance;
        if (player) transform.SetPositionAndRotation(player.rb.position + Vector3.up * EyeHeight, Aim);
    }
}

/// <summary>The level's fog and view distance, which scripts may override for a while.</summary>
public class EnvironmentDirector : MonoBehaviour
{
    public static EnvironmentDirector Instance;
    public Vector2 FogDistance;
    public float FarClipPlane, FogUntil, FarClipUntil;
    void Awake() => Instance = this;
    public void OverrideFogDistance(Vector2 distance, float time) { FogDistance = distance; FogUntil = Time.time + time; }
    public void FarClipPlaneOverride(float distance, float time) { FarClipPlane = distance; FarClipUntil = Time.time + time; }
}

public enum InputKey { Jump, Move }

public static class SemiFunc
{
    static SemiFunc() => Engine.Resetting += () => Spectating = false;
    /// <summary>Host side: the local player is dead and watching others.</summary>
    public static bool Spectating { get; set; }
    public static bool RunIsLobby() => RunManager.instance && RunManager.instance.levelCurrent == RunManager.instance.levelLobby;
    public static bool RunIsLobbyMenu() => false;
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.OfflineMode || PhotonNetwork.IsMasterClient;
    public static bool IsSpectating() => Spectating;
    /// <summary>The game's inputs on their default keys: jump on Space, move on W, A, S, D.</summary>
    public static bool InputDown(InputKey key) => key == InputKey.Jump ? Input.GetKeyDown(KeyCode.Space)
        : Input.GetKeyDown(KeyCode.W) || Input.GetKeyDown(KeyCode.A) || Input.GetKeyDown(KeyCode.S) || Input.GetKeyDown(KeyCode.D);
    public static PlayerAvatar PlayerAvatarGetFromPhotonPlayer(Player player) => player != null && player.IsLocal ? PlayerAvatar.instance : null;
}
