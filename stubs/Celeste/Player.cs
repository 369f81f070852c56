// Stand-in for the game's player and the entities and components around it: only the members the mod
// uses, written from its callers. The plain player keeps its speed (no gravity, no friction).
using Monocle;

namespace Celeste {
    [Tracked]
    public class Player : Entity {
        public enum IntroTypes { Transition, Respawn, WalkInRight, WalkInLeft, Jump, WakeUp, Fall, TempleMirrorVoid, None, ThinkForABit, Reflect }

        public struct ChaserState {
            public Vector2 Position;
            public float TimeStamp;
            public string Animation;
            public Color HairColor;
            public Vector2 Scale;
            public Vector2 DashDirection;
        }

        public Vector2 Speed;
        public Facings Facing = Facings.Right;
        public bool EnforceLevelBounds = true;
        public bool MuffleLanding;
        public bool Dead;
        public Vector2 DashDir;
        public int Transitions;
        public Leader Leader;
        public PlayerHair Hair;
        public PlayerSprite Sprite;
        private HashSet<Trigger> triggersInside = new HashSet<Trigger>();

        public Player(Vector2 position) : base(position) {
            Collider = new Hitbox(8f, 11f, -4f, -11f);
            Tag = Tags.Persistent;
            Add(Sprite = new PlayerSprite());
            Add(Hair = new PlayerHair(Sprite));
            Add(Leader = new Leader(new Vector2(0f, -8f)));
        }

