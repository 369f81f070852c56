/*
 * Turns a YAML map file into a running level and drives it from the file's script, writing a
 * status line after each script entry. Read deserializes the file into MapFile, Room and Item
 * objects. The constructor then publishes the areas and either registers the static Module (first
 * host) or reapplies the file's settings to it (later hosts). It converts the rooms through
 * ToLevelData and ToEntityData and starts the first room. RunScript passes every key of each
 * script entry to Step, which acts on whatever Engine.Scene holds at that moment, so a step that
 * leaves a non-level scene changes what later steps find. Everest.RestartRequested ends both the
 * frame loop and the script early.
 */
using System.Diagnostics;
using System.Globalization;
using Bitsbolts;
using Bitsbolts.Components;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.UI;
using Microsoft.Xna.Framework;
using Monocle;
using YamlDotNet.Serialization;

namespace Example {
    /// <summary>
    /// The host's part: registers the mod with the stand-in loader, loads a map file (see README),
    /// starts a level at the first room and plays the file's script, one line per step.
    /// </summary>
    public class Host {
        /// <summary>
        /// YAML keys bind to these fields by their exact names. Each script entry is a map whose
        /// keys are step kinds, run in the order they appear, so one entry can hold several steps
        /// that share a single status line.
        /// </summary>
        public class MapFile {
            public Dictionary<string, bool> settings = new Dictionary<string, bool>();
            public List<Dictionary<string, string>> areas = new List<Dictionary<string, string>>();
            public List<Room> rooms = new List<Room>();
            public List<Dictionary<string, object>> script = new List<Dictionary<string, object>>();
        }
        public class Room {
            public string name;
            /// <summary>
            /// Read as x, y, width and height. Fewer than four numbers makes ToLevelData throw
            /// IndexOutOfRangeException.
            /// </summary>
            public int[] bounds;
            /// <summary>
            /// Each spawn is relative to the room's top-left corner. For bounds [320,0,320,184],
            /// spawn [16,160] becomes (336,160).
            /// </summary>
            public List<float[]> spawns = new List<float[]>();
            public List<Item> entities = new List<Item>();
            public List<Item> triggers = new List<Item>();
        }
        public class Item {
            public string name;
            public int id;
            /// <summary>
            /// Unlike spawns, positions are passed on as written; ToEntityData does not shift them
            /// by the room origin.
            /// </summary>
            public float[] pos = { 0, 0 };
            public int[] size = { 0, 0 };
            public List<float[]> nodes = new List<float[]>();
            /// <summary>
            /// YAML scalars arrive here as strings, which EntityData.Attr, Bool and Float then
            /// convert.
            /// </summary>
            public Dictionary<string, object> attrs = new Dictionary<string, object>();
        }

        /// <summary>The module, registered once per process; later hosts apply their file's settings to it.</summary>
        public static MainModule Module;
        public MapFile File;
        /// <summary>
        /// Counts every frame run by RunFrames across all steps; StepLine prints it as f=.
        /// </summary>
        public int Frame;
        public Action<string> Output;
        /// <summary>
        /// Both menus are built for the first area's level set, or for an empty name when the file
        /// lists no areas.
        /// </summary>
        private OuiFileSelectSlotLevelSetPicker picker;
        private OuiHelper_ChapterSelect_LevelSet chapterSelect;

        /// <summary>
        /// Null whenever the scene is not a Level, for example after an exit step that does not
        /// restart. Steps that use Level or Player then throw NullReferenceException; StepLine
        /// tolerates it.
        /// </summary>
        public Level Level => Engine.Scene as Level;
        public Player Player => Level?.Tracker.GetEntity<Player>();

        /// <summary>
        /// The builder does not ignore unmatched properties, so an unknown key in the file makes
        /// deserialization throw.
        /// </summary>
        public static MapFile Read(string yaml) => new DeserializerBuilder().Build().Deserialize<MapFile>(yaml);

