/*
 * Checks that SpectrumService reads the sensor's PCM through the stub audio source, forwards every
 * sample to the sink at 16 kHz and shows a 1 kHz tone in the right bar, and that spectrum styles
 * cycle and can be chosen by id.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Kinect;
using Xunit;

namespace Microsoft.Samples.Kinect.KinectExplorer.Tests
{
    public class SpectrumServiceTests
    {
        [Fact]
        public void KinectToneReachesTheSinkAndLightsTheBarOfItsFrequency()
        {
            // Half a second of a quiet 1 kHz tone as the sensor's 16 kHz PCM.
            const int samples = 8000;
            MemoryStream pcm = new MemoryStream();
            for (int i = 0; i < samples; i++)
            {
                // Amplitude 0.1 of full scale, each sample written low byte first as little-endian
                // 16-bit PCM.
                short v = (short)(0.1 * 32767 * Math.Sin(2 * Math.PI * 1000 * i / 16000.0));
                pcm.WriteByte((byte)v);
                pcm.WriteByte((byte)(v >> 8));
            }
            pcm.Position = 0;
            KinectSensor sensor = new KinectSensor("tone", KinectStatus.Connected);
            sensor.AudioSource.PcmStream = pcm;

            int received = 0;
            int rate = 0;
            using (SpectrumService spectrum = new SpectrumService())
            {
                spectrum.SetPcmSink((buf, count, hz) =>
                {
                    rate = hz;
                    Interlocked.Add(ref received, count);
                });
                spectrum.AttachSensor(sensor);
                // Waits at most 100 × 50 ms = 5 s for all 8000 samples, then 100 ms more before
                // reading.
                for (int wait = 0; wait < 100 && Volatile.Read(ref received) < samples; wait++)
                {
                    Thread.Sleep(50);
                }
                Thread.Sleep(100);

                Assert.True(spectrum.IsRunning);
                Assert.Equal("KinectSDK", spectrum.CaptureMode);
                // Exactly 8000: the stub stream ends after the tone, so a higher count would mean
                // samples forwarded twice.
                Assert.Equal(samples, received);
                Assert.Equal(16000, rate);

                float[] levels = new float[SpectrumService.BarCount];
                spectrum.CopyLevels(levels, null);
                // 1 kHz is FFT bin 64 of 1024 at 16 kHz; bar 17 spans bins 62 to 67.
                int strongest = 0;
                // Ties keep the lower bar, since only a strictly greater level moves strongest.
                for (int i = 1; i < levels.Length; i++)
                {
                    if (levels[i] > levels[strongest])
                    {
                        strongest = i;
                    }
                }
                Assert.Equal(17, strongest);
            }
        }

        [Fact]
        public void StylesCycleAndAreSetByIdWhateverTheCase()
        {
            SpectrumService spectrum = new SpectrumService();
            Assert.Equal("phosphor", spectrum.StyleId);
            Assert.Equal("Phosphor FFT", spectrum.StyleLabel);

            spectrum.CycleStyle();
            Assert.Equal("classic", spectrum.StyleId);
            Assert.Equal("Classic FFT", spectrum.StyleLabel);

            // Ids match whatever the case, and an unknown id leaves the style as it was.
            spectrum.SetStyle("WIN98");
            Assert.Equal("Win98 wave", spectrum.StyleLabel);
            spectrum.SetStyle("no such style");
            Assert.Equal("win98", spectrum.StyleId);

            // win98 is the last style, so the next one wraps round.
            spectrum.CycleStyle();
            Assert.Equal("phosphor", spectrum.StyleId);
        }
    }
}
