/*
 * Implements a polygon-shaped Monocle collider whose vertices are stored relative to its position.
 * A bounding box computed from those vertices backs the size and edge properties and serves as a
 * fast rejection test. Each collision query passes that box test, then moves the other shape into
 * the polygon's local space and hands the exact test to CollideExt. A hook on
 * Collider.Collide(Collider) is added on load and removed on unload. It sends pairs of a Polygon
 * with a Hitbox, Circle, Polygon or ColliderList, in either order, to these overloads, and all
 * other pairs go to the original method.
 */
using Celeste;
using Microsoft.Xna.Framework;
using MonoMod;
using Monocle;
using System;
using System.Linq;
using static Bitsbolts.Util;

namespace Bitsbolts
{
    class Polygon : Collider
    {
        /// <summary>
        /// Vertices in order, relative to Position; consecutive entries and the last-to-first pair
        /// form the edges.
        /// </summary>
        Vector2[] points;
        /// <summary>
        /// While true, precompute recalculates localMin and localMax; it is cleared after one pass.
        /// </summary>
        bool dirty = true;
        /// <summary>
        /// Axis-aligned bounding corners of the vertices in local space.
        /// </summary>
        Vector2 localMin, localMax;

        /// <summary>
        /// The array is kept, not copied, and must hold at least one point because precompute reads
        /// points[0].
        /// </summary>
        public Polygon(Vector2[] points)
        {
            this.points = points;
            precompute();
        }

        [OnLoad]
        static void Load()
        {
            // Every Collide(Collider) call in the game now passes through OnColliderCollide.
            On.Monocle.Collider.Collide_Collider += OnColliderCollide;
        }

        [OnUnload]
        static void Unload()
        {
            On.Monocle.Collider.Collide_Collider -= OnColliderCollide;
        }

        /// <summary>
        /// Shifts a copy of this polygon's points by the given offset.
        /// </summary>
        /// <param name="offset">Vector to offset the points by</param>
        /// <returns>Array of shifted points</returns>
        Vector2[] shiftPoints(Vector2 offset)
        {
            // Cloning leaves the stored vertices untouched for the caller's comparison.
            Vector2[] cpoints = (Vector2[]) points.Clone();
            for (int i = 0; i < cpoints.Length; i++)
                cpoints[i] += offset;
            return cpoints;
        }

        /// <summary>
        /// Update values that require calculations.
        /// </summary>
        void precompute()
        {
            if (!dirty)
                return;

            // Seeding both corners with the first vertex makes the loop only widen them; for
            // (0,0),(4,-2),(1,3) the result is min (0,-2), max (4,3).
            localMin = points[0];
            localMax = points[0];

            for (int i = 0; i < points.Length; i++)
            {
                Vector2 p = points[i];
                if (p.X < localMin.X)
                    localMin.X = p.X;
                if (p.Y < localMin.Y)
                    localMin.Y = p.Y;
                if (localMax.X < p.X)
                    localMax.X = p.X;
                if (localMax.Y < p.Y)
                    localMax.Y = p.Y;
            }

            dirty = false;
        }

        public override float Width
        {
            set => throw new NotImplementedException();
            // With the example bounds above, Width is 4 and Height is 5.
            get => localMax.X - localMin.X;
        }

        public override float Height
        {
            set => throw new NotImplementedException();
            get => localMax.Y - localMin.Y;
        }

        public override float Top
        {
            set => throw new NotImplementedException();
            // Edges use Position, not AbsolutePosition, so they are relative to the owning entity
            // like other Monocle colliders.
            get => Position.Y + localMin.Y;
        }

        public override float Left
        {
            set => throw new NotImplementedException();
            get => Position.X + localMin.X;
        }

        public override float Bottom
        {
            set => throw new NotImplementedException();
            get => Position.Y + localMax.Y;
        }

        public override float Right
        {
            set => throw new NotImplementedException();
            get => Position.X + localMax.X;
        }

        public override Collider Clone()
        {
            // The vertex array is copied so the clone and the original do not share points.
            return new Polygon((Vector2[]) points.Clone()) { Position = Position };
        }

        public override void Render(Camera camera, Color color)
        {
            // The modulo closes the outline: with three points the last line runs from points[2]
            // back to points[0].
            for (int i = 0; i < points.Length; i++)
                Draw.Line(
                    AbsolutePosition + points[i],
                    AbsolutePosition + points[(i+1)%points.Length],
                    color
                );
        }

