// Stand-in for the game's level scene and map data: only the members the mod uses, written from its
// callers, holding the IL shapes its hooks look for. No rendering.
using Monocle;

namespace Celeste {
    public static class Tags {
        public static BitTag PauseUpdate = new BitTag("pauseUpdate");
        public static BitTag FrozenUpdate = new BitTag("frozenUpdate");
        public static BitTag TransitionUpdate = new BitTag("transitionUpdate");
        public static BitTag HUD = new BitTag("hud");
        public static BitTag Persistent = new BitTag("persistent");
        public static BitTag Global = new BitTag("global");
    }

    public class Level : Scene {
        public Session Session;
        public Camera Camera = new Camera();
        public bool Transitioning;
        public bool Frozen;
        public bool InSpace;
        public bool DarkRoom;
        public bool ZipMoversInSpace;
        public bool TimerStarted;
        public bool TimerStopped;
        public bool TimerHidden;
        public Vector2 CameraOffset;
        public ScreenWipe Wipe;
        public BackdropRenderer Background = new BackdropRenderer();
        public BackdropRenderer Foreground = new BackdropRenderer();
        private LightningRenderer lightning = new LightningRenderer();
        private Vector2 transitionTarget;
        private Vector2 transitionDirection;
        private readonly Dictionary<EntityID, Entity> loadedEntities = new Dictionary<EntityID, Entity>();

        public Level(Session session) {
            Session = session;
        }

        public Rectangle Bounds {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => Session.LevelData.Bounds;
        }

