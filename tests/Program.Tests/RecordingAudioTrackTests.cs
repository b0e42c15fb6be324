using System;
using System.IO;
using System.Text;
using Xunit;

namespace Microsoft.Samples.Kinect.KinectExplorer.Tests
{
    public class RecordingAudioTrackTests
    {
        [Fact]
        public void FortyEightKilohertzInputKeepsOneSampleInThree()
        {
            // Chunks of 1000 do not divide by three, so the resampling phase must carry over.
            RecordingAudioTrack track = new RecordingAudioTrack();
            for (int i = 0; i < 48; i++)
            {
                track.AppendFloats(new float[1000], 1000, 48000);
            }

            Assert.Equal(16000, track.SampleCount);
        }

        [Fact]
        public void QueuedWaveIsMixedAtItsOffsetAndLengthensTheTrack()
        {
            RecordingAudioTrack track = new RecordingAudioTrack();
            float[] mic = new float[1600];
            for (int i = 0; i < mic.Length; i++)
            {
                mic[i] = 0.25f;
            }
            track.AppendFloats(mic, mic.Length, 16000);
            track.QueueWaveFile(Wave(1000, 8000, 8192), 1000);

            string path = Path.Combine(Sandbox.NewFolder(), "mix.wav");
            Assert.True(track.WriteWav(path));

            // The 8 kHz clip of 1000 samples becomes 2000 at 16 kHz: 1000 + 2000 = 3000 in all.
            byte[] wav = File.ReadAllBytes(path);
            Assert.Equal(44 + 3000 * 2, wav.Length);
            Assert.Equal("RIFF", Encoding.ASCII.GetString(wav, 0, 4));
            Assert.Equal(36 + 6000, BitConverter.ToInt32(wav, 4));
            Assert.Equal("WAVEfmt ", Encoding.ASCII.GetString(wav, 8, 8));
            Assert.Equal(1, BitConverter.ToInt16(wav, 20));
            Assert.Equal(1, BitConverter.ToInt16(wav, 22));
            Assert.Equal(16000, BitConverter.ToInt32(wav, 24));
            Assert.Equal(32000, BitConverter.ToInt32(wav, 28));
            Assert.Equal(16, BitConverter.ToInt16(wav, 34));
            Assert.Equal("data", Encoding.ASCII.GetString(wav, 36, 4));
            Assert.Equal(6000, BitConverter.ToInt32(wav, 40));

            short micOnly = Sample(wav, 999);
            short mixed = Sample(wav, 1000);
            short clipOnly = Sample(wav, 2999);
            Assert.InRange(micOnly, 8190, 8192);
            // The clip (a quarter of full scale) is mixed in at 95%.
            Assert.InRange(mixed - micOnly, 7780, 7784);
            Assert.InRange(clipOnly, 7780, 7784);
        }

        [Fact]
        public void NothingToWriteWritesNoFile()
        {
            string path = Path.Combine(Sandbox.NewFolder(), "empty.wav");
            Assert.False(new RecordingAudioTrack().WriteWav(path));
            Assert.False(File.Exists(path));
        }

        private static short Sample(byte[] wav, int index)
        {
            return BitConverter.ToInt16(wav, 44 + index * 2);
        }

        /// <summary>A mono 16-bit WAV whose samples all hold one value.</summary>
        private static byte[] Wave(int count, int rate, short value)
        {
            MemoryStream ms = new MemoryStream();
            using (BinaryWriter w = new BinaryWriter(ms))
            {
                w.Write(Encoding.ASCII.GetBytes("RIFF"));
                w.Write(36 + count * 2);
                w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16);
                w.Write((short)1);
                w.Write((short)1);
                w.Write(rate);
                w.Write(rate * 2);
                w.Write((short)2);
                w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data"));
                w.Write(count * 2);
                for (int i = 0; i < count; i++)
                {
                    w.Write(value);
                }
            }
            return ms.ToArray();
        }
    }
}