        /// <summary>Settings from the file, the module registered, the map loaded, the level started.</summary>
        public Host(MapFile file, Action<string> output) {
            File = file;
            Output = output;
            // Log lines reach the output as they are written, so they appear between the step
            // lines.
            Logger.Echo = output;
            // Replaced by every host. Each area needs both "sid" and "levelSet" keys, or the
            // dictionary lookup throws KeyNotFoundException.
            AreaData.Areas = file.areas.Select(a => new AreaData { SID = a["sid"], LevelSet = a["levelSet"] }).ToList();
            string levelSet = AreaData.Areas.Count > 0 ? AreaData.Areas[0].LevelSet : "";
            picker = new OuiFileSelectSlotLevelSetPicker(levelSet);
            chapterSelect = new OuiHelper_ChapterSelect_LevelSet(levelSet);
            // The settings file must be written before Register, because Register calls
            // LoadSettings, which reads it; this is how the file's settings become the module's
            // starting values.
            if (Module == null) {
                Module = new MainModule();
                System.IO.Directory.CreateDirectory(Everest.PathSettings);
                System.IO.File.WriteAllText(Module.SettingsPath, Everest.YamlSerializer.Serialize(file.settings));
                Everest.Register(Module);
                foreach (string line in Everest.SettingsMenu(Module)) output("Setting " + line);
            } else {
                // Later hosts leave the settings file alone and set the properties on the existing
                // settings object through reflection.
                foreach (KeyValuePair<string, bool> setting in file.settings) SetSetting(setting.Key, setting.Value);
            }
            // The MapData constructor calls this source once. The SID is fixed whatever the areas
            // say.
            MapData map = new MapData(new AreaKey { SID = "example/map" }, () => file.rooms.Select(ToLevelData).ToList());
            // Session starts in Levels[0], so the file's first room is the starting room; a file
            // with no rooms throws ArgumentOutOfRangeException.
            Level level = Everest.StartLevel(new Session(map));
            output($"Level started in room {level.Session.Level}");
        }

        /// <summary>
        /// For bounds [320,0,320,184], the rectangle becomes (320,0,320,184) and spawns are shifted
        /// by the origin (320,0).
        /// </summary>
        private static LevelData ToLevelData(Room room) {
            Vector2 origin = new Vector2(room.bounds[0], room.bounds[1]);
            return new LevelData {
                Name = room.name,
                Bounds = new Rectangle(room.bounds[0], room.bounds[1], room.bounds[2], room.bounds[3]),
                Spawns = room.spawns.Select(s => origin + new Vector2(s[0], s[1])).ToList(),
                Entities = room.entities.Select(ToEntityData).ToList(),
                Triggers = room.triggers.Select(ToEntityData).ToList(),
            };
        }

        private static EntityData ToEntityData(Item item) => new EntityData {
            Name = item.name,
            ID = item.id,
            Position = new Vector2(item.pos[0], item.pos[1]),
            Width = item.size[0],
            Height = item.size[1],
            Nodes = item.nodes.Select(n => new Vector2(n[0], n[1])).ToArray(),
            Values = item.attrs,
        };

        /// <summary>
        /// Input.Clear after each frame means a press set by a step lasts exactly one frame.
        /// </summary>
        public void RunFrames(int count) {
            for (int i = 0; i < count && !Everest.RestartRequested; i++) {
                Engine.Scene.Frame();
                Input.Clear();
                Frame++;
            }
        }

        /// <summary>Runs every step of the file's script, printing a line after each.</summary>
        public void RunScript() {
            // Stops before the next entry once a restart is requested, so entries after the one
            // that triggered it never run.
            for (int n = 0; n < File.script.Count && !Everest.RestartRequested; n++) {
                Stopwatch watch = Stopwatch.StartNew();
                foreach (KeyValuePair<string, object> step in File.script[n]) Step(step.Key, step.Value);
                // The time covers the whole entry, including any frames its steps ran.
                Output(StepLine(n + 1, watch.ElapsedMilliseconds));
            }
            // Prints the settings file that was written before the restart, with trailing
            // whitespace trimmed.
            if (Everest.RestartRequested) Output($"Restart: settings written to {Module.SettingsPath}:\n{System.IO.File.ReadAllText(Module.SettingsPath).TrimEnd()}");
        }

