using Celeste.Mod;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using Celeste;

namespace Bitsbolts {
    // collection of miscellaneous extension methods/utilities
    internal static class Util {
        static Util() {
            // False when there is no entry assembly or it has no TargetFrameworkAttribute.
            IsCore = Assembly.GetEntryAssembly()?.GetCustomAttribute<TargetFrameworkAttribute>()?.FrameworkName.StartsWith(".NETCore") ?? false;
            IsFNA = Everest.Flags.IsFNA;
        }

        /// <summary>
        /// Identifies whether the running .NET runtime is .NET Core.
        /// </summary>
        internal static bool IsCore;
        /// <summary>
        /// Identifies whether the game is running on FNA.
        /// </summary>
        internal static bool IsFNA;

        /// <summary>
        /// Returns the given dialog key, or returns the key itself if the key is not defined.
        /// </summary>
        internal static string DialogOrKey(this string key, Language lang = null) => key.DialogCleanOrNull(lang) ?? key;
        /// <summary>
        /// Returns the given dialog key raw, or returns the key itself if the key is not defined.
        /// </summary>
        internal static string DialogRawOrKey(this string key, Language lang = null) => Dialog.Has(key, lang) ? Dialog.Get(key, lang) : key;
        /// <summary>
        /// Returns the given dialog key raw but the format strings are replaced, or returns the key itself if the key is not defined.
        /// Useful if you want to break manually instead of waiting for text to render.
        /// </summary>
        internal static string DialogNlOrKey(this string key, Language lang = null) => key.DialogRawOrKey(lang).Replace("{break}", "{n}");
        /// <summary>
        /// Formats the dialog text of the given key with the arguments (as used in <see cref="String.Format(string,object[])"/>). Only numbered
        /// format specifiers such as {0} are substituted; other braced text, such as the language file's {n}, is kept as it is.
        /// </summary>
        internal static string DialogFormat(this string key, params object[] args) {
            // Doubles the braces of any group that is not purely digits, so String.Format prints
            // it literally. "{0} at {n}" becomes "{0} at {{n}}". Groups such as {0:x2} or {0,5}
            // mix digits with other text, so they are also kept literal rather than formatted.
            var format = Regex.Replace(key.DialogRawOrKey(), @"\{([^\d\{\}]+|(?:[^\{\}]*[^\d\{\}]+\d[^\{\}]*)|(?:[^\{\}]*\d[^\d\{\}]+[^\{\}]*))\}", "{{$1}}");
            return format.FormatWith(args);
        }
        /// <summary>
        /// Same as <see cref="DialogFormat(string, object[])"/>, except that it is effectively the same as calling <see cref="DialogNlOrKey(string, Language)"/> first,
        /// breaking based on new lines rather than waiting for text to render.
        /// </summary>
        internal static string DialogNlFormat(this string key, params object[] args) => key.DialogFormat(args).Replace("{break}", "{n}");

        /// <summary>
        /// Removes any format specifiers in the string and breaks it so it is flat, plain text.
        /// </summary>
        internal static string FormatPlain(this string format) {
            // The line-break tags must become newlines before the strip below, or they would be
            // deleted with the other tags.
            string text = format.Replace("{break}", "\n").Replace("{n}", "\n");
            return Regex.Replace(text, @"\{[^\}]*\}", string.Empty);
        }
        /// <summary>
        /// Formats a string with the given format specifier and arguments, or returns the original given string if the format is invalid.
        /// </summary>
        internal static string FormatWith(this string format, params object[] args) {
            // On a FormatException the string comes back unformatted and logged, so a bad line
            // shows as text instead of crashing.
            try {
                return String.Format(format, args);
            } catch (FormatException) {
                Logger.Log(LogLevel.Error, "Bitsbolts.Util.FormatWith", $"Formatting string {format} failed with args: {String.Join(", ", args)}");
                return format;
            }
        }

        internal static T Clamp<T>(this T val, T min, T max) where T : IComparable<T> {
            // min is tested first, so when min exceeds max a value below min still returns min.
            if (val.CompareTo(min) < 0) return min;
            else if (val.CompareTo(max) > 0) return max;
            return val;
        }

        /// <summary>
        /// Converts a color in hexadecimal (RGB or RGBA) into a <see cref="Microsoft.Xna.Framework.Color"/>.
        /// </summary>
        /// <param name="hex">A string with 6-8 characters representing the color in hexadecimal, with an optional prepended '#'</param>
        /// <returns>The <see cref="Microsoft.Xna.Framework.Color"/> of the same color as the hexadecimal string</returns>
        internal static Color HexToColor(this string hex) {
            hex = hex.TrimStart('#');
            // Checked after trimming '#', so "#12345" throws.
            if (hex.Length < 6) throw new IndexOutOfRangeException("Hex colors must contain at least 6 characters.");

            float r = ((Calc.HexToByte(hex[0]) * 16) + Calc.HexToByte(hex[1])) / 255.0f;
            float g = ((Calc.HexToByte(hex[2]) * 16) + Calc.HexToByte(hex[3])) / 255.0f;
            float b = ((Calc.HexToByte(hex[4]) * 16) + Calc.HexToByte(hex[5])) / 255.0f;
            // Lengths 6 and 7 give an opaque colour. Characters past the eighth are never read.
            if (hex.Length < 8) {
                return new Color(r, g, b);
            } else { // alpha
                float a = ((Calc.HexToByte(hex[6]) * 16) + Calc.HexToByte(hex[7])) / 255.0f;
                // Multiplying scales every channel, so the result is premultiplied. "#FF000080"
                // gives a = 128/255, so R = 128 and A = 128.
                return new Color(r, g, b) * a;
            }
        }

