// Stand-in for the game's engine (Monocle): only the members the mod uses, written from its callers.
// Hooked methods are kept from inlining so the mod's detours are seen by every caller. Draws do nothing.
namespace Monocle {
    public static class Engine {
        public static Scene Scene;
        /// <summary>
        /// Both time steps stay fixed at one sixtieth of a second in this stub. Monocle sets them
        /// every frame from the elapsed time, and it also scales DeltaTime by the engine's time
        /// rate.
        /// </summary>
        public static float DeltaTime = 1f / 60f;
        public static float RawDeltaTime = 1f / 60f;
        public static int Width = 1920;
        public static int Height = 1080;
        public static readonly GraphicsStandIn Graphics = new GraphicsStandIn();
    }

    public class GraphicsStandIn {
        public GraphicsStandIn GraphicsDevice => this;
        /// <summary>
        /// These calls ignore their arguments. On a real graphics device, SetRenderTarget switches
        /// the active render target and Clear fills it with the colour.
        /// </summary>
        public void SetRenderTarget(VirtualRenderTarget target) { }
        public void Clear(Color color) { }
    }

    public class BitTag {
        public static readonly List<BitTag> All = new List<BitTag>();
        internal static int TotalTags;
        public readonly int Value;
        public readonly string Name;
        public BitTag(string name) {
            Name = name;
            // No tag limit is checked here. Monocle throws once 32 tags exist. In this stub a 33rd
            // tag computes 1 << 32, which C# masks to 1 << 0, so that tag silently shares the
            // first tag's value 1.
            Value = 1 << TotalTags++;
            All.Add(this);
        }
        public static implicit operator int(BitTag tag) => tag.Value;
    }

    public enum Facings { Right = 1, Left = -1 }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class Tracked : Attribute {
        public bool Inherited;
        public Tracked(bool inherited = false) { Inherited = inherited; }
    }

    public class Scene : IEnumerable<Entity> {
        public bool Paused;
        public EntityList Entities;
        public Tracker Tracker;
        public event Action OnEndOfFrame;

        public Scene() {
            Tracker = new Tracker();
            Entities = new EntityList(this);
        }