        /// <summary>
        /// Uses the invariant culture so "1.5" parses the same under any locale. A value that is
        /// not a number throws FormatException.
        /// </summary>
        private static float F(object value) => float.Parse(value.ToString(), CultureInfo.InvariantCulture);
        /// <summary>
        /// YAML sequences deserialized as object come back as List&lt;object&gt;; a scalar given
        /// where a list is expected fails this cast.
        /// </summary>
        private static List<object> L(object value) => (List<object>) value;

        /// <summary>
        /// The name must be a public property of SettingsType. An unknown name makes GetProperty
        /// return null, and SetValue then throws NullReferenceException.
        /// </summary>
        private static void SetSetting(string name, bool value) => Module.SettingsType.GetProperty(name).SetValue(Module._Settings, value);

        public void Step(string kind, object value) {
            switch (kind) {
                case "speed":
                    // The value is [x, y]. It overwrites the player's speed for the frames that
                    // follow and does not run a frame itself.
                    Player.Speed = new Vector2(F(L(value)[0]), F(L(value)[1]));
                    break;
                case "frames":
                    RunFrames(int.Parse(value.ToString()));
                    break;
                case "flag":
                    // The value is [name, true|false]. bool.Parse accepts either case, and false
                    // removes the flag.
                    Level.Session.SetFlag(L(value)[0].ToString(), bool.Parse(L(value)[1].ToString()));
                    break;
                case "setting":
                    SetSetting(L(value)[0].ToString(), bool.Parse(L(value)[1].ToString()));
                    break;
                case "die":
                    PlayerDeadBody body = Player.Die(Vector2.Zero);
                    // Runs up to 120 frames, stopping early only once the body has finished and a
                    // player exists again. For example, if no player appears, it still stops after
                    // 120 frames.
                    for (int i = 0; i < 120 && (!body.Finished || Player == null); i++) RunFrames(1);
                    break;
                case "exit":
                    // The mode must match a LevelExit.Mode name exactly, since Enum.Parse<T> is
                    // case-sensitive here.
                    LevelExit exit = new LevelExit(Enum.Parse<LevelExit.Mode>(value.ToString()), Level.Session);
                    // The scene is set before Begin so that a restart's Begin can replace it with
                    // the new level. For other modes the exit scene stays, and Level becomes null.
                    Engine.Scene = exit;
                    exit.Begin();
                    break;
                case "saveAndReload":
                    // The module session goes through YAML and back, so _Session is replaced by a
                    // fresh deserialized object. The level restarts from the same game Session,
                    // which keeps its flags, respawn point and time.
                    string yaml = Module.SaveSession();
                    Output("Module session saved:\n" + yaml.TrimEnd());
                    Module.LoadSession(yaml);
                    Everest.StartLevel(Level.Session);
                    break;
                case "press":
                    // At most one menu input is set. Any other value clears all three and still
                    // runs one frame.
                    Input.MenuConfirm = value.ToString() == "confirm";
                    Input.MenuUp = value.ToString() == "up";
                    Input.MenuDown = value.ToString() == "down";
                    RunFrames(1);
                    break;
                case "pickLevelSet":
                    // Move takes the step value as its argument; the resulting level set is
                    // printed right after.
                    picker.Move(int.Parse(value.ToString()));
                    Output($"Level set picked: {picker.NewGameLevelSet}");
                    break;
                case "switchLevelSet":
                    chapterSelect.Direction = int.Parse(value.ToString());
                    // Drains the Enter coroutine at once, with no frames in between. Values it
                    // yields are ignored, so nested enumerators it yields are never run.
                    for (System.Collections.IEnumerator enter = chapterSelect.Enter(); enter.MoveNext();) { }
                    Output($"Level set switched: {chapterSelect.LevelSet}");
                    break;
                case "playback":
                    // Each row is [time, x, y, scaleX, animation]. Scale Y is always 1 and the
                    // hair colour is always red.
                    Player.Add(new ControllingPlayback(L(value).Select(s => L(s)).Select(s => new Player.ChaserState {
                        TimeStamp = F(s[0]), Position = new Vector2(F(s[1]), F(s[2])), Scale = new Vector2(F(s[3]), 1), Animation = s[4].ToString(), HairColor = Color.Red,
                    }).ToList()));
                    break;
                case "print":
                    // Lists every entity in the current scene, one indented line each.
                    foreach (Entity entity in Engine.Scene.Entities) Output("  " + Describe(entity));
                    break;
                default:
                    throw new ArgumentException($"Unknown step {kind}");
            }
        }

