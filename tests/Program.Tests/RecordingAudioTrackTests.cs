/*
 * Checks RecordingAudioTrack: resampling 48 kHz input to 16 kHz, mixing a queued WAV clip into the
 * microphone track at a sample offset, writing a 16-bit mono 16 kHz WAV file, and writing nothing
 * when the track is empty.
 */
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

            // 48 chunks of 1000 samples at 48 kHz make 48000 inputs; keeping one in three gives
            // 16000.
            Assert.Equal(16000, track.SampleCount);
        }

        [Fact]
        public void QueuedWaveIsMixedAtItsOffsetAndLengthensTheTrack()
        {
            string folder = Sandbox.NewFolder();
            string clipPath = Path.Combine(folder, "clip.wav");
            // The clip comes from the class itself, a 2000-sample track written out, so
            // QueueWaveFile reads the class's own WAV layout.
            Assert.True(Track(2000, 0.25f).WriteWav(clipPath));

            RecordingAudioTrack track = Track(1600, 0.25f);
            track.QueueWaveFile(File.ReadAllBytes(clipPath), 1000);
            string path = Path.Combine(folder, "mix.wav");
            Assert.True(track.WriteWav(path));

            // The clip of 2000 samples at 1000 ends at 3000, past the 1600 of the microphone.
            byte[] wav = File.ReadAllBytes(path);
            // The header is 44 bytes and 3000 samples of 2 bytes make 6000 data bytes; the RIFF
            // size is the file length less 8, so 36 + 6000.
            Assert.Equal(44 + 3000 * 2, wav.Length);
            Assert.Equal("RIFF", Encoding.ASCII.GetString(wav, 0, 4));
            Assert.Equal(36 + 6000, BitConverter.ToInt32(wav, 4));
            Assert.Equal("WAVEfmt ", Encoding.ASCII.GetString(wav, 8, 8));
            // Format 1 is PCM, then one channel, 16000 samples a second, 32000 bytes a second
            // (16000 × 2) and 16 bits a sample.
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
            // A quarter of full scale is about 8191, the range allowing for rounding; 95% of it is
            // about 7782.
            Assert.InRange(micOnly, 8190, 8192);
            // The clip (a quarter of full scale) is mixed in at 95%.
            Assert.InRange(mixed - micOnly, 7779, 7784);
            Assert.InRange(clipOnly, 7779, 7784);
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
            // Samples are little-endian 16-bit values straight after the 44-byte header.
            return BitConverter.ToInt16(wav, 44 + index * 2);
        }

        /// <summary>A track of count samples of one value, taken in at 16 kHz.</summary>
        private static RecordingAudioTrack Track(int count, float value)
        {
            float[] samples = new float[count];
            for (int i = 0; i < count; i++)
            {
                samples[i] = value;
            }
            RecordingAudioTrack track = new RecordingAudioTrack();
            track.AppendFloats(samples, count, 16000);
            return track;
        }
    }
}