        public override bool Collide(Vector2 point)
        {
            // Subtracting AbsolutePosition puts the point in the same local frame as the vertices
            // and the cached bounds.
            if (!Monocle.Collide.RectToPoint(localMin.X, localMin.Y, Width, Height, point - AbsolutePosition))
                return false;

            return CollideExt.PolyToPoint(points, point - AbsolutePosition);
        }

        public override bool Collide(Rectangle rect)
        {
            // The bounds check is done in world space, while the exact test passes the rectangle's
            // corner shifted into local space.
            if (!CollideExt.RectToRect(localMin + AbsolutePosition, localMax + AbsolutePosition, new Vector2(rect.X, rect.Y), new Vector2(rect.X + rect.Width, rect.Y + rect.Height)))
                return false;

            return CollideExt.PolyToRect(points, rect.X - AbsolutePosition.X, rect.Y - AbsolutePosition.Y,
                    rect.Width, rect.Height);
        }

        public override bool Collide(Hitbox hitbox)
        {
            if (!CollideExt.RectToRect(localMin + AbsolutePosition, localMax + AbsolutePosition, hitbox.AbsolutePosition, hitbox.AbsolutePosition + new Vector2(hitbox.Width, hitbox.Height)))
                return false;

            return CollideExt.PolyToRect(points, hitbox.AbsolutePosition.X - AbsolutePosition.X, hitbox.AbsolutePosition.Y - AbsolutePosition.Y,
                    hitbox.Width, hitbox.Height);
        }

        public override bool Collide(Vector2 from, Vector2 to)
        {
            Vector2 from2 = from - AbsolutePosition;
            Vector2 to2 = to - AbsolutePosition;
            if (!Monocle.Collide.RectToLine(localMin.X, localMin.Y, Width, Height, from2, to2))
                return false;

            return CollideExt.PolyToLine(points, from2, to2);
        }

        public override bool Collide(Circle circle)
        {
            if (!CollideExt.RectToRect(localMin + AbsolutePosition, localMax + AbsolutePosition, new Vector2(circle.AbsoluteLeft, circle.AbsoluteTop), new Vector2(circle.AbsoluteRight, circle.AbsoluteBottom)))
                return false;

            return CollideExt.PolyToCircle(points, circle.AbsolutePosition - AbsolutePosition,
                    circle.Radius);
        }

        public bool Collide(Polygon polygon)
        {
            // Both bounding boxes are moved to world space for the quick rejection.
            if (!CollideExt.RectToRect(localMin + AbsolutePosition, localMax + AbsolutePosition, polygon.localMin + polygon.AbsolutePosition, polygon.localMax + polygon.AbsolutePosition))
                return false;

            // Moving this polygon's points by the difference of positions puts both shapes in the
            // other polygon's frame; this at (10,0) and other at (4,0) gives an offset of (6,0).
            Vector2[] cpoints = shiftPoints(AbsolutePosition - polygon.AbsolutePosition);
            return CollideExt.PolyToPoly(cpoints, polygon.points);
        }

        /// <summary>
        /// Any stops at the first member that hits, and an empty list yields false.
        /// </summary>
        public override bool Collide(ColliderList list)
        {
            // Tests each of the list's members against this polygon through the general dispatch.
            return list.colliders.Any(c => Collide(c));
        }

        public override bool Collide(Grid grid)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Checks the left collider first, then the right one, so a pair such as
        /// Hitbox-versus-Polygon still reaches the polygon's test.
        /// </summary>
        static bool OnColliderCollide(On.Monocle.Collider.orig_Collide_Collider orig, Collider left, Collider right)
        {
            switch (left)
            {
                case Polygon p:
                {
                    switch (right)
                    {
                        case Hitbox other:
                            return p.Collide(other);
                        case Circle other:
                            return p.Collide(other);
                        case Polygon other:
                            return p.Collide(other);
                        case ColliderList other:
                            return p.Collide(other);
                    }

                    break;
                }
                default:
                {
                    switch (right)
                    {
                        case Polygon p:
                        {
                            switch (left)
                            {
                                case Hitbox other:
                                    return p.Collide(other);
                                case Circle other:
                                    return p.Collide(other);
                                case Polygon other:
                                    return p.Collide(other);
                                case ColliderList other:
                                    return p.Collide(other);
                            }

                            break;
                        }
                    }

                    break;
                }
            }

            // Pairs not handled above, including a Polygon with a Grid, use the game's usual
            // collision code.
            return orig(left, right);
        }
    }
}
