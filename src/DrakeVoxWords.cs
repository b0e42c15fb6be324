/*
 * Builds a process-wide, upper-cased word list for the Vox board, loaded once by the static
 * constructor and again whenever Load is called. Load asks ResolveWordlistPath for a file, looking
 * in a data folder beside the executable, then beside the executable itself, then two folders up
 * from the assembly. From that file it keeps the first whitespace-separated token of each
 * non-comment line, deduplicated and limited to letters, digits, apostrophes and hyphens. If no
 * file is found, reading throws, or no token survives, Words becomes a copy of the fallback list
 * and SourceLabel states which of those happened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Microsoft.Samples.Kinect.KinectExplorer
{
    /// <summary>
    /// Drake Vox word-board vocabulary.
    ///
    /// Default source: <c>data/drakevox_words_digitaldowsing.txt</c>.
    ///
    /// The loader tries discovered paths at runtime; if the file is missing the
    /// Vox tab still works with the small fallback list below.
    /// </summary>
    public static class DrakeVoxWords
    {
        /// <summary>
        /// Copied into a new list each time it is used, so callers that change Words cannot alter
        /// this array.
        /// </summary>
        private static readonly string[] Fallback =
        {
            "SPIRIT", "GHOST", "SHADOW", "CHILD", "WOMAN", "MAN", "DEMON",
            "ANGEL", "LEAVE", "STAY", "HELP", "HERE", "COLD", "ENERGY",
            "YES", "NO", "DARK", "LIGHT", "FOLLOW", "GO"
        };

        /// <summary>
        /// Load replaces the whole list rather than editing it, so a reference taken before a
        /// reload keeps its old contents.
        /// </summary>
        public static IList<string> Words { get; private set; }
        public static string SourceLabel { get; private set; }

        static DrakeVoxWords()
        {
            Load();
        }

        /// <summary>Reload from disk (e.g. after updating the wordlist file).</summary>
        public static void Load()
        {
            var path = ResolveWordlistPath();
            if (path == null || !File.Exists(path))
            {
                Words = new List<string>(Fallback);
                SourceLabel = "fallback (" + Fallback.Length + " words; missing list file)";
                return;
            }

            // The set ignores case even though tokens are already upper-cased on the next lines;
            // the capacity of 2200 only presizes the list.
            var list = new List<string>(2200);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var raw in File.ReadAllLines(path))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                    // Only the first token counts: the line "ghost  (male voice)" yields "GHOST".
                    // A null separator splits on any whitespace, and the trimmed line is non-empty
                    // here, so index 0 exists.
                    var tok = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)[0].ToUpperInvariant();
                    // A token with other punctuation, such as "HELLO!", is dropped rather than
                    // trimmed; a repeat is skipped, so each word keeps the position of its first
                    // occurrence.
                    if (tok.Length == 0 || seen.Contains(tok) || !IsSimpleToken(tok)) continue;
                    seen.Add(tok);
                    list.Add(tok);
                }
            }
            catch
            {
                // A read failure discards any tokens gathered so far instead of keeping a partial
                // list.
                Words = new List<string>(Fallback);
                SourceLabel = "fallback (" + Fallback.Length + " words; read error)";
                return;
            }

            if (list.Count == 0)
            {
                Words = new List<string>(Fallback);
                SourceLabel = "fallback (" + Fallback.Length + " words; empty file)";
                return;
            }

            Words = list;
            // A file with 1500 kept tokens gives "drakevox_words_digitaldowsing.txt (1500 words)".
            SourceLabel = Path.GetFileName(path) + " (" + list.Count + " words)";
        }

        private static bool IsSimpleToken(string tok)
        {
            foreach (var c in tok)
            {
                // char.IsLetterOrDigit accepts Unicode letters and digits, so accented words pass
                // as well as ASCII ones.
                if (!char.IsLetterOrDigit(c) && c != '\'' && c != '-') return false;
            }
            return true;
        }

        private static string ResolveWordlistPath()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var names = new[]
            {
                Path.Combine(baseDir, "data", "drakevox_words_digitaldowsing.txt"),
                Path.Combine(baseDir, "drakevox_words_digitaldowsing.txt")
            };
            // The data subfolder is checked first, so it wins over a copy placed directly beside
            // the executable.
            foreach (var p in names)
            {
                if (File.Exists(p)) return p;
            }

            // Dev: walk up from the exe folder to find data/…
            try
            {
                // The assembly's folder can differ from the AppDomain base directory; going two
                // levels up from a build output folder reaches a sibling data folder. Any
                // exception from the path calls is swallowed, and resolution then returns null.
                var asmDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (asmDir != null)
                {
                    var up = Path.GetFullPath(Path.Combine(asmDir, "..", "..", "data",
                        "drakevox_words_digitaldowsing.txt"));
                    if (File.Exists(up)) return up;
                }
            }
            catch
            {
            }

            return null;
        }
    }
}
