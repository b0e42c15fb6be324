/*
 * Checks that DrakeVoxWords.Load reads the word list from a data folder beside the program and,
 * once that file is deleted, falls back to a built-in list of 20 words.
 */
using System;
using System.IO;
using Xunit;

namespace Microsoft.Samples.Kinect.KinectExplorer.Tests
{
    public class DrakeVoxWordsTests
    {
        [Fact]
        public void LoadKeepsTheFirstTokenOfEachLineAndFallsBackWhenTheFileIsGone()
        {
            string dataDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            string file = Path.Combine(dataDir, "drakevox_words_digitaldowsing.txt");
            Directory.CreateDirectory(dataDir);
            File.WriteAllLines(file, new[]
            {
                "# a comment",
                "ghost spirit",
                "",
                "  Shadow  ",
                "GHOST",
                "a.b",
                "don't",
                "cold-spot"
            });
            try
            {
                DrakeVoxWords.Load();
                // Traced: the # line and blank line are skipped, ghost spirit keeps only GHOST,
                // Shadow is trimmed and upper-cased, the second GHOST is a duplicate, a.b is
                // refused, and the apostrophe and hyphen words stay.
                Assert.Equal(new[] { "GHOST", "SHADOW", "DON'T", "COLD-SPOT" }, DrakeVoxWords.Words);
                Assert.Equal("drakevox_words_digitaldowsing.txt (4 words)", DrakeVoxWords.SourceLabel);
            }
            finally
            {
                File.Delete(file);
            }

            DrakeVoxWords.Load();
            Assert.Equal(20, DrakeVoxWords.Words.Count);
            Assert.Equal("SPIRIT", DrakeVoxWords.Words[0]);
            Assert.Equal("fallback (20 words; missing list file)", DrakeVoxWords.SourceLabel);
        }
    }
}
