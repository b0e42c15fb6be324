using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Microsoft.Samples.Kinect.KinectExplorer
{
    /// <summary>
    /// Writes MJPEG frames into a classic RIFF/AVI 1.0 container (no external codec).
    /// </summary>
    public sealed class MjpegAviWriter : IDisposable
    {
        private readonly FileStream stream;
        private readonly BinaryWriter writer;
        private readonly int width;
        private readonly int height;
        private readonly int fps;
        private readonly long moviListPos;
        private readonly long avihFramesPos;
        private readonly long strhLengthPos;
        // One idx1 entry per frame (offset from the "movi" fourcc, chunk size), written on
        // Dispose, since the header sets AVIF_HASINDEX.
        private readonly List<int> indexOffsets = new List<int>();
        private readonly List<int> indexSizes = new List<int>();
        private int frameCount;
        private bool closed;

        /// <summary>
        /// An fps below 1 becomes 10. Size and count fields are placeholders until Dispose patches
        /// them, so the file is incomplete before then.
        /// </summary>
        public MjpegAviWriter(string path, int width, int height, int fps)
        {
            if (width < 1 || height < 1) throw new ArgumentException("Invalid frame size");
            if (fps < 1) fps = 10;

            this.width = width;
            this.height = height;
            this.fps = fps;

            stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
            writer = new BinaryWriter(stream, Encoding.ASCII);

            // RIFF header
            WriteFourCC("RIFF");
            writer.Write(0); // file size placeholder (patched on close)
            WriteFourCC("AVI ");

            // LIST hdrl
            WriteFourCC("LIST");
            // Position of the hdrl size field, patched once the header is complete.
            var hdrlStart = stream.Position;
            writer.Write(0);
            WriteFourCC("hdrl");

            // avih (main AVI header)
            WriteFourCC("avih");
            writer.Write(56);
            // Integer division: 30 fps gives 33333.
            writer.Write(1000000 / this.fps); // microseconds per frame
            writer.Write(0); // max bytes/sec
            writer.Write(0); // padding granularity
            writer.Write(0x10); // AVIF_HASINDEX
            avihFramesPos = stream.Position;
            writer.Write(0); // total frames (patched)
            writer.Write(0); // initial frames
            writer.Write(1); // streams
            writer.Write(0); // suggested buffer size
            writer.Write(this.width);
            writer.Write(this.height);
            writer.Write(0); writer.Write(0); writer.Write(0); writer.Write(0); // reserved

            // LIST strl / strh / strf
            WriteFourCC("LIST");
            var strlStart = stream.Position;
            writer.Write(0);
            WriteFourCC("strl");
            WriteFourCC("strh");
            writer.Write(56);
            WriteFourCC("vids");
            WriteFourCC("MJPG");
            writer.Write(0);
            writer.Write((short)0);
            writer.Write((short)0);
            writer.Write(0);
            // Frame rate is dwRate/dwScale, so with scale 1 the rate is fps itself.
            writer.Write(1);          // scale (dwRate/dwScale = fps)
            writer.Write(this.fps);
            writer.Write(0);
            strhLengthPos = stream.Position;
            writer.Write(0);          // length in frames (patched)
            writer.Write(0);          // suggested buffer
            writer.Write(-1);         // quality
            writer.Write(0);          // sample size
            writer.Write((short)0); writer.Write((short)0); // rcFrame
            writer.Write((short)0); writer.Write((short)0);

            WriteFourCC("strf");
            writer.Write(40);
            writer.Write(40);
            writer.Write(this.width);
            writer.Write(this.height);
            writer.Write((short)1);   // planes
            writer.Write((short)24);  // bit count
            WriteFourCC("MJPG");      // compression (image format fourcc)
            // Uncompressed 24-bit size, for example 640 × 480 × 3 = 921600.
            writer.Write(this.width * this.height * 3);
            writer.Write(0); writer.Write(0); writer.Write(0); writer.Write(0);

            // Patch size of strl list chunk (from after size dword to end of list)
            PatchSize(strlStart);
            // Patch hdrl list size
            PatchSize(hdrlStart);

            // LIST movi
            WriteFourCC("LIST");
            // Position of the movi size field; this list holds every frame chunk.
            moviListPos = stream.Position;
            writer.Write(0);
            WriteFourCC("movi");
        }

        public int FrameCount => frameCount;

        public void AddJpegFrame(byte[] jpeg)
        {
            if (closed || jpeg == null || jpeg.Length == 0) return;

            indexOffsets.Add((int)(stream.Position - moviListPos - 4));
            WriteFourCC("00dc");
            // Pad to even
            var pad = (jpeg.Length & 1) != 0 ? 1 : 0;
            indexSizes.Add(jpeg.Length + pad);
            writer.Write(jpeg.Length + pad);
            writer.Write(jpeg);
            if (pad != 0) writer.Write((byte)0);
            frameCount++;
        }

        public void Dispose()
        {
            if (closed) return;
            closed = true;

            try
            {
                // Patch movi LIST size (from after size dword to current end)
                var endMovi = stream.Position;
                // The size counts from after the size field, so it includes the "movi" fourcc and
                // all frame chunks.
                PatchSizeAt(moviListPos, (int)(endMovi - moviListPos - 4));

                // idx1 follows the movi list; every MJPEG frame is a key frame (AVIIF_KEYFRAME).
                WriteFourCC("idx1");
                writer.Write(indexOffsets.Count * 16);
                for (int i = 0; i < indexOffsets.Count; i++)
                {
                    WriteFourCC("00dc");
                    writer.Write(0x10);
                    writer.Write(indexOffsets[i]);
                    writer.Write(indexSizes[i]);
                }

                // Patch header frame counts
                var endFile = stream.Position;
                stream.Position = avihFramesPos;
                writer.Write(frameCount);
                stream.Position = strhLengthPos;
                writer.Write(frameCount);

                // RIFF size
                stream.Position = 4;
                // The RIFF size excludes the "RIFF" tag and the size field itself, hence the minus
                // 8.
                writer.Write((int)(endFile - 8));
                stream.Position = endFile;
            }
            catch
            {
                // best-effort
            }
            finally
            {
                writer.Flush();
                writer.Dispose();
                stream.Dispose();
            }
        }

        private void WriteFourCC(string s)
        {
            writer.Write(Encoding.ASCII.GetBytes(s));
        }

        /// <summary>
        /// Writes the distance from just after the size field to the current position, then returns
        /// to the end.
        /// </summary>
        private void PatchSize(long sizeFieldPos)
        {
            var cur = stream.Position;
            var size = (int)(cur - sizeFieldPos - 4);
            stream.Position = sizeFieldPos;
            writer.Write(size);
            stream.Position = cur;
        }

        private void PatchSizeAt(long sizeFieldPos, int size)
        {
            var cur = stream.Position;
            stream.Position = sizeFieldPos;
            writer.Write(size);
            stream.Position = cur;
        }
    }
}
