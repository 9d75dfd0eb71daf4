using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace PortableManager.App.Infrastructure
{
    /// <summary>
    /// Builds and applies matching rules for downloading and normalizing assets, and
    /// tells the distinguishing words between two names of a product's releases.
    ///
    /// A rule is just a file name, with "*" wherever the version varies:
    ///     avscan-v2.05.4-lite-win64.zip  ->  avscan-*-lite-win64.zip
    /// </summary>
    public static class WildcardRuleBuilder
    {
        // =================================================================
        //  SELECTING THE PART THAT VARIES
        // =================================================================

        /// <summary>A selection, in characters of the name.</summary>
        public struct Span
        {
            public int Start;
            public int Length;
            public Span(int start, int length) { Start = start; Length = length; }
            public int End { get { return Start + Length; } }
            /// <summary>
            /// A negative length counts as empty too.
            /// </summary>
            public bool IsEmpty { get { return Length <= 0; } }
        }

        // Architecture tokens, which are never the part that varies.
        static readonly Regex ArchitectureToken = new Regex(
            @"(?i)(?<![a-z0-9])(?:x86[-_]64|x86|x64|x32|amd64|arm64|aarch64|armv7|armhf|arm|win32|win64|i386|i686|ia32|64[-_]?bit|32[-_]?bit)(?![a-z0-9])",
            RegexOptions.CultureInvariant);

        // A dotted version, optionally with a pre-release tag: 2.05.4, 1.0-beta2.
        static readonly Regex DottedVersion = new Regex(
            @"(?<!\d)\d+(?:\.\d+)+(?:[-_.]?(?:alpha|beta|rc|pre|preview|dev)(?:[-_.]?\d+)?)?(?!\d)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // The underscored form many tools use instead: 7_1_1, v7_1_1.
        // These are distinct releases that the plain integer pass below would
        // otherwise see as unrelated numbers.
        static readonly Regex UnderscoreVersion = new Regex(
            @"(?<!\d)\d+(?:_\d+)+(?!\d)",
            RegexOptions.CultureInvariant);

        // Any run of digits.
        static readonly Regex PlainNumber = new Regex(
            @"(?<!\d)\d+(?!\d)", RegexOptions.CultureInvariant);

        /// <summary>
        /// The most likely bit of <paramref name="fileName"/> to be the varying bit,
        /// or an empty span when nothing suggests one.
        ///
        /// Preference order is genuine versions, then version-shaped numbers, then a bare
        /// number of plausible date or build-number size.  Architecture and the file
        /// extension never count -- wildcarding those is never what anyone means.
        /// </summary>
        public static Span FindVersionSpan(string fileName)
        {
            var text = fileName ?? "";
            // A null or empty name gives an empty span.
            if (text.Length == 0) return new Span(0, 0);

            var blocked = new List<Span>();
            foreach (Match m in ArchitectureToken.Matches(text))
                blocked.Add(new Span(m.Index, m.Length));

            var extensionStart = ExtensionStart(text);

            var best = new Span(0, 0);
            var bestScore = 0;

            // Every dotted version outranks everything else. It scores 100 plus its part count
            // capped at 6, so 2.05.4 scores 103 and 1.2.3.4.5.6.7 scores 106.
            Consider(DottedVersion, text, blocked, extensionStart, ref best, ref bestScore,
                     m => 100 + Math.Min(m.Value.Split('.').Length, 6));
            // Three or more underscore parts, as in 7_1_1, score 90. A lone pair like 12_34 scores
            // only 40, so the plain pass then prefers its own "12" at 50.
            Consider(UnderscoreVersion, text, blocked, extensionStart, ref best, ref bestScore,
                     m => m.Value.Split('_').Length >= 3 ? 90 : 40);
            Consider(PlainNumber, text, blocked, extensionStart, ref best, ref bestScore,
                     m =>
                     {
                         // An eight-digit stamp scores 80: below any dotted version, above a
                         // two-part underscore form.
                         if (m.Length >= 6 && m.Length <= 8) return 80; // Date stamp like 20150731, or a long build number.
                         return m.Length >= 2 ? 50 : 10;
                     });

            return best;
        }

        /// <summary>
        /// Where the extension begins, so an extension _isn't_ treated as a version,
        /// but is still separated appropriately in the file rule.
        /// </summary>
        public static int ExtensionStart(string fileName)
        {
            var s = fileName ?? "";
            // A packaged-tarball suffix counts as one extension.
            var tar = Regex.Match(s, @"(?i)\.tar\.(?:gz|xz|bz2|zst)$");
            // Returns the index of ".tar", so "tool-1.2.tar.gz" still leaves "1.2" before the
            // extension.
            if (tar.Success) return tar.Index;

            // One to five letters or digits after the last dot.
            var ext = Regex.Match(s, @"\.[A-Za-z0-9]{1,5}$");
            // Needs a letter, so the tail of a version like ".4" is not taken for an extension.
            if (ext.Success && Regex.IsMatch(ext.Value, @"[A-Za-z]"))
                return ext.Index;

            return s.Length;
        }

        static void Consider(Regex pattern, string text, List<Span> blocked, int extensionStart,
            ref Span best, ref int bestScore, Func<Match, int> score)
        {
            foreach (Match m in pattern.Matches(text))
            {
                var span = new Span(m.Index, m.Length);

                // The extension is not part of the version, and architecture never is.
                if (span.End > extensionStart) continue;
                if (Overlaps(span, blocked)) continue;

                var s = score(m);
                // The score must be strictly greater, so a tie keeps the earlier pass and, within
                // a pass, the leftmost match. Every score is at least 10, so any surviving match
                // beats the starting 0.
                if (s > bestScore) { best = span; bestScore = s; }
            }
        }

        static bool Overlaps(Span span, List<Span> others)
        {
            foreach (var o in others)
                if (span.Start < o.End && o.Start < span.End) return true;
            return false;
        }

        /// <summary>Merges a possibly-overlapping extra span into an existing selection.</summary>
        public static List<Span> AddSpan(IEnumerable<Span> spans, Span added)
        {
            var all = new List<Span>();
            if (spans != null) all.AddRange(spans);
            if (!added.IsEmpty) all.Add(added);

            all.Sort((a, b) => a.Start.CompareTo(b.Start));

            var result = new List<Span>();
            foreach (var s in all)
            {
                // Touching spans merge too, so (0,3) and (3,2) become (0,5). Max stops a span
                // lying wholly inside the previous one from shortening it.
                if (result.Count > 0 && s.Start <= result[result.Count - 1].End)
                {
                    // Merge into the previous span.
                    var prev = result[result.Count - 1];
                    result[result.Count - 1] = new Span(prev.Start,
                        Math.Max(prev.End, s.End) - prev.Start);
                }
                else result.Add(s);
            }
            return result;
        }

        /// <summary>Every selected piece becomes one "*", and the rest of the name is kept.</summary>
        public static string BuildRule(string fileName, IEnumerable<Span> spans)
        {
            var name = fileName ?? "";
            var rule = new StringBuilder();
            var cursor = 0;

            // The empty span only runs the selection through AddSpan, which sorts and merges it
            // and drops the empty span itself.
            foreach (var span in AddSpan(spans, new Span(0, 0)))
            {
                // Clamped to the name and to what is already emitted, so out-of-range or
                // overlapping pieces can neither overrun the text nor repeat it.
                var from = Math.Max(cursor, Math.Min(span.Start, name.Length));
                var to = Math.Min(name.Length, span.End);
                if (to <= from) continue;

                rule.Append(name, cursor, from - cursor);
                // Never two stars in a row, for example when the literal text just before a piece
                // already ends in "*".
                if (rule.Length == 0 || rule[rule.Length - 1] != '*') rule.Append('*');
                cursor = to;
            }

            if (cursor < name.Length) rule.Append(name, cursor, name.Length - cursor);

            return rule.ToString();
        }

        /// <summary>The name with the given selection replaced by "*".</summary>
        public static string ReplaceSelection(string text, int start, int length)
        {
            return BuildRule(text, new[] { new Span(start, length) });
        }

        // =================================================================
        //  MATCHING
        // =================================================================

        /// <summary>
        /// "*" is matched as any run of characters and "?" as any one character.
        /// Everything else is literal, and case is ignored.
        /// A blank rule matches nothing -- "" is never "match it all".</summary>
        public static bool Matches(string rule, string fileName)
        {
            if (string.IsNullOrWhiteSpace(rule) || fileName == null) return false;

            // Regex.Escape turns "*" and "?" into "\*" and "\?", so only those two are reopened as
            // wildcards and every other character stays literal.
            var pattern = "^" + Regex.Escape(rule.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            // Both sides are trimmed, so surrounding whitespace never decides a match.
            return Regex.IsMatch(fileName.Trim(), pattern,
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>Whether the rule holds a "*" or "?".</summary>
        public static bool IsWildcard(string rule)
        {
            return !string.IsNullOrEmpty(rule) && (rule.IndexOf('*') >= 0 || rule.IndexOf('?') >= 0);
        }

        /// <summary>The files a rule matches, in the order given.</summary>
        public static List<string> MatchingFiles(string rule, IEnumerable<string> files)
        {
            var matched = new List<string>();
            if (files == null) return matched;

            foreach (var file in files)
            {
                if (string.IsNullOrWhiteSpace(file)) continue;
                // Duplicates are dropped after trimming but case-sensitively, so "A.zip" and
                // "a.zip" are both kept.
                if (Matches(rule, file) && !matched.Contains(file.Trim()))
                    matched.Add(file.Trim());
            }
            return matched;
        }

        // =================================================================
        //  WHICH WORDS DISTINGUISH TWO NAMES
        // =================================================================

        /// <summary>
        /// The file name's words, lower-cased: avscan-v2.05.4-lite-win64.zip gives "avscan" and "lite".
        /// The extension is not part of the name, and architecture is never a product
        /// difference on its own.
        /// </summary>
        public static List<string> NameWords(string fileName)
        {
            var s = fileName ?? "";
            s = s.Substring(0, ExtensionStart(s));
            // Architecture and dotted versions are removed before the camelCase split and
            // tokenizing, so their pieces never become words.
            s = ArchitectureToken.Replace(s, " ");
            s = DottedVersion.Replace(s, " ");

            // camelCase splits too, so SomeToolPortable gives separate words.
            s = Regex.Replace(s, "([a-z])([A-Z])", "$1 $2");

            var words = new List<string>();
            foreach (var raw in Regex.Split(s, "[^A-Za-z0-9]+"))
            {
                var w = raw.Trim().ToLowerInvariant();
                // Single characters, such as the digits left over from 7_1_1, are dropped.
                if (w.Length < 2) continue;
                if (Regex.IsMatch(w, @"^v?\d+$")) continue;              // "25" in v25.3.0 -- a version, not a product
                // Words keep first-seen order, without duplicates.
                if (!words.Contains(w)) words.Add(w);
            }
            return words;
        }

        /// <summary>
        /// Adds to <paramref name="include"/> the words of <paramref name="chosen"/> that appear
        /// in none of the other names -- "standalone" is what tells avscan-v2.05.4-standalone-win64.zip
        /// from avscan-v2.05.4-lite-win64.zip, while "avscan" is shared and so does not -- and adds to
        /// <paramref name="exclude"/> the words of the other names that the chosen one lacks.
        /// </summary>
        public static void DistinguishingWords(string chosen, IEnumerable<string> others,
            List<string> include, List<string> exclude)
        {
            // include and exclude must not be null. Words already in them stay, and none is added
            // twice.
            var ours = NameWords(chosen);

            var theirs = new List<string>();
            if (others != null)
            {
                foreach (var other in others)
                {
                    // The chosen name itself, in any case, is skipped.
                    if (string.Equals((other ?? "").Trim(), (chosen ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (var w in NameWords(other)) if (!theirs.Contains(w)) theirs.Add(w);
                }
            }

            foreach (var w in ours)
                if (!theirs.Contains(w) && !include.Contains(w)) include.Add(w);

            foreach (var w in theirs)
                if (!ours.Contains(w) && !exclude.Contains(w)) exclude.Add(w);
        }

        /// <summary>
        /// The rule for the chosen name with its version part as "*", provided the
        /// rule still contains the word.
        ///
        /// Empty when the name lacks the word, has no version part to pin, or when the
        /// rule would not match the name or would lose the word.
        /// </summary>
        public static string RuleKeepingWord(string chosen, string word)
        {
            var name = chosen ?? "";
            // This is a plain substring test, so "lite" counts as present in "satellite".
            if (string.IsNullOrEmpty(word) || name.IndexOf(word, StringComparison.OrdinalIgnoreCase) < 0)
                return "";

            var span = FindVersionSpan(name);
            if (span.IsEmpty) return "";

            var rule = BuildRule(name, new[] { span });
            // The word test rejects a rule whose "*" swallowed the word.
            if (!Matches(rule, name) || rule.IndexOf(word, StringComparison.OrdinalIgnoreCase) < 0)
                return "";
            return rule;
        }

        /// <summary>
        /// A name-exclusion pattern for one word, bounded by non-alphanumeric characters,
        /// so "lite" does not match inside "satellite".
        /// </summary>
        public static string ExcludePatternFor(string word)
        {
            // Only ASCII letters and digits stop a match, so "-", "_" and "." count as word edges.
            return @"(?<![A-Za-z0-9])" + Regex.Escape((word ?? "").Trim()) + @"(?![A-Za-z0-9])";
        }
    }
}
