using System;
using System.Linq;
using Microsoft.Xna.Framework;
using System.Reflection;
using Monocle;
using Celeste;
using Celeste.Mod;
using System.Text.RegularExpressions;
using System.Runtime.Versioning;

namespace Bitsbolts
{
    static class Util
    {
        /// <summary>
        /// True when the running host targets .NET Core; false if the entry assembly or its
        /// attribute is missing.
        /// </summary>
        internal static bool IsCore = Assembly.GetEntryAssembly()?.GetCustomAttribute<TargetFrameworkAttribute>()?.FrameworkName.StartsWith(".NETCore") ?? false;

        internal static string DialogOrKey(this string key, Language lang = null)
        {
            return key.DialogCleanOrNull(lang) ?? key;
        }

        internal static string DialogRawOrKey(this string key, Language lang = null)
        {
            return Dialog.Has(key, lang) ? Dialog.Get(key, lang) : key;
        }

        /// <summary>
        /// Gets key's value, replacing '{break}' with '{n}'
        /// </summary>
        internal static string DialogNlOrKey(this string key, Language lang = null)
        {
            return DialogRawOrKey(key, lang).Replace("{break}", "{n}");
        }

        /// <summary>
        /// Combines the functionality of DialogOrKey and FormatWith.
        /// Formats all numbered braces, ignoring others
        /// </summary>
        internal static string DialogFormat(this string key, params object[] args)
        {
            // Var braces not close: format will keep these, not touched in the end
            return Regex.Replace(DialogRawOrKey(key), @"\{([^\d\{\}]+|(?:[^\{\}]*[^\d\{\}]+\d[^\{\}]*)|(?:[^\{\}]*\d[^\d\{\}]+[^\{\}]*))\}", @"{{$1}}")
                .FormatWith(args);
        }

        internal static string DialogNlFormat(this string key, params object[] args)
        {
            return key.DialogFormat(args).Replace("{break}", "{n}");
        }

        /// <summary>
        /// Remove any variables
        /// </summary>
        internal static string FormatPlain(this string format)
        {
            // Breaks become newlines before the general pattern removes every remaining brace
            // group.
            return Regex.Replace(
                    format
                        .Replace("{break}", "\n")
                        .Replace("{n}", "\n"),
                    @"\{[^\}]*\}",
                    string.Empty
                );
        }

        /// <summary>
        /// Formats a string, returning partially modified string upon format exception
        /// </summary>
        internal static string FormatWith(this string format, params object[] args)
        {
            try
            {
                return string.Format(format, args);
            }
            catch (FormatException)
            {
                Logger.Log(LogLevel.Error, "Bitsbolts.Util.FormatWith", $"Formatting string {format} failed with args: {string.Join(", ", args)}");
                // Returns the unformatted string so a bad dialog entry shows raw text instead of
                // crashing.
                return format;
            }
        }

        internal static T Clamp<T>(this T val, T min, T max) where T : IComparable<T>
        {
            // Assumes min <= max; otherwise min wins.
            if (val.CompareTo(min) < 0) return min;
            else if (val.CompareTo(max) > 0) return max;
            else return val;
        }

        internal static Color HexToColor(this string hex)
        {
            hex = hex.TrimStart('#');

            if (hex.Length < 6)
                throw new IndexOutOfRangeException("Hex colors must contain at least 6 characters.");

            // Each pair of hex digits forms one channel, e.g. "ff" gives 255/255 = 1.
            float r = (Calc.HexToByte(hex[0]) * 16 + Calc.HexToByte(hex[1])) / 255f,
                  g = (Calc.HexToByte(hex[2]) * 16 + Calc.HexToByte(hex[3])) / 255f,
                  b = (Calc.HexToByte(hex[4]) * 16 + Calc.HexToByte(hex[5])) / 255f,
                  a = 1;

            if (hex.Length >= 8)
                a = (Calc.HexToByte(hex[6]) * 16 + Calc.HexToByte(hex[7])) / 255f;

            // Alpha premultiplies all channels, matching how XNA colours blend.
            return new Color(r, g, b) * a;
        }

        internal static string ToHexAlpha(this Color color)
        {
            return $"#{color.R:x2}{color.G:x2}{color.B:x2}{color.A:x2}";
        }

        internal static Hitbox HitboxFromCorners(Vector2 vec1, Vector2 vec2)
        {
            // Corners may be given in any order; the box spans their min to max.
            float x1 = Math.Min(vec1.X, vec2.X), y1 = Math.Min(vec1.Y, vec2.Y), x2 = Math.Max(vec1.X, vec2.X), y2 = Math.Max(vec1.Y, vec2.Y);
            return new Hitbox(x2 - x1, y2 - y1, x1, y1);
        }

        internal static (float, float, float, float) RectFromCorners(Vector2 vec1, Vector2 vec2)
        {
            float x1 = Math.Min(vec1.X, vec2.X), y1 = Math.Min(vec1.Y, vec2.Y), x2 = Math.Max(vec1.X, vec2.X), y2 = Math.Max(vec1.Y, vec2.Y);
            return (x1, y1, x2 - x1, y2 - y1);
        }

        internal static Rectangle RectangleFromCorners(Vector2 vec1, Vector2 vec2)
        {
            (float x, float y, float width, float height) = RectFromCorners(vec1, vec2);
            // Casting truncates toward zero, so fractional corners lose their fraction.
            return new Rectangle((int) x, (int) y, (int) width, (int) height);
        }

        internal static (float, float, float, float) NormalizeRect(float x, float y, float w, float h)
        {
            // Negative sizes flip the origin, e.g. x 10, w -4 becomes x 6, w 4.
            if (w < 0)
            {
                x += w;
                w = w * -1;
            }
            if (h < 0)
            {
                y += h;
                h = h * -1;
            }

            return (x, y, w, h);
        }

        /// <summary>
        /// Returns the perpendicular on vec, normalized
        /// </summary>
        /// <param name="vec">Given vector</param>
        /// <returns>Perpendicular, normalized</returns>
        internal static Vector2 Perpendicular(this Vector2 vec)
        {
            // A zero vector normalises to NaN components.
            return Vector2.Normalize(new Vector2(vec.Y, -vec.X));
        }

        /// <summary>
        /// Move projectee onto target vector
        /// </summary>
        /// <param name="target">Vector carrier (target)</param>
        /// <param name="projectee">Movable vector (projectee)</param>
        /// <returns>Vector2 projection along Vector2 target of Vector2 projectee</returns>
        internal static Vector2 Project(Vector2 target, Vector2 projectee)
        {
            // Zero target gives NaN, as the normal is undefined.
            Vector2 normal = Vector2.Normalize(target);
            return Vector2.Multiply(normal, Vector2.Dot(projectee, normal));
        }

        internal static bool Contains(this Rectangle rect, Vector2 vec)
        {
            // Convert.ToInt32 rounds half to even, unlike a truncating cast.
            return rect.Contains(new Point(Convert.ToInt32(vec.X), Convert.ToInt32(vec.Y)));
        }
    }
}