        /// <summary>
        /// Formats with up to two decimals and no trailing zeros, so (12.5, -3.0) prints as
        /// (12.5,-3).
        /// </summary>
        private static string V(Vector2 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.##},{1:0.##})", v.X, v.Y);

        private static string Describe(Collider collider) => collider switch {
            null => "none",
            Hitbox h => string.Format(CultureInfo.InvariantCulture, "Hitbox({0:0.##},{1:0.##},{2:0.##},{3:0.##})", h.Position.X, h.Position.Y, h.Width, h.Height),
            _ => string.Format(CultureInfo.InvariantCulture, "{0}({1:0.##},{2:0.##},{3:0.##},{4:0.##})", collider.GetType().Name, collider.Left, collider.Top, collider.Width, collider.Height),
        };

        /// <summary>
        /// Tags are the names of every BitTag in BitTag.All that the entity carries.
        /// </summary>
        public static string Describe(Entity entity) =>
            $"{entity.GetType().Name} pos={V(entity.Position)} collider={Describe(entity.Collider)} collidable={entity.Collidable} " +
            $"tags=[{string.Join(",", BitTag.All.Where(t => entity.TagCheck(t)).Select(t => t.Name))}]";

        /// <summary>
        /// Reads Level and Player once, so all fields describe the same moment. When either is
        /// missing, the fields that depend on it print "-".
        /// </summary>
        public string StepLine(int n, long ms) {
            Level level = Level;
            Player player = Player;
            Session session = level?.Session;
            Rectangle bounds = level?.Bounds ?? Rectangle.Empty;
            // Lists whichever of started, stopped and hidden hold; StepLine shows "-" when none
            // do.
            string timer = level == null ? "-" : string.Join(",", new[] { level.TimerStarted ? "started" : null, level.TimerStopped ? "stopped" : null, level.TimerHidden ? "hidden" : null }.Where(s => s != null));
            return $"#{n} f={Frame} room={session?.Level ?? "-"} pos={(player == null ? "-" : V(player.Position))} speed={(player == null ? "-" : V(player.Speed))} " +
                $"bounds=({bounds.X},{bounds.Y},{bounds.Width},{bounds.Height}) enforce={player?.EnforceLevelBounds.ToString() ?? "-"} hop={player?.ClimbHopBlockedCheck().ToString() ?? "-"} " +
                $"respawn={(session?.RespawnPoint is Vector2 r ? V(r) : "-")} time={session?.Time ?? 0} timer={(timer == "" ? "-" : timer)} " +
                $"flags=[{string.Join(",", session?.Flags ?? new HashSet<string>())}] followers=[{string.Join(",", player?.Leader.Followers.Select(f => f.Entity.GetType().Name) ?? new string[0])}] " +
                $"berries=[{string.Join(",", session?.Strawberries ?? new HashSet<EntityID>())}] ms={ms}";
        }

        /// <summary>
        /// Returns 2 for a wrong argument count and 0 after the script finishes. Exceptions from
        /// loading or steps are not caught.
        /// </summary>
        public static int Main(string[] args) {
            if (args.Length != 1) {
                Console.Error.WriteLine("usage: dotnet run --project example -- FILE.yaml");
                return 2;
            }
            Host host = new Host(Read(System.IO.File.ReadAllText(args[0])), Console.WriteLine);
            host.RunScript();
            return 0;
        }
    }
}