        public Vector2 GetSpawnPoint(Vector2 from) => Session.LevelData.Spawns.ClosestTo(from);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadLevel(Player.IntroTypes playerIntro, bool isFromLoader = false) {
            orig_LoadLevel(playerIntro, isFromLoader);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void orig_LoadLevel(Player.IntroTypes playerIntro, bool isFromLoader = false) {
            Frozen = false;
            lightning.Reset();
            Vector2 offset = new Vector2(Session.LevelData.Bounds.Left, Session.LevelData.Bounds.Top);
            LevelData levelData = Session.LevelData;
            DarkRoom = levelData.Dark;
            CameraOffset = levelData.CameraOffset;
            InSpace = levelData.Space;
            ZipMoversInSpace = InSpace;
            // Outside transitions, this stub adds the player directly at the respawn point, with
            // no intro played whatever playerIntro is, whereas the game plays the chosen intro.
            if (playerIntro != Player.IntroTypes.Transition) {
                if (Session.JustStarted || Session.RespawnPoint == null) Session.RespawnPoint = GetSpawnPoint(offset);
                Player player = new Player(Session.RespawnPoint.Value);
                Add(player);
                Camera.Position = player.CameraTarget;
                Session.JustStarted = false;
            }
            foreach (EntityData entityData in levelData.Entities) LoadEntity(entityData, offset);
            foreach (EntityData triggerData in levelData.Triggers) LoadEntity(triggerData, offset);
        }

        /// <summary>An entity not kept from loading and not already in the level is built from its map data.</summary>
        private void LoadEntity(EntityData data, Vector2 offset) {
            EntityID id = new EntityID(data.Level.Name, data.ID);
            if (Session.DoNotLoad.Contains(id) || (loadedEntities.TryGetValue(id, out Entity loaded) && loaded.Scene == this)) return;
            Entity entity = Mod.Everest.CreateEntity(data, offset, id);
            if (entity == null) return;
            loadedEntities[id] = entity;
            Add(entity);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UnloadLevel() {
            foreach (Entity entity in GetEntitiesExcludingTagMask(Tags.Global)) Remove(entity);
            loadedEntities.Clear();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TransitionTo(LevelData next, Vector2 direction) {
            Player player = Tracker.GetEntity<Player>();
            player.CleanUpTriggers();
            Transitioning = true;
            foreach (Entity entity in GetEntitiesExcludingTagMask(Tags.Persistent | Tags.Global)) Remove(entity);
            Session.Level = next.Name;
            Session.FirstLevel = false;
            Session.RespawnPoint = next.Spawns.ClosestTo(player.Position);
            LoadLevel(Player.IntroTypes.Transition);
            Rectangle bounds = next.Bounds;
            transitionTarget = new Vector2(MathHelper.Clamp(player.X, bounds.Left + 4, bounds.Right - 4), MathHelper.Clamp(player.Y, bounds.Top + 12, bounds.Bottom));
            transitionDirection = direction;
        }

        /// <summary>A death reloads the room in place with the respawn intro.</summary>
        public void Reload() {
            UnloadLevel();
            LoadLevel(Player.IntroTypes.Respawn);
        }

        /// <summary>Pause, transition and freeze gating by the entity's tags.</summary>
        public override bool UpdatesEntity(Entity entity) =>
            (!Paused || entity.TagCheck(Tags.PauseUpdate)) && (!Transitioning || entity.TagCheck(Tags.TransitionUpdate)) && (!Frozen || entity.TagCheck(Tags.FrozenUpdate));

        public override void Update() {
            Player player = Tracker.GetEntity<Player>();
            if (Transitioning && player != null && player.TransitionTo(transitionTarget, transitionDirection)) Transitioning = false;
            Wipe?.Update(this);
            base.Update();
            player = Tracker.GetEntity<Player>();
            if (player == null || player.Scene != this) return;
            if (!TimerStarted && !TimerStopped && player.Speed != Vector2.Zero) TimerStarted = true;
            if (TimerStarted && !TimerStopped) Session.Time += TimeSpan.FromSeconds(Engine.RawDeltaTime).Ticks;
            if (!Transitioning) EnforceBounds(player);
            if (player.Scene == this) Camera.Position = player.CameraTarget;
        }

        /// <summary>Holds the player inside the room, or walks it into the room beyond that edge; below the map it dies.</summary>
        private void EnforceBounds(Player player) {
            Rectangle bounds = Bounds;
            if (player.Top > Session.MapData.Bounds.Bottom + 32) {
                player.Die(Vector2.Zero);
                return;
            }
            if (!player.EnforceLevelBounds) return;
            Vector2 direction = player.Right > bounds.Right ? Vector2.UnitX : player.Left < bounds.Left ? -Vector2.UnitX
                : player.Top < bounds.Top ? -Vector2.UnitY : player.Bottom > bounds.Bottom ? Vector2.UnitY : Vector2.Zero;
            if (direction == Vector2.Zero) return;
            LevelData next = Session.MapData.GetAt(player.Center + direction * 8);
            if (next != null && next != Session.LevelData) {
                TransitionTo(next, direction);
            } else if (direction == Vector2.UnitY) {
                player.Die(Vector2.Zero);
            } else {
                player.Position.X = MathHelper.Clamp(player.X, bounds.Left + 4, bounds.Right - 4);
                if (direction.Y < 0) player.Position.Y = bounds.Top + 11;
                player.Speed = direction.X != 0 ? new Vector2(0, player.Speed.Y) : new Vector2(player.Speed.X, 0);
            }
        }
    }

    public class LightningRenderer : Entity {
        /// <summary>
        /// Does nothing in this stub, whereas the game clears its lightning state here.
        /// </summary>
        public void Reset() { }
    }

    /// <summary>
    /// A plain object in this stub, updated by Level.Update and drawing nothing, whereas the game's
    /// ScreenWipe is an abstract entity added to the scene.
    /// </summary>
    public class ScreenWipe {
        public bool WipeIn;
        public bool Completed;
        public float Duration;
        private float percent;
        public ScreenWipe(bool wipeIn, float duration) {
            WipeIn = wipeIn;
            Duration = duration;
        }
        public void Update(Scene scene) {
            if (Completed) return;
            percent = Math.Min(1f, percent + Engine.DeltaTime / Duration);
            Completed = percent >= 1f;
        }
        public IEnumerator Wait() {
            while (!Completed) yield return null;
        }
        public void Cancel() => Completed = true;
    }

    public class Backdrop {
        public Vector2 Position;
        public Vector2 Scroll = Vector2.One;
        public bool LoopX = true;
        public bool LoopY = true;
    }

    public class BackdropRenderer : Renderer {
        public List<Backdrop> Backdrops = new List<Backdrop>();
    }

    public struct EntityID : IEquatable<EntityID> {
        public string Level;
        public int ID;
        public EntityID(string level, int entityID) {
            Level = level;
            ID = entityID;
        }
        /// <summary>"level:id"; text without the colon throws IndexOutOfRangeException.</summary>
        public string Key {
            get => Level + ":" + ID;
            set {
                string[] parts = value.Split(':');
                Level = parts[0];
                ID = int.Parse(parts[1]);
            }
        }
        public bool Equals(EntityID other) => Level == other.Level && ID == other.ID;
        public override bool Equals(object obj) => obj is EntityID other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Level, ID);
        public override string ToString() => Key;
    }

    public class EntityData {
        public int ID;
        public string Name;
        public LevelData Level;
        public Vector2 Position;
        public int Width;
        public int Height;
        public Vector2[] Nodes = new Vector2[0];
        public Dictionary<string, object> Values = new Dictionary<string, object>();

        public Vector2[] NodesOffset(Vector2 offset) => Nodes.Select(n => n + offset).ToArray();

        public string Attr(string key, string defaultValue = "") =>
            Values != null && Values.TryGetValue(key, out object value) && value != null ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) : defaultValue;
        public bool Bool(string key, bool defaultValue = false) => bool.TryParse(Attr(key, null), out bool value) ? value : defaultValue;
        public float Float(string key, float defaultValue = 0f) =>
            float.TryParse(Attr(key, null), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float value) ? value : defaultValue;
    }

