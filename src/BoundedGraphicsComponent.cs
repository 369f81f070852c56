/*
 * Extends GraphicsComponent with a stored Size, so Position and Size together describe an
 * axis-aligned box from which width, height, center and a collision Hitbox are derived on each
 * read.
 */
using Monocle;
using Microsoft.Xna.Framework;

namespace Bitsbolts {
    public class BoundedGraphicsComponent : GraphicsComponent {
        public BoundedGraphicsComponent(bool active) : this(Vector2.Zero, Vector2.Zero, active) { }
        public BoundedGraphicsComponent(Vector2 position, Vector2 size, bool active) : base(active) {
            Position = position;
            Size = size;
        }

        public Vector2 Size { get; set; }
        public float Height {
            get { return Size.Y; }
            set { Size = new Vector2(Size.X, value); }
        }
        public float Width {
            get { return Size.X; }
            set { Size = new Vector2(value, Size.Y); }
        }
        /// <summary>
        /// Worked example: Position (10,20) and Size (8,4) give a center of (14,22).
        /// </summary>
        public Vector2 Center { get { return Position + (Size / 2); } private set { } }

        /// <summary>
        /// A new Hitbox is built on each access, so one taken earlier does not follow later changes
        /// to Position or Size.
        /// </summary>
        public Hitbox Hitbox { get { return new Hitbox(Width, Height, Position.X, Position.Y); } }
    }
}
