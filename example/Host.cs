// The example host: plays the host game's and the mod loader's part around the Starlight Cabaret plug-in, on the
// stand-ins of stubs/, and prints what the player would see and hear.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using StarlightCabaret;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Example
{
    public sealed class Host : IDisposable
    {
        public const float FrameTime = 0.02f;
        // A body that moves further than this within one frame, not by the host's `go`, was put somewhere.
        const float Jump = 0.25f;
        // The plug-in's dispatch journal: six lines drawn before its note box and hint bar.
        const int JournalLines = 6;

        /// <summary>
        /// Every printed line goes to this writer and is also kept in lines, so a caller can read
        /// the session back afterwards.
        /// </summary>
        readonly TextWriter output;
        readonly bool paced;
        readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// The constructor points these two static sinks at Print. Their earlier values are saved
        /// here first so that Dispose can restore them.
        /// </summary>
        readonly Action<string> oldSink = ManualLogSource.Sink, oldLog = Engine.Log;
        readonly List<string> lines = new List<string>();
        /// <summary>
        /// Tap on the same key drops its entry. Frames releases the key at the start of the first
        /// frame whose count has reached the stored value.
        /// </summary>
        readonly Dictionary<KeyCode, int> holds = new Dictionary<KeyCode, int>(); // key -> frame it is released after
        readonly List<GameObject> blocks = new List<GameObject>();
        /// <summary>
        /// In paced mode, this is the stopwatch time in milliseconds before which the next frame
        /// must not start. It stays zero until the first paced frame.
        /// </summary>
        double due;
        int frame;
        /// <summary>
        /// The last observed rigidbody position, which Observe compares against each frame. The
        /// `go` command writes its target here, so a move made by command is not reported.
        /// </summary>
        Vector3 body;
        /// <summary>
        /// The text last printed for each of these. Because they start empty, the first Observe
        /// prints the initial sky, while an empty UI prints nothing.
        /// </summary>
        string hint = "", note = "", journal = "", sky = "";

        /// <summary>Every line printed so far.</summary>
        public IReadOnlyList<string> Lines => lines;
        public PlayerController Player { get; }
        public RunManager Game { get; }
        public Level Lobby { get; }
        public Level Ordinary { get; }
        /// <summary>
        /// Null while not in a room. Online turns that into a FormatException, so a command that
        /// needs a room reports the problem instead of failing.
        /// </summary>
        public static Room Room => PhotonNetwork.CurrentRoom;

        /// <param name="paced">Frames keep step with the real clock (50 a second); unpaced they run at once.</param>
        public Host(TextWriter output, string configFolder, bool paced)
        {
            this.output = output;
            this.paced = paced;
            // Engine.Reset must run before anything is hooked up. It destroys any earlier world
            // and clears activeSceneChanged, so a scene handler subscribed before it would be
            // lost.
            Engine.Reset();
            BepInEx.Paths.ConfigPath = configFolder;
            ManualLogSource.Sink = Print;
            Engine.Log = text => Print("exception: " + text);
            AudioSource.Played += Played;
            SceneManager.activeSceneChanged += SceneChanged;
            // The session starts with a locked, hidden cursor. The `free` and `lock` commands
            // switch between the two states.
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            RenderSettings.sun = new GameObject("Sun").AddComponent<Light>();
            RenderSettings.sun.type = LightType.Directional;
            RenderSettings.skybox = new Material(Shader.Find("Unlit/Texture")) { name = "Level sky" };

            // The game's world: camera, level generator, environment, the player.
            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
            camera.AddComponent<CameraAim>();
            new GameObject("Level Generator").AddComponent<LevelGenerator>();
            new GameObject("Environment Director").AddComponent<EnvironmentDirector>();
            var player = new GameObject("Player");
            player.AddComponent<Rigidbody>().useGravity = false;
            var collider = player.AddComponent<BoxCollider>(); // feet 1 m below the body, head 0.8 m above
            collider.center = new Vector3(0, -0.1f, 0);
            collider.size = new Vector3(0.6f, 1.8f, 0.6f);
            Player = player.AddComponent<PlayerController>();
            var avatar = new GameObject("Avatar");
            avatar.transform.SetParent(player.transform, false);
            avatar.AddComponent<PlayerAvatar>();
            // Seeding body from the rigidbody stops the first Observe from reporting a move.
            body = Player.rb.position;

            // The loader creates the plug-in before the game's RunManager awakes, so its patches meet it.
            new GameObject("BepInEx_Manager").AddComponent<CabaretPlugin>();
            Lobby = MakeLevel("Level - Lobby", "Lobby", new Vector3(0, 1, 2), new Vector3(1.5f, 1, 2), new Vector3(-1.5f, 1, 2));
            Ordinary = MakeLevel("Level - Mill", "Mill yard", new Vector3(-3, 1, 0), new Vector3(-1, 1, 0), new Vector3(1, 1, 0), new Vector3(3, 1, 0));
            var run = new GameObject("Run Manager");
            // The run object stays inactive while its fields are set. In this engine, behaviours
            // awake only when their object becomes active, so whatever RunManager does on waking
            // already sees levelLobby and levels.
            run.SetActive(false);
            Game = run.AddComponent<RunManager>();
            Game.levelLobby = Lobby;
            Game.levels.Add(Ordinary);
            run.SetActive(true);
            Game.Load(Lobby);
            // Two frames give the newly awoken behaviours their Start and let Observe print the
            // initial state.
            Frames(2);
        }

        static Level MakeLevel(string name, string roomName, params Vector3[] spawns)
        {
            var level = ScriptableObject.CreateInstance<Level>();
            level.name = name;
            level.NarrativeName = roomName;
            var room = new GameObject(roomName);
            // The room stays inactive so that its StartRoom and spawn points do not awake here;
            // the level holds it through a PrefabRef.
            room.SetActive(false);
            var floor = new GameObject("Floor");
            floor.transform.SetParent(room.transform, false);
            var box = floor.AddComponent<BoxCollider>();
            // The floor is 16 by 16 m with its top face at y = 0 (centre -0.5, height 1). A spawn
            // point at y = 1 therefore puts the body's feet, 1 m below it, on the floor.
            box.center = new Vector3(0, -0.5f, 0);
            box.size = new Vector3(16, 1, 16);
            foreach (var p in spawns)
            {
                var spawn = new GameObject("Spawn point");
                spawn.transform.SetParent(room.transform, false);
                spawn.transform.localPosition = p;
                spawn.AddComponent<SpawnPoint>();
            }
            room.AddComponent<StartRoom>();
            level.StartRooms.Add(new PrefabRef(room));
            return level;
        }

        /// <summary>Runs one command line; false on `quit`.</summary>
        public bool Run(string line)
        {
            // A null separator array splits on any whitespace, and dropping empty entries makes
            // repeated spaces or tabs between words harmless.
            var w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines starting with # do nothing.
            if (w.Length == 0 || w[0].StartsWith("#", StringComparison.Ordinal)) return true;
            try
            {
                switch (w[0])
                {
                    case "key": Tap(Key(w, 1)); break;
                    // The duration in seconds becomes a frame count. `hold w 0.5` at frame 100
                    // stores 125, so W is down for 25 steps. A second hold on the same key only
                    // moves its release frame, and no frames run here.
                    case "hold": var k = Key(w, 1); Input.Press(k); holds[k] = frame + (int)Math.Round(Number(w, 2) / FrameTime); break;
                    case "jump": Tap(KeyCode.Space); break;
                    case "move": Tap(KeyCode.W); break;
                    case "free": Cursor.lockState = CursorLockMode.None; Cursor.visible = true; break;
                    case "lock": Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; break;
                    case "go": Player.Place(body = Point(w), Player.rb.rotation); CameraAim.Instance.Follow(); break;
                    // The aim is taken from the eye, EyeHeight above the body, towards the given
                    // point.
                    case "look": CameraAim.Instance.SetPlayerAim(Quaternion.LookRotation(Point(w) - Player.rb.position - Vector3.up * CameraAim.EyeHeight), true); CameraAim.Instance.Follow(); break;
                    case "wait": Wait(Number(w, 1)); break;
                    // Each word after `room` is an actor number. The index i + 1 maps each Select
                    // position back to its word, so `room 1 2` passes [1, 2].
                    case "room": PhotonNetwork.CreateRoom(w.Skip(1).Select((_, i) => Actor(w, i + 1)).ToArray()); break;
                    case "join": Online().AddPlayer(Actor(w, 1)); break;
                    case "leave": Online().RemovePlayer(Actor(w, 1)); break;
                    case "master": Online().SetMaster(Actor(w, 1)); break;
                    // Sets one custom property. Value decides whether the text becomes a bool, an
                    // int array or an int.
                    case "prop": Online().Apply(new Hashtable { { Arg(w, 1), Value(Arg(w, 2)) } }); break;
                    case "props":
                        // With no argument the prefix is empty, which every key starts with, so
                        // all properties are listed in ordinal key order.
                        var shown = Online().CustomProperties.Cast<System.Collections.DictionaryEntry>().Where(e => ((string)e.Key).StartsWith(w.Length > 1 ? w[1] : "", StringComparison.Ordinal)).ToList();
                        foreach (var e in shown.OrderBy(e => (string)e.Key, StringComparer.Ordinal)) Print("  " + e.Key + " = " + Text(e.Value));
                        if (shown.Count == 0) Print("  (no properties)");
                        break;
                    // This guarded case must come before the plain `block` case. Otherwise the
                    // plain case would take the bare command and fail on its missing point.
                    case "block" when w.Length == 1: blocks.ForEach(UnityEngine.Object.Destroy); blocks.Clear(); break;
                    case "block": Block(Point(w), Number(w, 4)); break;
                    case "level" when w.Length == 1: Game.ChangeLevel(false, false); break;
                    // The level name is the rest of the trimmed line after the five letters of
                    // "level", so names with spaces survive: "level  Mill yard" gives "Mill yard".
                    case "level": Game.UpdateLevel(line.Trim().Substring(5).Trim(), 0, false); break;
                    case "quit": return false;
                    // Unknown words throw, so the catch below reports them the same way as a bad
                    // argument.
                    default: throw new FormatException("unknown command");
                }
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException)
            {
                // Only FormatException and ArgumentException are reported, as a "? " line, and the
                // session continues. Any other exception reaches the caller.
                Print("? " + line.Trim() + ": " + e.Message);
            }
            return true;
        }

        /// <summary>Steps the player loop n frames, printing what changed after each.</summary>
        public void Frames(int n)
        {
            for (int i = 0; i < n; i++)
            {
                if (paced)
                {
                    double now = clock.Elapsed.TotalMilliseconds;
                    if (due > now) Thread.Sleep(TimeSpan.FromMilliseconds(due - now));
                    // A frame that ran late moves the schedule on rather than hurrying the next ones.
                    due = Math.Max(due, now) + FrameTime * 1000;
                }
                // Due holds are released before the step, so the plug-in sees the key as up during
                // that frame.
                foreach (var held in holds.Where(h => frame >= h.Value).ToList()) { Input.Release(held.Key); holds.Remove(held.Key); }
                Engine.Step(FrameTime);
                frame++;
                // Observe runs after every step, so each change is printed in the frame it
                // appears.
                Observe();
            }
        }

        /// <summary>
        /// The duration is rounded to whole frames: `wait 1` runs 50 frames, and anything under
        /// half a frame runs none.
        /// </summary>
        public void Wait(float seconds) => Frames((int)Math.Round(seconds / FrameTime));

        /// <summary>
        /// A tap cancels any pending hold of the key and keeps it down for exactly one frame. It
        /// then runs a second frame with the key up, so the release is seen.
        /// </summary>
        void Tap(KeyCode key) { holds.Remove(key); Input.Press(key); Frames(1); Input.Release(key); Frames(1); }

        // Something standing in the way, as another player or a crate would: a solid cube centred at the point.
        void Block(Vector3 centre, float size)
        {
            // size is the cube's edge length. `block` with no arguments destroys every obstacle
            // made here.
            var block = new GameObject("Obstacle");
            block.transform.position = centre;
            block.AddComponent<BoxCollider>().size = Vector3.one * size;
            blocks.Add(block);
        }

        void Observe()
        {
            var p = Player.rb.position;
            // Only a displacement greater than Jump within one frame is printed, so ordinary
            // movement stays silent. body is updated every frame either way.
            if ((p - body).magnitude > Jump) Print("moved to " + p);
            body = p;
            // The Unity bool test turns a destroyed or missing skybox or sun into "none".
            string newSky = (RenderSettings.skybox ? RenderSettings.skybox.name : "none") + ", sun: " + (RenderSettings.sun ? RenderSettings.sun.name : "none");
            if (newSky != sky) Print("sky: " + (sky = newSky));
            // The plug-in draws the journal's lines (while open), then the note box, then the hint bar.
            var texts = GUI.Drawn.ToList();
            // More than two drawn texts means the journal is open. The first texts, up to six, are
            // its lines, and the rest are the note and hint boxes. With 8 texts, 6 are journal
            // lines and 2 are boxes; with 2, both are boxes.
            int labels = texts.Count > 2 ? Math.Min(JournalLines, texts.Count) : 0;
            var boxes = texts.Skip(labels).ToList();
            string newJournal = string.Join("\n", texts.Take(labels)), newHint = "", newNote = "";
            // When two boxes are drawn, the note comes first and the hint second.
            if (boxes.Count == 2) { newNote = boxes[0]; newHint = boxes[1]; }
            else if (boxes.Count == 1 && boxes[0] == note) newNote = note; // the hint went, the note stayed
            else if (boxes.Count == 1) newHint = boxes[0];
            if (newJournal != journal)
            {
                if (newJournal.Length == 0) Print("journal: (closed)");
                else foreach (var l in newJournal.Split('\n')) Print("journal: " + l);
                journal = newJournal;
            }
            // Only changes are printed. The new values are stored afterwards for the next frame's
            // comparison.
            if (newNote != note) Print("note: " + (newNote.Length > 0 ? newNote : "(none)"));
            if (newHint != hint) Print("hint: " + (newHint.Length > 0 ? newHint : "(none)"));
            note = newNote;
            hint = newHint;
        }

        void Played(AudioSource source, AudioClip clip) => Print("sound: " + clip.name);
        void SceneChanged(Scene from, Scene to) => Print("level: " + to.name);

        void Print(string text)
        {
            lines.Add(text);
            output.WriteLine(text);
        }

        /// <summary>
        /// A missing word throws FormatException, so the command is reported as "missing argument
        /// 2" rather than failing with an index error.
        /// </summary>
        static string Arg(string[] w, int i) => i < w.Length ? w[i] : throw new FormatException("missing argument " + i);
        /// <summary>
        /// The invariant culture makes "0.5" parse the same whatever the machine's locale.
        /// </summary>
        static float Number(string[] w, int i) => float.Parse(Arg(w, i), CultureInfo.InvariantCulture);
        static int Actor(string[] w, int i) => int.Parse(Arg(w, i), CultureInfo.InvariantCulture);
        /// <summary>
        /// Key names match regardless of case, so "w" and "space" both work.
        /// </summary>
        static KeyCode Key(string[] w, int i) => Enum.TryParse(Arg(w, i), true, out KeyCode k) ? k : throw new FormatException("no key " + w[i]);
        static Vector3 Point(string[] w) => new Vector3(Number(w, 1), Number(w, 2), Number(w, 3));
        /// <summary>
        /// "true" or "false" gives a bool, text with a comma gives an int array ("1,2,3" gives [1,
        /// 2, 3]), and anything else gives an int. A non-number throws FormatException.
        /// </summary>
        static object Value(string s) => bool.TryParse(s, out bool b) ? b
            : s.Contains(',') ? s.Split(',').Select(n => int.Parse(n, CultureInfo.InvariantCulture)).ToArray() : int.Parse(s, CultureInfo.InvariantCulture);
        static Room Online() => Room ?? throw new FormatException("not in a room (use `room`)");
        /// <summary>
        /// Int arrays print as "[1, 2, 3]" and bools in lower case. Everything else is converted
        /// with the invariant culture.
        /// </summary>
        static string Text(object value) => value switch
        {
            int[] a => "[" + string.Join(", ", a) + "]",
            bool b => b ? "true" : "false",
            _ => Convert.ToString(value, CultureInfo.InvariantCulture),
        };

        /// <summary>
        /// Unhooks the sound and scene handlers, destroys the world through Engine.Reset, and then
        /// restores the log sinks saved at construction.
        /// </summary>
        public void Dispose()
        {
            AudioSource.Played -= Played;
            SceneManager.activeSceneChanged -= SceneChanged;
            Engine.Reset();
            ManualLogSource.Sink = oldSink;
            Engine.Log = oldLog;
        }
    }
}
