/*
 * Turns comma-separated strings into entity IDs, flag maps and level selections, and applies or
 * checks flag maps against a Session. In flag entries a leading '!' means the flag is expected
 * false. Glob entries use '*' as a wildcard and compile into anchored regular expressions; '!'
 * entries form an exclusion pattern that ParseLevelsList tests against each level name.
 */
using Celeste;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Bitsbolts {
	internal static class Parsing {
		internal static EntityID ParseEID(this string input) {
			try {
				// An IndexOutOfRangeException raised while assigning Key is rethrown as
				// ParseException, carrying the offending input.
				return new EntityID(string.Empty, 0) { Key = input };
			} catch (IndexOutOfRangeException ex) {
				throw new ParseException($"Parsing EntityID encountered invalid input: {input}", ex);
			}
		}

		internal static List<EntityID> ParseEIDs(this string input) {
			return input.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(ParseEID).ToList();
		}

		/// <summary>
		/// A lone "!" yields an empty name with false, and an empty string yields an empty name
		/// with true.
		/// </summary>
		internal static (string, bool) ParseFlagstr(this string input, bool allowInversions = true) {
			if (input.Length >= 1 && input[0] == '!') {
				if (!allowInversions) {
					throw new ParseException($"Flag {input} cannot be inverted in this context!");
				}

				return (input.Substring(1), false);
			} else {
				return (input, true);
			}
		}

		internal static Dictionary<string, bool> ParseFlagstrs(this string input, bool allowInversions = true) {
			// ToDictionary throws on a repeated name, so "a,!a" fails rather than keeping one
			// entry.
			return input.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(str => ParseFlagstr(str, allowInversions)).ToDictionary(flag => flag.Item1, flag => flag.Item2);
		}

		internal static Dictionary<string, bool> InvertFlagstrs(this Dictionary<string, bool> flags) {
			// Writes go to a copy, so the caller's dictionary stays unchanged and the loop never
			// modifies the collection it enumerates.
			Dictionary<string, bool> output = new Dictionary<string, bool>(flags);
			foreach (KeyValuePair<string, bool> pair in flags) {
				output[pair.Key] = !pair.Value;
			}

			return output;
		}

		internal static void SetFlagstrs(this Session session, Dictionary<string, bool> flags) {
			foreach (KeyValuePair<string, bool> pair in flags) {
				session.SetFlag(pair.Key, pair.Value);
			}
		}

		internal static Dictionary<string, bool> GetFlagstrs(this Session session, Dictionary<string, bool> flags) {
			Dictionary<string, bool> output = new Dictionary<string, bool>(flags);
			foreach (KeyValuePair<string, bool> pair in flags) {
				// An entry is true when the session flag equals the expected value, e.g. {"door":
				// false} gives true while "door" is unset or false.
				output[pair.Key] = session.GetFlag(pair.Key) == pair.Value;
			}

			return output;
		}

		internal static string ParseGlobs(this string input) => Globs(input.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));

		internal static (string, string) ParseGlobsWithNegatives(this string input) {
			List<string> positivePatterns = new List<string>();
			List<string> negativePatterns = new List<string>();
			foreach (string intent in input.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) {
				if (intent.Length >= 1 && intent[0] == '!') {
					negativePatterns.Add(intent.Substring(1));
				} else {
					positivePatterns.Add(intent);
				}
			}

			return (Globs(positivePatterns), Globs(negativePatterns));
		}

		internal static string Glob(this string pattern) => "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$";

		internal static string Globs(this IEnumerator<string> patterns) => Globs(patterns.Enumerable());

		internal static string Globs(this IEnumerable<string> patterns) {
			string output = "^(?:";
			foreach (string pattern in patterns) {
				// Length 4 is the bare "^(?:" prefix, so only later patterns get a "|". For
				// example, "a*" and "b" give "^(?:(a.*)|(b))$", since Regex.Escape turns '*' into
				// "\*" before it is widened to ".*".
				output += (output.Length > 4 ? "|(" : "(") + Regex.Escape(pattern).Replace("\\*", ".*") + ")";
			}

			// With no patterns the result is "^(?:)$", which matches only the empty string.
			return output + ")$";
		}

		internal static Dictionary<string, LevelData> ParseLevelsList(this string input, MapData mapData, bool allowInversions = true) {
			Dictionary<string, LevelData> levelNameToLevels = new Dictionary<string, LevelData>();
			(string positiveIntentPattern, string negativeIntentPattern) = ParseGlobsWithNegatives(input);
			foreach (LevelData level in mapData.Levels) {
				// With no positive entries the positive pattern matches only an empty name, and an
				// empty negative pattern excludes nothing else.
				if (Regex.IsMatch(level.Name, positiveIntentPattern) && !Regex.IsMatch(level.Name, negativeIntentPattern)) {
					levelNameToLevels[level.Name] = level;
				}
			}

			return levelNameToLevels;
		}

		internal class ParseException : Exception {
			internal ParseException() : base() {
			}

			internal ParseException(string message) : base(message) {
			}

			internal ParseException(string message, Exception inner) : base(message, inner) {
			}
		}
	}
}