        public virtual void Begin() { }
        public virtual void BeforeUpdate() {
            Entities.UpdateLists();
        }
        public virtual void Update() {
            // Paused is never read here, so entities still update in a paused scene. Monocle's
            // Scene.Update skips entity and renderer updates while Paused is set.
            Entities.Update();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void AfterUpdate() {
            // The event field is cleared before the handlers run, so a handler subscribed during
            // this call survives to the next frame. Monocle runs the handlers first and then
            // clears the field, which drops any handler added meanwhile.
            Action endOfFrame = OnEndOfFrame;
            OnEndOfFrame = null;
            endOfFrame?.Invoke();
        }
        /// <summary>One engine frame, as Engine.Update runs it.</summary>
        public void Frame() {
            BeforeUpdate();
            Update();
            AfterUpdate();
        }
        /// <summary>Whether the entity updates this frame; a plain scene updates all.</summary>
        public virtual bool UpdatesEntity(Entity entity) => true;
        public void Add(Entity entity) => Entities.Add(entity);
        public void Remove(Entity entity) => Entities.Remove(entity);
        public IEnumerable<Entity> GetEntitiesExcludingTagMask(int mask) => Entities.Where(e => (e.Tag & mask) == 0).ToList();
        public IEnumerator<Entity> GetEnumerator() => Entities.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class EntityList : IEnumerable<Entity> {
        public Scene Scene;
        private List<Entity> entities = new List<Entity>();
        private List<Entity> toAdd = new List<Entity>();
        private List<Entity> toAwake = new List<Entity>();
        private List<Entity> toRemove = new List<Entity>();
        private HashSet<Entity> adding = new HashSet<Entity>();
        private HashSet<Entity> current = new HashSet<Entity>();
        private List<Entity> unawoken = new List<Entity>();

        internal EntityList(Scene scene) { Scene = scene; }

        public int Count => entities.Count;

        /// <summary>Outside an update the list is open: adds and removals apply at once, the awake waits for UpdateLists.</summary>
        private bool locked;

        /// <summary>
        /// Monocle's EntityList queues every add and removal until UpdateLists, whatever the frame
        /// phase. This stub queues them only while locked.
        /// </summary>
        public void Add(Entity entity) {
            if (!locked) {
                AddNow(entity);
            } else if (!adding.Contains(entity) && !current.Contains(entity)) {
                adding.Add(entity);
                toAdd.Add(entity);
            }
        }
        public void Remove(Entity entity) {
            if (!locked) {
                if (current.Remove(entity)) RemoveNow(entity);
            } else if (!toRemove.Contains(entity) && current.Contains(entity)) toRemove.Add(entity);
        }
        private void AddNow(Entity entity) {
            if (current.Add(entity)) {
                entities.Add(entity);
                unawoken.Add(entity);
                Scene.Tracker.EntityAdded(entity);
                entity.Added(Scene);
            }
        }
        private void RemoveNow(Entity entity) {
            entities.Remove(entity);
            entity.Removed(Scene);
            Scene.Tracker.EntityRemoved(entity);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateLists() {
            bool wasLocked = locked;
            locked = true;
            for (int i = 0; i < toAdd.Count; i++) AddNow(toAdd[i]);
            for (int i = 0; i < toRemove.Count; i++) {
                if (current.Remove(toRemove[i])) RemoveNow(toRemove[i]);
            }
            toRemove.Clear();
            toAwake.AddRange(unawoken);
            unawoken.Clear();
            toAdd.Clear();
            adding.Clear();
            foreach (Entity entity in toAwake) {
                if (entity.Scene == Scene) entity.Awake(Scene);
            }
            toAwake.Clear();
            locked = wasLocked;
        }

        internal void Update() {
            locked = true;
            foreach (Entity entity in entities.ToArray()) {
                if (entity.Active && entity.Scene == Scene && Scene.UpdatesEntity(entity)) entity.Update();
            }
            locked = false;
        }

        public IEnumerator<Entity> GetEnumerator() => entities.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Entity : IEnumerable<Component> {
        public Vector2 Position;
        public bool Active = true;
        public bool Visible = true;
        public bool Collidable = true;
        public Scene Scene { get; private set; }
        public ComponentList Components;
        private Collider collider;

        public Entity(Vector2 position) {
            Position = position;
            Components = new ComponentList(this);
        }
        public Entity() : this(Vector2.Zero) { }

        /// <summary>
        /// Tag is a plain auto-property here. In Monocle, setting it on an entity that is in a
        /// scene also moves the entity between the scene's per-tag lists.
        /// </summary>
        public int Tag { get; set; }
        public void AddTag(int t) => Tag |= t;
        public void RemoveTag(int t) => Tag &= ~t;
        public bool TagCheck(int t) => (Tag & t) != 0;

        public float X { get => Position.X; set => Position.X = value; }
        public float Y { get => Position.Y; set => Position.Y = value; }
        public Collider Collider {
            get => collider;
            set {
                collider?.Removed();
                collider = value;
                collider?.Added(this);
            }
        }
        public float Width => collider?.Width ?? 0f;
        public float Height => collider?.Height ?? 0f;
        public float Left => collider == null ? X : Position.X + collider.Left;
        public float Right => collider == null ? X : Position.X + collider.Right;
        public float Top => collider == null ? Y : Position.Y + collider.Top;
        public float Bottom => collider == null ? Y : Position.Y + collider.Bottom;
        public Vector2 Center => new Vector2(Left + Width / 2f, Top + Height / 2f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Added(Scene scene) {
            Scene = scene;
            foreach (Component component in Components.ToArray()) component.EntityAdded(scene);
        }
        public virtual void Removed(Scene scene) {
            foreach (Component component in Components.ToArray()) component.EntityRemoved(scene);
            Scene = null;
        }
        public virtual void Awake(Scene scene) {
            foreach (Component component in Components.ToArray()) component.EntityAwake();
        }
        public virtual void SceneEnd(Scene scene) { }
        public virtual void Update() => Components.Update();
        public virtual void Render() => Components.Render();

        public void Add(Component component) => Components.Add(component);
        public void Remove(Component component) => Components.Remove(component);
        public T Get<T>() where T : Component => Components.Get<T>();
        public void RemoveSelf() => Scene?.Remove(this);
        public T SceneAs<T>() where T : Scene => Scene as T;

        public bool CollideCheck(Entity other) => Collide.Check(this, other);
        public T CollideFirst<T>() where T : Entity => (T) Scene.Tracker.GetEntities<T>().FirstOrDefault(e => Collide.Check(this, e));
        public List<Entity> CollideAll<T>() where T : Entity => Scene.Tracker.GetEntities<T>().Where(e => Collide.Check(this, e)).ToList();

        public IEnumerator<Component> GetEnumerator() => Components.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ComponentList : IEnumerable<Component> {
        public Entity Entity;
        private List<Component> components = new List<Component>();
        internal ComponentList(Entity entity) { Entity = entity; }

        public void Add(Component component) {
            if (components.Contains(component)) return;
            components.Add(component);
            component.Added(Entity);
            if (Entity.Scene != null) Entity.Scene.Tracker.ComponentAdded(component);
        }
        public void Remove(Component component) {
            if (!components.Remove(component)) return;
            if (Entity.Scene != null) Entity.Scene.Tracker.ComponentRemoved(component);
            component.Removed(Entity);
        }
        public T Get<T>() where T : Component => components.OfType<T>().FirstOrDefault();
        internal void Update() {
            foreach (Component component in components.ToArray()) if (component.Active && component.Entity == Entity) component.Update();
        }
        internal void Render() {
            foreach (Component component in components.ToArray()) if (component.Visible) component.Render();
        }
        public IEnumerator<Component> GetEnumerator() => components.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Component {
        public bool Active;
        public bool Visible;
        public Entity Entity { get; private set; }
        public Scene Scene => Entity?.Scene;

        public Component(bool active, bool visible) {
            Active = active;
            Visible = visible;
        }
        public virtual void Added(Entity entity) {
            Entity = entity;
        }
        public virtual void Removed(Entity entity) {
            Entity = null;
        }
        public virtual void EntityAdded(Scene scene) => scene.Tracker.ComponentAdded(this);
        public virtual void EntityRemoved(Scene scene) => scene.Tracker.ComponentRemoved(this);
        public virtual void EntityAwake() { }
        public virtual void Update() { }
        public virtual void Render() { }
        public void RemoveSelf() => Entity?.Remove(this);
    }

    public class GraphicsComponent : Component {
        public Vector2 Position;
        public Vector2 Scale = Vector2.One;
        public Color Color = Color.White;
        public GraphicsComponent(bool active) : base(active, true) { }
    }

    public class Coroutine : Component {
        public bool RemoveOnComplete;
        public bool UseRawDeltaTime;
        public bool Finished { get; private set; }
        private Stack<IEnumerator> enumerators = new Stack<IEnumerator>();
        private float waitTimer;

        public Coroutine(IEnumerator functionCall, bool removeOnComplete = true) : base(true, false) {
            enumerators.Push(functionCall);
            RemoveOnComplete = removeOnComplete;
        }

        public override void Update() {
            if (waitTimer > 0) {
                waitTimer -= UseRawDeltaTime ? Engine.RawDeltaTime : Engine.DeltaTime;
                return;
            }
            // Monocle advances a coroutine by a single step per frame. There, a nested routine
            // that was just pushed first runs on the next frame, and a finished one resumes its
            // parent on the next frame. This loop does both within the same frame, so a chain of
            // nested routines can run several steps in one Update.
            while (enumerators.Count > 0) {
                IEnumerator now = enumerators.Peek();
                if (now.MoveNext()) {
                    if (now.Current is IEnumerator nested) {
                        enumerators.Push(nested);
                        continue;
                    }
                    // Only a float yield starts a wait here, and any other value just ends the
                    // frame's step. Monocle also treats an int yield as a wait of that many
                    // seconds.
                    if (now.Current is float wait) waitTimer = wait;
                    return;
                }
                enumerators.Pop();
                if (enumerators.Count == 0) break;
            }
            Finished = true;
            Active = false;
            if (RemoveOnComplete) RemoveSelf();
        }
    }

    /// <summary>Runs its inner routine's first step in the same frame it starts.</summary>
    public class SwapImmediately : IEnumerator {
        public IEnumerator Inner;
        public SwapImmediately(IEnumerator inner) { Inner = inner; }
        public object Current => Inner.Current;
        public bool MoveNext() => Inner.MoveNext();
        public void Reset() { }
    }

    public class Tracker {
        public static Dictionary<Type, List<Type>> TrackedEntityTypes = new Dictionary<Type, List<Type>>();
        public static Dictionary<Type, List<Type>> TrackedComponentTypes = new Dictionary<Type, List<Type>>();
        public static HashSet<Type> StoredEntityTypes = new HashSet<Type>();
        public static HashSet<Type> StoredComponentTypes = new HashSet<Type>();

        public Dictionary<Type, List<Entity>> Entities = new Dictionary<Type, List<Entity>>();
        public Dictionary<Type, List<Component>> Components = new Dictionary<Type, List<Component>>();

        /// <summary>Reads [Tracked] from every loaded assembly, as the engine does at start.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Initialize() {
            TrackedEntityTypes.Clear();
            TrackedComponentTypes.Clear();
            StoredEntityTypes.Clear();
            StoredComponentTypes.Clear();
            Type[] types = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => Celeste.Mod.Extensions.GetTypesSafe(a)).ToArray();
            foreach (Type type in types) {
                if (type.GetCustomAttribute<Tracked>(false) is not Tracked tracked) continue;
                bool entity = typeof(Entity).IsAssignableFrom(type);
                if (!entity && !typeof(Component).IsAssignableFrom(type)) continue;
                Dictionary<Type, List<Type>> tracking = entity ? TrackedEntityTypes : TrackedComponentTypes;
                (entity ? StoredEntityTypes : StoredComponentTypes).Add(type);
                foreach (Type sub in types.Where(t => !t.IsAbstract && (t == type || (tracked.Inherited && type.IsAssignableFrom(t))))) {
                    if (!tracking.ContainsKey(sub)) tracking[sub] = new List<Type>();
                    tracking[sub].Add(type);
                }
            }
        }

        private List<Entity> EntityList(Type type) {
            if (!Entities.TryGetValue(type, out List<Entity> list)) {
                if (!StoredEntityTypes.Contains(type)) throw new Exception("Provided Entity type is not marked with the Tracked attribute!");
                Entities[type] = list = new List<Entity>();
            }
            return list;
        }
        private List<Component> ComponentList(Type type) {
            if (!Components.TryGetValue(type, out List<Component> list)) {
                if (!StoredComponentTypes.Contains(type)) throw new Exception("Provided Component type is not marked with the Tracked attribute!");
                Components[type] = list = new List<Component>();
            }
            return list;
        }

        public List<Entity> GetEntities<T>() where T : Entity => EntityList(typeof(T));
        public T GetEntity<T>() where T : Entity => (T) EntityList(typeof(T)).FirstOrDefault();
        public List<Component> GetComponents<T>() where T : Component => ComponentList(typeof(T));
        public List<Component> GetComponentsCopy<T>() where T : Component => ComponentList(typeof(T)).ToList();

        internal void EntityAdded(Entity entity) {
            if (TrackedEntityTypes.TryGetValue(entity.GetType(), out List<Type> types))
                foreach (Type type in types) EntityList(type).Add(entity);
        }
        internal void EntityRemoved(Entity entity) {
            if (TrackedEntityTypes.TryGetValue(entity.GetType(), out List<Type> types))
                foreach (Type type in types) EntityList(type).Remove(entity);
        }
        internal void ComponentAdded(Component component) {
            if (TrackedComponentTypes.TryGetValue(component.GetType(), out List<Type> types))
                foreach (Type type in types) if (!ComponentList(type).Contains(component)) ComponentList(type).Add(component);
        }
        internal void ComponentRemoved(Component component) {
            if (TrackedComponentTypes.TryGetValue(component.GetType(), out List<Type> types))
                foreach (Type type in types) ComponentList(type).Remove(component);
        }
    }

    public abstract class Collider {
        public Vector2 Position;
        public Entity Entity { get; private set; }
        internal virtual void Added(Entity entity) => Entity = entity;
        internal virtual void Removed() => Entity = null;

        public abstract float Width { get; set; }
        public abstract float Height { get; set; }
        public abstract float Top { get; set; }
        public abstract float Bottom { get; set; }
        public abstract float Left { get; set; }
        public abstract float Right { get; set; }
        public abstract Collider Clone();
        public abstract void Render(Camera camera, Color color);

        public Vector2 AbsolutePosition => Entity == null ? Position : Entity.Position + Position;
        public float AbsoluteLeft => Entity == null ? Left : Entity.Position.X + Left;
        public float AbsoluteTop => Entity == null ? Top : Entity.Position.Y + Top;
        public float AbsoluteRight => Entity == null ? Right : Entity.Position.X + Right;
        public float AbsoluteBottom => Entity == null ? Bottom : Entity.Position.Y + Bottom;

        public bool Collide(Entity entity) => Collide(entity.Collider);

        /// <summary>Dispatch on the other collider's kind; the mod hooks it for its own kinds.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Collide(Collider collider) {
            switch (collider) {
                case Hitbox hitbox: return Collide(hitbox);
                case Circle circle: return Collide(circle);
                case ColliderList list: return Collide(list);
                case Grid grid: return Collide(grid);
            }
            throw new Exception("Collisions against the collider type are not implemented!");
        }
        public abstract bool Collide(Vector2 point);
        public abstract bool Collide(Rectangle rect);
        public abstract bool Collide(Vector2 from, Vector2 to);
        public abstract bool Collide(Hitbox hitbox);
        public abstract bool Collide(Grid grid);
        public abstract bool Collide(Circle circle);
        public abstract bool Collide(ColliderList list);
    }

    public class Hitbox : Collider {
        private float width, height;
        public Hitbox(float width, float height, float x = 0, float y = 0) {
            this.width = width;
            this.height = height;
            Position = new Vector2(x, y);
        }
        public override float Width { get => width; set => width = value; }
        public override float Height { get => height; set => height = value; }
        public override float Left { get => Position.X; set => Position.X = value; }
        public override float Top { get => Position.Y; set => Position.Y = value; }
        public override float Right { get => Position.X + width; set => Position.X = value - width; }
        public override float Bottom { get => Position.Y + height; set => Position.Y = value - height; }
        public override Collider Clone() => new Hitbox(width, height, Position.X, Position.Y);
        public override void Render(Camera camera, Color color) { }

        public bool Intersects(float x, float y, float w, float h) => AbsoluteRight > x && AbsoluteBottom > y && AbsoluteLeft < x + w && AbsoluteTop < y + h;
        public override bool Collide(Vector2 point) => Monocle.Collide.RectToPoint(AbsoluteLeft, AbsoluteTop, width, height, point);
        public override bool Collide(Rectangle rect) => Intersects(rect.X, rect.Y, rect.Width, rect.Height);
        public override bool Collide(Vector2 from, Vector2 to) => Monocle.Collide.RectToLine(AbsoluteLeft, AbsoluteTop, width, height, from, to);
        public override bool Collide(Hitbox hitbox) => Intersects(hitbox.AbsoluteLeft, hitbox.AbsoluteTop, hitbox.Width, hitbox.Height);
        public override bool Collide(Grid grid) => grid.Collide(this);
        public override bool Collide(Circle circle) => Monocle.Collide.RectToCircle(AbsoluteLeft, AbsoluteTop, width, height, circle.AbsolutePosition, circle.Radius);
        public override bool Collide(ColliderList list) => list.Collide(this);
    }

    public class Circle : Collider {
        public float Radius;
        public Circle(float radius, float x = 0, float y = 0) {
            Radius = radius;
            Position = new Vector2(x, y);
        }
        public override float Width { get => Radius * 2; set => Radius = value / 2; }
        public override float Height { get => Radius * 2; set => Radius = value / 2; }
        public override float Left { get => Position.X - Radius; set => Position.X = value + Radius; }
        public override float Top { get => Position.Y - Radius; set => Position.Y = value + Radius; }
        public override float Right { get => Position.X + Radius; set => Position.X = value - Radius; }
        public override float Bottom { get => Position.Y + Radius; set => Position.Y = value - Radius; }
        public override Collider Clone() => new Circle(Radius, Position.X, Position.Y);
        public override void Render(Camera camera, Color color) { }

        public override bool Collide(Vector2 point) => Monocle.Collide.CircleToPoint(AbsolutePosition, Radius, point);
        public override bool Collide(Rectangle rect) => Monocle.Collide.RectToCircle(rect.X, rect.Y, rect.Width, rect.Height, AbsolutePosition, Radius);
        public override bool Collide(Vector2 from, Vector2 to) => Monocle.Collide.CircleToLine(AbsolutePosition, Radius, from, to);
        public override bool Collide(Hitbox hitbox) => hitbox.Collide(this);
        public override bool Collide(Grid grid) => grid.Collide(this);
        public override bool Collide(Circle circle) => Vector2.DistanceSquared(AbsolutePosition, circle.AbsolutePosition) < (Radius + circle.Radius) * (Radius + circle.Radius);
        public override bool Collide(ColliderList list) => list.Collide(this);
    }

    public class ColliderList : Collider {
        public Collider[] colliders;
        public ColliderList(params Collider[] colliders) { this.colliders = colliders; }
        internal override void Added(Entity entity) {
            base.Added(entity);
            foreach (Collider c in colliders) c.Added(entity);
        }
        public override float Width { get => Right - Left; set => throw new NotImplementedException(); }
        public override float Height { get => Bottom - Top; set => throw new NotImplementedException(); }
        public override float Left { get => colliders.Min(c => c.Left); set => throw new NotImplementedException(); }
        public override float Top { get => colliders.Min(c => c.Top); set => throw new NotImplementedException(); }
        public override float Right { get => colliders.Max(c => c.Right); set => throw new NotImplementedException(); }
        public override float Bottom { get => colliders.Max(c => c.Bottom); set => throw new NotImplementedException(); }
        public override Collider Clone() => new ColliderList(colliders.Select(c => c.Clone()).ToArray());
        public override void Render(Camera camera, Color color) { }

        public override bool Collide(Vector2 point) => colliders.Any(c => c.Collide(point));
        public override bool Collide(Rectangle rect) => colliders.Any(c => c.Collide(rect));
        public override bool Collide(Vector2 from, Vector2 to) => colliders.Any(c => c.Collide(from, to));
        public override bool Collide(Hitbox hitbox) => colliders.Any(c => c.Collide(hitbox));
        public override bool Collide(Grid grid) => colliders.Any(c => c.Collide(grid));
        public override bool Collide(Circle circle) => colliders.Any(c => c.Collide(circle));
        public override bool Collide(ColliderList list) => colliders.Any(c => c.Collide(list));
    }

    /// <summary>Solid tile grid; the stand-in maps have no tiles, so it collides with nothing.</summary>
    public class Grid : Collider {
        public override float Width { get => 0; set { } }
        public override float Height { get => 0; set { } }
        public override float Left { get => Position.X; set => Position.X = value; }
        public override float Top { get => Position.Y; set => Position.Y = value; }
        public override float Right { get => Position.X; set => Position.X = value; }
        public override float Bottom { get => Position.Y; set => Position.Y = value; }
        public override Collider Clone() => new Grid();
        public override void Render(Camera camera, Color color) { }
        public override bool Collide(Vector2 point) => false;
        public override bool Collide(Rectangle rect) => false;
        public override bool Collide(Vector2 from, Vector2 to) => false;
        public override bool Collide(Hitbox hitbox) => false;
        public override bool Collide(Grid grid) => false;
        public override bool Collide(Circle circle) => false;
        public override bool Collide(ColliderList list) => false;
    }

    public static class Collide {
        public static bool Check(Entity a, Entity b) =>
            a != b && b.Collidable && a.Collider != null && b.Collider != null && a.Collider.Collide(b.Collider);

        public static bool RectToPoint(float rX, float rY, float rW, float rH, Vector2 point) =>
            point.X >= rX && point.Y >= rY && point.X < rX + rW && point.Y < rY + rH;

        public static bool RectToCircle(float rX, float rY, float rW, float rH, Vector2 cPosition, float cRadius) {
            Vector2 closest = new Vector2(MathHelper.Clamp(cPosition.X, rX, rX + rW), MathHelper.Clamp(cPosition.Y, rY, rY + rH));
            return Vector2.DistanceSquared(closest, cPosition) < cRadius * cRadius;
        }

        public static bool CircleToPoint(Vector2 cPosition, float cRadius, Vector2 point) => Vector2.DistanceSquared(cPosition, point) < cRadius * cRadius;

        public static bool CircleToLine(Vector2 cPosition, float cRadius, Vector2 lineFrom, Vector2 lineTo) {
            Vector2 line = lineTo - lineFrom;
            float t = line == Vector2.Zero ? 0 : MathHelper.Clamp(Vector2.Dot(cPosition - lineFrom, line) / line.LengthSquared(), 0, 1);
            return Vector2.DistanceSquared(lineFrom + line * t, cPosition) < cRadius * cRadius;
        }

        public static bool LineCheck(Vector2 a1, Vector2 a2, Vector2 b1, Vector2 b2) {
            Vector2 b = a2 - a1, d = b2 - b1;
            float cross = b.X * d.Y - b.Y * d.X;
            if (cross == 0) return false;
            Vector2 c = b1 - a1;
            float t = (c.X * d.Y - c.Y * d.X) / cross;
            float u = (c.X * b.Y - c.Y * b.X) / cross;
            return t >= 0 && t <= 1 && u >= 0 && u <= 1;
        }

        public static bool RectToLine(float rX, float rY, float rW, float rH, Vector2 lineFrom, Vector2 lineTo) {
            if (RectToPoint(rX, rY, rW, rH, lineFrom) || RectToPoint(rX, rY, rW, rH, lineTo)) return true;
            Vector2 tl = new Vector2(rX, rY), tr = new Vector2(rX + rW, rY), bl = new Vector2(rX, rY + rH), br = new Vector2(rX + rW, rY + rH);
            return LineCheck(lineFrom, lineTo, tl, tr) || LineCheck(lineFrom, lineTo, tr, br) || LineCheck(lineFrom, lineTo, br, bl) || LineCheck(lineFrom, lineTo, bl, tl);
        }
    }

    public class Camera {
        public Vector2 Position;
        public float Left => Position.X;
        public float Top => Position.Y;
        public float Right => Position.X + 320f;
        public float Bottom => Position.Y + 180f;
    }

    public static class Calc {
        public static Random Random = new Random();

        public static float Approach(float val, float target, float maxMove) =>
            val <= target ? Math.Min(val + maxMove, target) : Math.Max(val - maxMove, target);

        public static Vector2 SafeNormalize(this Vector2 vec, Vector2 ifZero, float length) =>
            vec == Vector2.Zero ? ifZero * length : Vector2.Normalize(vec) * length;

        public static Vector2 ClosestTo(this List<Vector2> list, Vector2 to) {
            Vector2 best = list[0];
            foreach (Vector2 v in list) if (Vector2.DistanceSquared(v, to) < Vector2.DistanceSquared(best, to)) best = v;
            return best;
        }

        public static Vector2 Abs(this Vector2 val) => new Vector2(Math.Abs(val.X), Math.Abs(val.Y));

        public static byte HexToByte(char c) => (byte) "0123456789ABCDEF".IndexOf(char.ToUpper(c));

        public static float NextFloat(this Random random) => (float) random.NextDouble();
    }

    public static class Ease {
        public static float CubeIn(float t) => t * t * t;
        public static float CubeOut(float t) => 1f - CubeIn(1f - t);
    }

    public abstract class Renderer {
        public bool Visible = true;
        public virtual void Update(Scene scene) { }
        public virtual void BeforeRender(Scene scene) { }
        public virtual void Render(Scene scene) { }
        public virtual void AfterRender(Scene scene) { }
    }

    public class BeforeRenderHook : Component {
        public Action Callback;
        public BeforeRenderHook(Action callback) : base(false, true) { Callback = callback; }
    }

    /// <summary>An image: the stand-in reads only its size, drawing nothing.</summary>
    public class MTexture {
        public int Width, Height;
        public MTexture(int width, int height) {
            Width = width;
            Height = height;
        }
        public void Draw(Vector2 position) { }
    }

    public class Atlas {
        private readonly string root;
        private readonly Dictionary<string, MTexture> textures = new Dictionary<string, MTexture>();
        public Atlas(string root) { this.root = root; }
        /// <summary>Reads the PNG header of Graphics/Atlases/{root}/{path}.png in the content folders.</summary>
        public MTexture this[string path] {
            get {
                if (textures.TryGetValue(path, out MTexture texture)) return texture;
                foreach (string dir in Celeste.Mod.Everest.Content.Roots) {
                    string file = System.IO.Path.Combine(dir, "Graphics", "Atlases", root, path + ".png");
                    if (!System.IO.File.Exists(file)) continue;
                    byte[] head = new byte[24];
                    using (System.IO.FileStream stream = System.IO.File.OpenRead(file)) stream.ReadExactly(head, 0, 24);
                    int BigEndian(int at) => (head[at] << 24) | (head[at + 1] << 16) | (head[at + 2] << 8) | head[at + 3];
                    return textures[path] = new MTexture(BigEndian(16), BigEndian(20));
                }
                throw new System.IO.FileNotFoundException($"No texture {root}/{path}");
            }
        }
    }

    public class VirtualRenderTarget : IDisposable {
        public int Width, Height;
        public VirtualRenderTarget(int width, int height) {
            Width = width;
            Height = height;
        }
        public Rectangle Bounds => new Rectangle(0, 0, Width, Height);
        public void Dispose() { }
    }

    public static class VirtualContent {
        public static VirtualRenderTarget CreateRenderTarget(string name, int width, int height) => new VirtualRenderTarget(width, height);
    }

    public class SpriteBatchStandIn {
        public void Begin() { }
        public void End() { }
        public void Draw(VirtualRenderTarget texture, Vector2 position, Rectangle? source, Color color, float rotation, Vector2 origin, float scale, Microsoft.Xna.Framework.Graphics.SpriteEffects effects, float depth) { }
    }

    public static class Draw {
        public static readonly SpriteBatchStandIn SpriteBatch = new SpriteBatchStandIn();
        public static void Line(Vector2 start, Vector2 end, Color color) { }
    }

    public class PixelFontSize {
        public float Size;
        public int LineHeight;
        /// <summary>
        /// Widths here are fixed fractions of LineHeight, a third for a space and a half for any
        /// other character. Monocle measures from the font's per-character advance data instead.
        /// </summary>
        public float Measure(char c) => c == ' ' ? LineHeight / 3f : LineHeight / 2f;
    }

    public class PixelFont {
        public List<PixelFontSize> Sizes = new List<PixelFontSize>();
        public PixelFontSize Get(float size) => Sizes.OrderBy(s => Math.Abs(s.Size - size)).First();
    }
}
