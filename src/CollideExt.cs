/*
 * Adds collision tests that Monocle's Collide lacks: rectangle overlap by corners, and polygon
 * tests against a point, line, rectangle, circle or another polygon. Polygons are vertex arrays
 * treated as closed, with the last vertex joined back to the first. Each shape test first checks
 * every polygon edge against the other shape using Collide. It then falls back to containment
 * tests, because no edges cross when one shape lies wholly inside the other.
 */
using Microsoft.Xna.Framework;
using Monocle;
using System;

namespace Bitsbolts {
    static class CollideExt {
        /// <summary>
        /// The comparisons are strict, so boxes that only touch do not overlap; e.g. min1 (0,0),
        /// max1 (2,2) against min2 (2,0), max2 (4,2) gives false.
        /// </summary>
        internal static bool RectToRect(Vector2 min1, Vector2 max1, Vector2 min2, Vector2 max2) {
            return (min1.X < max2.X && max1.X > min2.X) && (max1.Y > min2.Y && min1.Y < max2.Y);
        }
        /// <summary>
        /// Gives the sign of the 2D cross product of the edge direction and the vector from the
        /// edge start to the point: 1 on one side, -1 on the other, and 0 when collinear.
        /// </summary>
        private static int LineParity(Vector2 lineStart, Vector2 lineEnd, Vector2 point) {
            return Math.Sign((lineEnd.X - lineStart.X) * (point.Y - lineStart.Y) - (point.X - lineStart.X) * (lineEnd.Y - lineStart.Y));
        }

        /// <summary>
        /// Winding-number test. An edge that crosses the point's X going rightward adds 1 when the
        /// point is on its positive side, and one going leftward subtracts 1 when the point is on
        /// its negative side. A non-zero total means inside. One end uses &lt;= and the other &gt;,
        /// so a crossing exactly at a vertex counts once. An empty array gives false.
        /// </summary>
        internal static bool PolyToPoint(Vector2[] poly, Vector2 point) {
            int parity = 0;
            for (int i = 0; i < poly.Length; i++) {
                var v1 = poly[i];
                var v2 = poly[(i + 1) % poly.Length];
                if (v1.X <= point.X) {
                    if (v2.X > point.X) {
                        int cross = LineParity(v1, v2, point);
                        if (cross > 0) {
                            parity++;
                        }
                    }
                } else if (v2.X <= point.X) {
                    int cross = LineParity(v1, v2, point);
                    if (cross < 0) {
                        parity--;
                    }
                }
            }
            return parity != 0;
        }

        /// <summary>
        /// Returns true when any edge crosses the segment. Otherwise it tests whether the segment's
        /// start lies inside, which catches a segment lying wholly within the polygon.
        /// </summary>
        internal static bool PolyToLine(Vector2[] poly, Vector2 lineStart, Vector2 lineEnd) {
            for (int i = 0; i < poly.Length; i++) {
                var v1 = poly[i];
                var v2 = poly[(i + 1) % poly.Length];
                if (Collide.LineCheck(v1, v2, lineStart, lineEnd)) {
                    return true;
                }
            }
            if (poly.Length > 0 && PolyToPoint(poly, lineStart)) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The rectangle is given by its top-left corner and size. After the edge checks, the
        /// rectangle's corner inside the polygon means the rectangle is enclosed, and the polygon's
        /// first vertex inside the rectangle means the polygon is enclosed. At least one vertex is
        /// needed, since poly[0] is read.
        /// </summary>
        internal static bool PolyToRect(Vector2[] poly, float x, float y, float width, float height) {
            for (int i = 0; i < poly.Length; i++) {
                var v1 = poly[i];
                var v2 = poly[(i + 1) % poly.Length];
                if (Collide.RectToLine(x, y, width, height, v1, v2)) {
                    return true;
                }
            }
            // Check if inside polygon
            if (PolyToPoint(poly, new Vector2(x, y))) {
                return true;
            }
            // Check if inside rect
            if (Collide.RectToPoint(x, y, width, height, poly[0])) {
                return true;
            }
            return false;
        }
        /// <summary>
        /// This follows the same order as PolyToRect: edges against the circle, then the center
        /// inside the polygon, then the first vertex inside the circle. That last check needs a
        /// non-empty array.
        /// </summary>
        internal static bool PolyToCircle(Vector2[] poly, Vector2 center, float radius) {
            for (int i = 0; i < poly.Length; i++) {
                Vector2 v1 = poly[i];
                Vector2 v2 = poly[(i + 1) % poly.Length];
                if (Collide.CircleToLine(center, radius, v1, v2)) {
                    return true;
                }
            }
            // Check if inside polygon
            if (PolyToPoint(poly, center)) {
                return true;
            }
            // Check if inside circle
            if (Collide.CircleToPoint(center, radius, poly[0])) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tests every edge pair, so the cost is the product of the two vertex counts. If no edges
        /// cross, either polygon's first vertex lying inside the other means one encloses the
        /// other. Both arrays need at least one vertex.
        /// </summary>
        internal static bool PolyToPoly(Vector2[] poly1, Vector2[] poly2) {
            for (int i = 0; i < poly1.Length; i++) {
                var v1 = poly1[i];
                var v2 = poly1[(i + 1) % poly1.Length];
                for (int j = 0; j < poly2.Length; j++) {
                    var w1 = poly2[j];
                    var w2 = poly2[(j + 1) % poly2.Length];
                    if (Collide.LineCheck(v1, v2, w1, w2)) {
                        return true;
                    }
                }
            }
            // Check if within each other
            if (PolyToPoint(poly1, poly2[0]) || PolyToPoint(poly2, poly1[0])) {
                return true;
            }
            return false;
        }
    }
}