        public Vector2 CameraTarget {
            get {
                Rectangle bounds = SceneAs<Level>().Bounds;
                return new Vector2(MathHelper.Clamp(X - 160f, bounds.Left, Math.Max(bounds.Left, bounds.Right - 320)), MathHelper.Clamp(Y - 90f, bounds.Top, Math.Max(bounds.Top, bounds.Bottom - 180)));
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Update() {
            base.Update();
            Position += Speed * Engine.DeltaTime;
            foreach (PlayerCollider collider in Scene.Tracker.GetComponentsCopy<PlayerCollider>()) collider.Check(this);
            if (Scene is Level level && !level.Transitioning) UpdateTriggers();
        }

        /// <summary>Enter, stay and leave for every trigger, as the game checks them each frame.</summary>
        private void UpdateTriggers() {
            foreach (Trigger trigger in Scene.Tracker.GetEntities<Trigger>().ToArray()) {
                if (trigger.Scene != Scene) continue;
                if (CollideCheck(trigger)) {
                    if (!trigger.Triggered) {
                        trigger.Triggered = true;
                        triggersInside.Add(trigger);
                        trigger.OnEnter(this);
                    }
                    trigger.OnStay(this);
                } else if (trigger.Triggered) {
                    triggersInside.Remove(trigger);
                    trigger.Triggered = false;
                    trigger.OnLeave(this);
                }
            }
        }

        /// <summary>One frame of the room transition: moves toward the target, true once there.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TransitionTo(Vector2 target, Vector2 direction) {
            Position = new Vector2(Calc.Approach(X, target.X, 60f * Engine.DeltaTime), Calc.Approach(Y, target.Y, 60f * Engine.DeltaTime));
            Leader.Update();
            return Position == target;
        }

        public void OnTransition() => Transitions++;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CleanUpTriggers() {
            foreach (Trigger trigger in triggersInside) {
                trigger.Triggered = false;
                trigger.OnLeave(this);
            }
            triggersInside.Clear();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Removed(Scene scene) {
            CleanUpTriggers();
            base.Removed(scene);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ClimbBoundsCheck(int dir) {
            Rectangle bounds = SceneAs<Level>().Bounds;
            return Left + dir * 2 >= bounds.Left && Right + dir * 2 < bounds.Right;
        }

        public bool ClimbHopBlockedCheck() {
            foreach (LedgeBlocker blocker in Scene.Tracker.GetComponents<LedgeBlocker>()) {
                if (blocker.HopBlockCheck(this)) return true;
            }
            return false;
        }

        public PlayerDeadBody Die(Vector2 direction) {
            if (Dead) return null;
            Dead = true;
            PlayerDeadBody body = new PlayerDeadBody(this);
            Scene.Add(body);
            Scene.Remove(this);
            return body;
        }
    }

    public class PlayerDeadBody : Entity {
        public Action DeathAction;
        private Player player;
        private float timer = 0.5f;
        public bool Finished;

        public PlayerDeadBody(Player player) : base(player.Position) {
            this.player = player;
        }

        public override void Update() {
            base.Update();
            timer -= Engine.DeltaTime;
            if (timer <= 0 && !Finished) End();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void End() {
            Finished = true;
            Level level = SceneAs<Level>();
            if (DeathAction == null) DeathAction = level.Reload;
            // As after the game's wipe-out: the action runs once the entities have updated.
            level.OnEndOfFrame += DeathAction;
        }
    }

    [Tracked(true)]
    public class Trigger : Entity {
        public bool Triggered;

        public Trigger(EntityData data, Vector2 offset) : base(data.Position + offset) {
            Collider = new Hitbox(data.Width, data.Height);
            Visible = false;
        }

        public virtual void OnEnter(Player player) { }
        public virtual void OnStay(Player player) { }
        public virtual void OnLeave(Player player) { }
    }

    public class ChangeRespawnTrigger : Trigger {
        public Vector2 Target;

        public ChangeRespawnTrigger(EntityData data, Vector2 offset) : base(data, offset) {
            Target = data.Nodes != null && data.Nodes.Length != 0 ? data.Nodes[0] + offset : Center;
            Active = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter(Player player) {
            base.OnEnter(player);
            Session session = SceneAs<Level>().Session;
            if (session.RespawnPoint != Target) {
                session.RespawnPoint = Target;
            }
        }
    }

    [Tracked]
    public class RespawnTargetTrigger : Trigger {
        public Vector2 Target;
        public RespawnTargetTrigger(EntityData data, Vector2 offset) : base(data, offset) {
            Target = data.Nodes[0] + offset;
        }
    }

    [Tracked]
    public class WallBooster : Entity { }

    [Tracked]
    public class PlayerCollider : Component {
        public Action<Player> OnCollide;
        public PlayerCollider(Action<Player> onCollide) : base(false, false) { OnCollide = onCollide; }
        public bool Check(Player player) {
            if (Entity == null || !Entity.Collidable || !player.CollideCheck(Entity)) return false;
            OnCollide(player);
            return true;
        }
    }

    [Tracked]
    public class LedgeBlocker : Component {
        public bool Blocking = true;
        public LedgeBlocker() : base(false, false) { }
        public bool HopBlockCheck(Player player) => Blocking && player.CollideCheck(Entity);
    }

    public class Leader : Component {
        public List<Follower> Followers = new List<Follower>();
        public List<Vector2> PastPoints = new List<Vector2>();
        public Vector2 Position;
        private static List<Strawberry> stored = new List<Strawberry>();

        public Leader(Vector2 position) : base(true, false) { Position = position; }

        public void GainFollower(Follower follower) {
            Followers.Add(follower);
            follower.Leader = this;
            follower.Entity.AddTag(Tags.Persistent);
        }
        public void LoseFollower(Follower follower) {
            Followers.Remove(follower);
            follower.Leader = null;
            follower.Entity.RemoveTag(Tags.Persistent);
        }

        /// <summary>Followers trail the leader's past points, the newest first.</summary>
        public override void Update() {
            Vector2 at = Entity.Position + Position;
            if (PastPoints.Count == 0 || PastPoints[0] != at) PastPoints.Insert(0, at);
            if (PastPoints.Count > 350) PastPoints.RemoveAt(PastPoints.Count - 1);
            for (int i = 0; i < Followers.Count; i++) Followers[i].Entity.Position = PastPoints[Math.Min(PastPoints.Count - 1, (i + 1) * 5)];
        }

        /// <summary>Carried strawberries leave the scene with the player across a room reload.</summary>
        public static void StoreStrawberries(Leader leader) {
            stored.Clear();
            foreach (Follower follower in leader.Followers.ToArray()) {
                if (follower.Entity is Strawberry berry) {
                    stored.Add(berry);
                    leader.LoseFollower(follower);
                    berry.AddTag(Tags.Global);
                }
            }
        }
        public static void RestoreStrawberries(Leader leader) {
            foreach (Strawberry berry in stored) {
                berry.RemoveTag(Tags.Global);
                leader.GainFollower(berry.Follower);
                if (berry.Scene == null) leader.Scene.Add(berry);
            }
            stored.Clear();
        }
    }

    public class Follower : Component {
        public Leader Leader;
        public Follower() : base(true, false) { }
    }

    public class Strawberry : Entity {
        public EntityID ID;
        public Follower Follower;

        public Strawberry(EntityData data, Vector2 offset, EntityID gid) : base(data.Position + offset) {
            ID = gid;
            Collider = new Hitbox(14f, 14f, -7f, -7f);
            Add(Follower = new Follower());
            Add(new PlayerCollider(OnPlayer));
        }

        public void OnPlayer(Player player) {
            if (Follower.Leader != null) return;
            player.Leader.GainFollower(Follower);
            Collidable = false;
        }

        /// <summary>Counted in the session's strawberries, then gone.</summary>
        public void OnCollect() {
            Follower.Leader?.LoseFollower(Follower);
            SceneAs<Level>().Session.Strawberries.Add(ID);
            RemoveSelf();
        }
    }

    public enum PlayerSpriteMode { Madeline, MadelineNoBackpack, Badeline, MadelineAsBadeline, Playback }

    public class PlayerSprite : GraphicsComponent {
        public PlayerSpriteMode Mode;
        public string CurrentAnimationID = "idle";
        public static readonly HashSet<string> Animations = new HashSet<string> { "idle", "walk", "runFast", "jumpFast", "fallSlow", "dash", "climbUp" };
        public PlayerSprite() : base(false) { }
        public bool Has(string id) => id != null && Animations.Contains(id);
        /// <summary>
        /// Play only records the id and ignores restart, unlike the game's sprite, which also
        /// starts the named animation.
        /// </summary>
        public void Play(string id, bool restart = false) => CurrentAnimationID = id;
    }

    public class PlayerHair : Component {
        public Facings Facing = Facings.Right;
        public Color Color = Color.Red;
        public List<Vector2> Nodes = new List<Vector2> { Vector2.Zero, Vector2.Zero, Vector2.Zero };
        public PlayerSprite Sprite;
        public PlayerHair(PlayerSprite sprite) : base(true, true) { Sprite = sprite; }
        public void MoveHairBy(Vector2 amount) {
            for (int i = 0; i < Nodes.Count; i++) Nodes[i] += amount;
        }
    }
}
