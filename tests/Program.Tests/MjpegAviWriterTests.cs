/*
 * Writes three zero-filled frames of 10, 11 and 12 bytes through MjpegAviWriter at fps 0, then
 * reads the file back as raw bytes and checks the AVI layout field by field: RIFF and movi sizes,
 * odd-size padding, the idx1 index, the frame counts and the rate.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace Microsoft.Samples.Kinect.KinectExplorer.Tests
{
    public class MjpegAviWriterTests
    {
        [Fact]
        public void HeaderSizesAndCountsMatchTheFramesWritten()
        {
            string path = Path.Combine(Sandbox.NewFolder(), "rec.avi");
            using (MjpegAviWriter avi = new MjpegAviWriter(path, 64, 48, 0))
            {
                avi.AddJpegFrame(new byte[10]);
                avi.AddJpegFrame(new byte[11]);
                avi.AddJpegFrame(new byte[12]);
            }

            byte[] file = File.ReadAllBytes(path);
            // As ASCII text, IndexOf finds the first "movi" and "strh" fourccs; the zero-filled
            // frames cannot spell either.
            string text = Encoding.ASCII.GetString(file);
            int movi = text.IndexOf("movi", StringComparison.Ordinal);
            int strh = text.IndexOf("strh", StringComparison.Ordinal);

            // The RIFF size counts everything after the "RIFF" fourcc and this size field.
            Assert.Equal(file.Length - 8, BitConverter.ToInt32(file, 4));
            // "movi" and three chunks of 8 header bytes; the 11-byte frame is padded to 12.
            Assert.Equal(4 + (8 + 10) + (8 + 12) + (8 + 12), BitConverter.ToInt32(file, movi - 4));
            // Skips "movi", the first 18-byte chunk and the second chunk's fourcc; that chunk's
            // size field holds 12, the padded length.
            Assert.Equal(12, BitConverter.ToInt32(file, movi + 4 + 8 + 10 + 4));
            // The idx1 index that the header announces follows the movi list and ends the file:
            // one key-frame entry per chunk, its offset counted from the "movi" fourcc.
            int idx1 = movi + BitConverter.ToInt32(file, movi - 4);
            Assert.Equal("idx1", Encoding.ASCII.GetString(file, idx1, 4));
            Assert.Equal(3 * 16, BitConverter.ToInt32(file, idx1 + 4));
            Assert.Equal(file.Length, idx1 + 8 + 3 * 16);
            // Offsets 4, 22 and 42: each earlier chunk adds 8 header bytes plus its padded data.
            int[] offsets = { 4, 4 + 8 + 10, 4 + 8 + 10 + 8 + 12 };
            int[] sizes = { 10, 12, 12 };
            for (int i = 0; i < 3; i++)
            {
                int entry = idx1 + 8 + i * 16;
                Assert.Equal("00dc", Encoding.ASCII.GetString(file, entry, 4));
                Assert.Equal(0x10, BitConverter.ToInt32(file, entry + 4));
                Assert.Equal(offsets[i], BitConverter.ToInt32(file, entry + 8));
                Assert.Equal(sizes[i], BitConverter.ToInt32(file, entry + 12));
                Assert.Equal("00dc", Encoding.ASCII.GetString(file, movi + offsets[i], 4));
            }
            // Offset 48 is the main header's total-frame count and strh+40 the stream's length,
            // both 3.
            Assert.Equal(3, BitConverter.ToInt32(file, 48));
            Assert.Equal(3, BitConverter.ToInt32(file, strh + 40));
            // An fps below 1 is written as 10.
            Assert.Equal(100000, BitConverter.ToInt32(file, 32));
            Assert.Equal(10, BitConverter.ToInt32(file, strh + 32));
        }
    }
}