        /// <summary>
        /// Converts a color into a hexadecimal string with RGBA channels.
        /// </summary>
        /// <param name="color">The <see cref="Microsoft.Xna.Framework.Color"/> which will be converted to a string</param>
        /// <returns>A string representing the given color in hexadecimal (format #RRGGBBAA)</returns>
        internal static string ToHexAlpha(this Color color) {
            // Always nine characters in lowercase hex. The channels are written as stored.
            return $"#{color.R:x2}{color.G:x2}{color.B:x2}{color.A:x2}";
        }

        /// <summary>
        /// Creates a <see cref="Hitbox"/> that spans the area represented by two corners
        /// </summary>
        /// <param name="vec1">First corner vector</param>
        /// <param name="vec2">Second corner vector</param>
        internal static Hitbox HitboxFromCorners(Vector2 vec1, Vector2 vec2) {
            float x = Math.Min(vec1.X, vec2.X);
            float y = Math.Min(vec1.Y, vec2.Y);
            float x2 = Math.Max(vec1.X, vec2.X);
            float y2 = Math.Max(vec1.Y, vec2.Y);
            // Hitbox takes width and height before position. Corners (10,20) and (4,30) give x 4,
            // y 20, w 6, h 10.
            return new Hitbox(x2 - x, y2 - y, x, y);
        }
        /// <summary>
        /// Gets the rectangle (x, y, width, height) formed from two corners.
        /// </summary>
        internal static (float x, float y, float w, float h) RectFromCorners(Vector2 vec1, Vector2 vec2) {
            float x = Math.Min(vec1.X, vec2.X);
            float y = Math.Min(vec1.Y, vec2.Y);
            float x2 = Math.Max(vec1.X, vec2.X);
            float y2 = Math.Max(vec1.Y, vec2.Y);
            return (x, y, x2 - x, y2 - y);
        }
        /// <summary>
        /// Creates a <see cref="Microsoft.Xna.Framework.Rectangle"/> that spans the area represented by two corners
        /// </summary>
        /// <param name="vec1">First corner vector</param>
        /// <param name="vec2">Second corner vector</param>
        internal static Rectangle RectangleFromCorners(Vector2 vec1, Vector2 vec2) {
            var (x, y, w, h) = RectFromCorners(vec1, vec2);
            // Each value is truncated on its own, so (1.5, 0, 2.9, 0) becomes (1, 0, 2, 0).
            return new Rectangle((int) x, (int) y, (int) w, (int) h);
        }
        
        /// <summary>
        /// Normalizes a rectangle such that its width and height are both non-negative.
        /// </summary>
        internal static (float x, float y, float w, float h) NormalizeRect(float x, float y, float w, float h) {
            // (10, 0, -4, 5) becomes (6, 0, 4, 5).
            if (w < 0) {
                x += w;
                w *= -1;
            }
            if (h < 0) {
                y += h;
                h *= -1;
            }
            return (x, y, w, h);
        }

        internal static Vector2 Perpendicular(this Vector2 vec) {
            // A quarter turn of the vector: (1,0) gives (0,-1). A zero vector normalizes to NaN
            // components.
            return Vector2.Normalize(new Vector2(vec.Y, -vec.X));
        }
        
        /// <summary>
        /// Outputs the vector projection of a vector onto another.
        /// </summary>
        /// <param name="target">Vector projecting <paramref name="projectee"/> onto.</param>
        /// <param name="projectee">Vector to project onto <paramref name="target"/>.</param>
        /// <returns>Vector projection of <paramref name="projectee"/> onto <paramref name="target"/>.</returns>
        internal static Vector2 Project(Vector2 target, Vector2 projectee) {
            // x • a = |x| |a| cos theta
            // K = x • a / |a|
            // x • y = |x| |y| cos 0 = |x| |y|
            // K = |x| (|a| / |a|) = |x|
            // x.nrm = x / |x| => x = |x| x.nrm
            // K x.nrm
            Vector2 unit = Vector2.Normalize(target);
            // Target (2,0) and projectee (3,4) give (3,0). A zero target normalizes to NaN.
            return Vector2.Multiply(unit, Vector2.Dot(projectee, unit));
        }
        
        /// <summary>
        /// Determines whether a <see cref="Microsoft.Xna.Framework.Rectangle"/> contains the given <see cref="Vector2"/>.
        /// </summary>
        /// <param name="rect">The rectangle which would potentially contain the vector.</param>
        /// <param name="vec">The vector which lie within the rectangle.</param>
        /// <returns>Whether the rectangle contains the given vector.</returns>
        internal static bool Contains(this Rectangle rect, Vector2 vec) {
            // Convert.ToInt32 rounds half to even, so 2.5 becomes 2 and 3.5 becomes 4. The
            // rectangle's right and bottom edges are not inside.
            return rect.Contains(new Point(Convert.ToInt32(vec.X), Convert.ToInt32(vec.Y)));
        }
    }
}
