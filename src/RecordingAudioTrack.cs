/*
 * Builds a mono 16 kHz 16-bit timeline from streamed float audio, overlays whole decoded WAV clips
 * on it, and exports the result as a WAV file. AppendFloats converts each chunk to shorts, with
 * linear resampling through a buffer and a fractional read position that carry over between calls
 * when the input rate is not 16 kHz. QueueWaveFile decodes a WAV to mono 16 kHz and stores it with
 * a start sample, and the timeline itself is left unchanged. WriteWav mixes the clips into a copy
 * of the timeline and writes it. One lock guards the sample list, the clip list and the resampler
 * state, and Clear resets all of them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Microsoft.Samples.Kinect.KinectExplorer
{
    /// <summary>
    /// Mono 16 kHz track aligned to recording time: audio chunks resampled to 16 kHz, plus optional
    /// TTS PCM clips mixed in at their offsets in the exported WAV.
    /// </summary>
    public sealed class RecordingAudioTrack
    {
        public const int TargetSampleRate = 16000;

        private readonly object gate = new object();
        /// <summary>
        /// Each index is a sample position at 16 kHz. The initial capacity of 960000 holds 60
        /// seconds.
        /// </summary>
        private readonly List<short> pcm = new List<short>(960000);
        /// <summary>
        /// Clips are only added into a copy inside WriteWav. They are not sorted, and clips that
        /// overlap add together.
        /// </summary>
        private readonly List<TtsClip> ttsClips = new List<TtsClip>();

        // Mono resample buffer and phase.
        private readonly List<float> resampleBuf = new List<float>(4096);
        /// <summary>
        /// Fractional index into resampleBuf of the next output sample. It is rebased after each
        /// call so the interpolation phase carries across chunk boundaries.
        /// </summary>
        private double resampleReadPos;

        public int SampleCount
        {
            get { lock (gate) return pcm.Count; }
        }

        public bool HasAudio
        {
            get { lock (gate) return pcm.Count > 0 || ttsClips.Count > 0; }
        }

        /// <summary>Append mono float32 samples, resampling to 16 kHz when the given rate differs.</summary>
        public void AppendFloats(float[] samples, int count, int sampleRateHz)
        {
            if (samples == null || count < 1) return;
            // Any rate below 1000, such as 0, is taken as 16 kHz, and those samples are appended
            // without resampling.
            if (sampleRateHz < 1000) sampleRateHz = TargetSampleRate;
            lock (gate)
            {
                if (sampleRateHz == TargetSampleRate)
                {
                    for (int i = 0; i < count; i++)
                        pcm.Add(FloatToShort(samples[i]));
                    return;
                }

                for (int i = 0; i < count; i++)
                    resampleBuf.Add(samples[i]);

                // A 48 kHz input gives a ratio of 3, so each output sample advances three input
                // samples. 44.1 kHz gives 2.75625.
                double ratio = (double)sampleRateHz / TargetSampleRate;
                // Interpolation needs both i0 and i1 in the buffer. A position whose right
                // neighbour has not arrived yet waits for the next call.
                while (resampleReadPos + 1.0 < resampleBuf.Count)
                {
                    int i0 = (int)resampleReadPos;
                    int i1 = i0 + 1;
                    double frac = resampleReadPos - i0;
                    float a = resampleBuf[i0];
                    float b = resampleBuf[i1];
                    // Linear interpolation: frac 0.25 between 0.2 and 0.6 gives 0.3.
                    float v = (float)(a * (1.0 - frac) + b * frac);
                    pcm.Add(FloatToShort(v));
                    resampleReadPos += ratio;
                }

                // With ratio 3 and 10 buffered samples, outputs are made at 0, 3 and 6, and the
                // loop stops at 9. Nine samples are dropped, sample 9 stays at index 0, and the
                // position becomes 0.
                int drop = (int)resampleReadPos;
                if (drop > 0 && drop < resampleBuf.Count)
                {
                    resampleBuf.RemoveRange(0, drop);
                    resampleReadPos -= drop;
                }
                else if (drop >= resampleBuf.Count)
                {
                    // A ratio above 1 can step past the whole buffer. With ratio 3 and 2 samples,
                    // one output leaves the position at 3, which becomes 1 into the next chunk
                    // once the buffer is emptied.
                    resampleReadPos -= resampleBuf.Count;
                    resampleBuf.Clear();
                }
            }
        }

        /// <summary>Queue a complete WAV (e.g. Windows Speech output) for mixing at <paramref name="atSampleIndex"/> on the timeline.</summary>
        public void QueueWaveFile(byte[] wavBytes, int atSampleIndex)
        {
            // 44 bytes is the size of a canonical header with no data, so shorter arrays are
            // ignored. Decode failures and empty results are dropped without any signal.
            if (wavBytes == null || wavBytes.Length < 44) return;
            short[] mono16k;
            if (!TryDecodeWaveToMono16k(wavBytes, out mono16k) || mono16k == null || mono16k.Length == 0)
                return;
            lock (gate)
            {
                // Negative offsets are clamped so the clip starts at the beginning of the
                // timeline.
                ttsClips.Add(new TtsClip
                {
                    AtSample = Math.Max(0, atSampleIndex),
                    Samples = mono16k
                });
            }
        }

        /// <summary>
        /// Returns false when nothing was recorded or queued. File errors from the write are not
        /// caught here.
        /// </summary>
        public bool WriteWav(string path)
        {
            short[] final;
            lock (gate)
            {
                if (pcm.Count == 0 && ttsClips.Count == 0) return false;
                // The output length is the larger of the timeline and the furthest clip end. A
                // 16000-sample timeline with a 3200-sample clip at 15000 gives 18200, and the new
                // array zero-fills the tail.
                int total = pcm.Count;
                foreach (var tc in ttsClips)
                {
                    int end = tc.AtSample + tc.Samples.Length;
                    if (end > total) total = end;
                }

                final = new short[total];
                for (int i = 0; i < pcm.Count; i++)
                    final[i] = pcm[i];

                foreach (var tc in ttsClips)
                {
                    int off = tc.AtSample;
                    for (int i = 0; i < tc.Samples.Length; i++)
                    {
                        int j = off + i;
                        if (j >= final.Length) break;
                        // The clip is scaled by 0.95 and added to what is already there. 30000 +
                        // 9500 = 39500 is clamped to 32767.
                        int mixed = final[j] + (int)(tc.Samples[i] * 0.95);
                        if (mixed > 32767) mixed = 32767;
                        else if (mixed < -32768) mixed = -32768;
                        final[j] = (short)mixed;
                    }
                }
            }

            // The file is written after the lock is released, from a private copy, so appends are
            // not blocked by disk I/O.
            WritePcm16MonoWav(path, final, TargetSampleRate);
            return true;
        }

        /// <summary>
        /// The resampler is reset as well, so the next recording inherits no buffered samples or
        /// fractional phase.
        /// </summary>
        public void Clear()
        {
            lock (gate)
            {
                pcm.Clear();
                ttsClips.Clear();
                resampleBuf.Clear();
                resampleReadPos = 0;
            }
        }

        private static short FloatToShort(float f)
        {
            // Input is clamped to [-1, 1] and the product is truncated toward zero. 1.0 becomes
            // 32767 and -1.0 becomes -32767.
            if (f > 1f) f = 1f;
            else if (f < -1f) f = -1f;
            int v = (int)(f * 32767);
            if (v > 32767) v = 32767;
            else if (v < -32768) v = -32768;
            return (short)v;
        }

        private static void WritePcm16MonoWav(string path, short[] samples, int sampleRate)
        {
            // Two bytes per 16-bit mono sample.
            int byteLen = samples.Length * 2;
            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
            using (BinaryWriter w = new BinaryWriter(fs))
            {
                w.Write(Encoding.ASCII.GetBytes("RIFF"));
                // The RIFF size excludes its own 8-byte header: 4 for "WAVE", 24 for the fmt chunk
                // and 8 for the data header make 36, plus the data.
                w.Write(36 + byteLen);
                w.Write(Encoding.ASCII.GetBytes("WAVE"));
                w.Write(Encoding.ASCII.GetBytes("fmt "));
                // The fmt chunk is 16 bytes, with format tag 1 for integer PCM and one channel.
                w.Write(16);
                w.Write((short)1);
                w.Write((short)1);
                w.Write(sampleRate);
                // The byte rate is the sample rate times the 2-byte block align, which gives 32000
                // at 16 kHz.
                w.Write(sampleRate * 2);
                w.Write((short)2);
                w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data"));
                w.Write(byteLen);
                // BinaryWriter writes little-endian, which matches the byte order WAV uses.
                for (int i = 0; i < samples.Length; i++)
                    w.Write(samples[i]);
            }
        }

        /// <summary>
        /// If no fmt chunk appears, the defaults treat the data as 16-bit mono 16 kHz integer PCM.
        /// </summary>
        private static bool TryDecodeWaveToMono16k(byte[] wav, out short[] mono16k)
        {
            mono16k = null;
            try
            {
                using (var ms = new MemoryStream(wav, false))
                using (var br = new BinaryReader(ms))
                {
                    string riff = Encoding.ASCII.GetString(br.ReadBytes(4));
                    if (riff != "RIFF") return false;
                    // The declared RIFF size is skipped, and the chunk walk is bounded by the
                    // actual array length.
                    br.ReadInt32();
                    string wave = Encoding.ASCII.GetString(br.ReadBytes(4));
                    if (wave != "WAVE") return false;

                    short audioFormat = 1;
                    int channels = 1;
                    int sampleRate = TargetSampleRate;
                    short bitsPerSample = 16;
                    byte[] dataBytes = null;

                    while (ms.Position + 8 <= ms.Length)
                    {
                        string chunkId = Encoding.ASCII.GetString(br.ReadBytes(4));
                        int chunkSize = br.ReadInt32();
                        // A negative or overrunning chunk size ends the walk, keeping whatever fmt
                        // and data were already read.
                        if (chunkSize < 0 || ms.Position + chunkSize > ms.Length)
                            break;
                        long chunkStart = ms.Position;

                        if (chunkId == "fmt ")
                        {
                            audioFormat = br.ReadInt16();
                            channels = br.ReadInt16();
                            sampleRate = br.ReadInt32();
                            // Byte rate and block align are skipped. Any fmt bytes beyond the 16
                            // read here are skipped by the seek below.
                            br.ReadInt32();
                            br.ReadInt16();
                            bitsPerSample = br.ReadInt16();
                            if (audioFormat != 1 && audioFormat != 3)
                                return false;
                        }
                        else if (chunkId == "data")
                        {
                            dataBytes = br.ReadBytes(chunkSize);
                        }

                        // Seeks from the chunk start, adding a pad byte for odd sizes because RIFF
                        // chunks sit on even offsets. A size of 25 advances 26 bytes.
                        ms.Position = chunkStart + chunkSize + (chunkSize & 1);
                    }

                    if (dataBytes == null || dataBytes.Length < 2) return false;
                    if (channels < 1) channels = 1;
                    if (sampleRate < 1000) sampleRate = TargetSampleRate;

                    float[] monoFloat;
                    if (bitsPerSample == 16)
                    {
                        // A trailing partial frame is ignored: 10 bytes of stereo 16-bit data give
                        // 2 frames.
                        int frames = dataBytes.Length / (2 * channels);
                        monoFloat = new float[frames];
                        for (int f = 0; f < frames; f++)
                        {
                            double sum = 0;
                            for (int c = 0; c < channels; c++)
                            {
                                int o = (f * channels + c) * 2;
                                // The little-endian pair is assembled by hand, and the cast to
                                // short restores the sign.
                                short s = (short)(dataBytes[o] | (dataBytes[o + 1] << 8));
                                // Dividing by 32768 maps -32768 to -1.0. Channel values are
                                // averaged into one mono sample.
                                sum += s / 32768.0;
                            }
                            monoFloat[f] = (float)(sum / channels);
                        }
                    }
                    else if (bitsPerSample == 32)
                    {
                        int frames = dataBytes.Length / (4 * channels);
                        monoFloat = new float[frames];
                        for (int f = 0; f < frames; f++)
                        {
                            double sum = 0;
                            for (int c = 0; c < channels; c++)
                            {
                                int o = (f * channels + c) * 4;
                                // Format 1 is 32-bit integer PCM; format 3 is IEEE float.
                                float s = audioFormat == 1
                                    ? BitConverter.ToInt32(dataBytes, o) / 2147483648f
                                    : BitConverter.ToSingle(dataBytes, o);
                                sum += s;
                            }
                            monoFloat[f] = (float)(sum / channels);
                        }
                    }
                    else
                        return false;

                    if (sampleRate == TargetSampleRate)
                    {
                        mono16k = new short[monoFloat.Length];
                        for (int i = 0; i < monoFloat.Length; i++)
                            mono16k[i] = FloatToShort(monoFloat[i]);
                        return true;
                    }

                    // A 22050-frame clip at 22050 Hz gives 16000 output samples. The floor of 1
                    // keeps a short clip from becoming empty.
                    int outLen = Math.Max(1, (int)((long)monoFloat.Length * TargetSampleRate / sampleRate));
                    mono16k = new short[outLen];
                    double ratio = (double)sampleRate / TargetSampleRate;
                    double srcPos = 0;
                    for (int i = 0; i < outLen; i++)
                    {
                        int i0 = (int)srcPos;
                        // Near the end, the indices are clamped so the last source sample is
                        // reused instead of reading past the array.
                        if (i0 >= monoFloat.Length) i0 = monoFloat.Length - 1;
                        int i1 = Math.Min(monoFloat.Length - 1, i0 + 1);
                        double frac = srcPos - i0;
                        float v = (float)(monoFloat[i0] * (1.0 - frac) + monoFloat[i1] * frac);
                        mono16k[i] = FloatToShort(v);
                        srcPos += ratio;
                    }

                    return true;
                }
            }
            catch
            {
                // A truncated fmt chunk makes BinaryReader throw at end of stream, which lands
                // here and yields false.
                mono16k = null;
                return false;
            }
        }

        /// <summary>
        /// Start sample on the 16 kHz timeline, plus the clip's decoded mono 16 kHz samples.
        /// </summary>
        private struct TtsClip
        {
            public int AtSample;
            public short[] Samples;
        }
    }
}