    public class LevelData {
        public string Name;
        public Rectangle Bounds;
        public List<EntityData> Entities = new List<EntityData>();
        public List<EntityData> Triggers = new List<EntityData>();
        public List<Vector2> Spawns = new List<Vector2>();
        public bool Dummy;
        public bool Dark;
        public bool Space;
        public bool DelayAltMusic;
        public string AltMusic;
        public Vector2 CameraOffset;
    }

    public class AreaKey {
        public string SID;
    }

    public class AreaData {
        public static List<AreaData> Areas = new List<AreaData>();
        public string SID;
        public string LevelSet { get; set; }
    }

    public class MapData {
        public AreaKey Area;
        public List<LevelData> Levels = new List<LevelData>();
        /// <summary>Rooms read by the host (the example or a test) before Load.</summary>
        public Func<List<LevelData>> Source;

        public MapData(AreaKey area, Func<List<LevelData>> source) {
            Area = area;
            Source = source;
            Load();
        }

        public Rectangle Bounds => Levels.Select(l => l.Bounds).Aggregate(Rectangle.Union);

        public LevelData Get(string name) => Levels.FirstOrDefault(l => l.Name == name);

        public LevelData GetAt(Vector2 at) => Levels.FirstOrDefault(l => l.Bounds.Contains((int) Math.Floor(at.X), (int) Math.Floor(at.Y)));

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Load() {
            Levels = Source();
            foreach (LevelData level in Levels)
                foreach (EntityData data in level.Entities.Concat(level.Triggers)) data.Level = level;
        }
    }

    public class Session {
        public AreaKey Area;
        public MapData MapData;
        public string Level;
        public Vector2? RespawnPoint;
        public bool FirstLevel = true;
        public bool JustStarted = true;
        public int DeathsInCurrentLevel;
        public long Time;
        public HashSet<string> Flags = new HashSet<string>();
        public HashSet<EntityID> DoNotLoad = new HashSet<EntityID>();
        public HashSet<EntityID> Strawberries = new HashSet<EntityID>();

        /// <summary>
        /// Built from map data in this stub, whereas the game's Session takes an area key and finds
        /// the map itself.
        /// </summary>
        public Session(MapData mapData) {
            MapData = mapData;
            Area = mapData.Area;
            Level = mapData.Levels[0].Name;
        }

        public LevelData LevelData => MapData.Get(Level);

        public bool GetFlag(string flag) => Flags.Contains(flag);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetFlag(string flag, bool setTo = true) {
            if (setTo) Flags.Add(flag);
            else Flags.Remove(flag);
        }
    }

    public abstract class Overlay : Entity {
        public float Fade;
        public Overlay() {
            Tag = Tags.HUD;
        }
        public IEnumerator FadeIn() {
            while (Fade < 1f) {
                Fade = Calc.Approach(Fade, 1f, Engine.DeltaTime * 4f);
                yield return null;
            }
        }
        public IEnumerator FadeOut() {
            while (Fade > 0f) {
                Fade = Calc.Approach(Fade, 0f, Engine.DeltaTime * 4f);
                yield return null;
            }
        }
        /// <summary>
        /// Draws nothing in this stub, whereas the game darkens the screen in proportion to Fade.
        /// </summary>
        public void RenderFade() { }
    }

    /// <summary>The game's exit from a level; the stand-in starts the chapter again for the restart modes.</summary>
    public class LevelExit : Scene {
        public enum Mode { SaveAndQuit, GiveUp, Restart, GoldenBerryRestart, Completed }
        private Mode mode;
        private Session session;

        public LevelExit(Mode mode, Session session) {
            this.mode = mode;
            this.session = session;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Begin() {
            // The other modes do nothing in this stub and leave this exit scene in place, whereas
            // the game saves and returns to the map or overworld.
            if (mode == Mode.Restart || mode == Mode.GoldenBerryRestart) {
                Session restart = new Session(session.MapData);
                Engine.Scene = Mod.Everest.StartLevel(restart);
            }
        }
    }

    /// <summary>
    /// Every audio call does nothing in this stub, whereas the game plays events and sets
    /// parameters through FMOD.
    /// </summary>
    public static class Audio {
        public static FMOD.Studio.EventInstance CurrentAmbienceEventInstance;
        public static void Play(string path) { }
        public static void SetParameter(FMOD.Studio.EventInstance instance, string param, float value) { }
        public static void SetAltMusic(string path) { }
    }

    public static class SFX {
        public static string EventnameByHandle(string handle) => handle;
    }
}

namespace FMOD.Studio {
    /// <summary>Stand-in for the sound library's event handle; the stand-in plays no sound.</summary>
    public class EventInstance { }
}
