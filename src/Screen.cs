/*
 * Exposes the engine's width and height as floats, plus fixed origin and center points.
 */
using Monocle;
using Microsoft.Xna.Framework;

namespace Bitsbolts
{
    static class Screen
    {
        internal static float Width => Engine.Width;
        internal static float Height => Engine.Height;
        internal static Vector2 Origin => new Vector2(0, 0);
        /// <summary>
        /// Halves the size, so a 320×180 engine gives (160, 90).
        /// </summary>
        internal static Vector2 Center => new Vector2(Width, Height) / 2;
    }
}
