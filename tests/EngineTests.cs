/*
 * Checks the sound engine by rendering functions sample by sample and measuring the result. Render
 * drives the shared FunParm.Counter from zero to SampleCount, and each Function.Get reads the
 * sample at that counter. The helpers then estimate frequency from rising zero crossings and take
 * peak magnitudes over millisecond windows. The tests cover a whole timbre, one harmonic, muting,
 * buffer stretching and caching, outlines, volume, addition, normalization, noise and the quark
 * wave shapes.
 */
using System;
using System.Linq;
using Xunit;

namespace Pelrinor.Tests
{
    /// <summary>
    /// The sound engine: the samples that Play and Export write (FunMaster.Timbre), a harmonic or
    /// keypoint played alone (FunMaster.HarmonicTimbral), and the FunLib and Function rules.
    /// </summary>
    public class EngineTests
    {
        /// <summary>
        /// Counter is both the loop index and the position every function in the graph reads, so
        /// parm.Counter is left at SampleCount afterwards.
        /// </summary>
        private static double[] Render(Function function, FunParm parm)
        {
            double[] samples = new double[parm.SampleCount];
            for (parm.Counter = 0; parm.Counter < parm.SampleCount; parm.Counter++)
            {
                samples[parm.Counter] = function.Get();
            }
            return samples;
        }

        private static double RisingCrossingsPerSecond(double[] samples, FunParm parm)
        {
            int crossings = 0;
            for (int i = 1; i < samples.Length; i++)
            {
                if (samples[i - 1] < 0 && samples[i] >= 0)
                {
                    crossings++;
                }
            }
            // Scales the count from the rendered length to one second, N × SamplesPerSecond /
            // length, so a 440 Hz tone reads about 440 whatever the render length.
            return crossings * (double)parm.SamplesPerSecond / samples.Length;
        }

        private static double Loudest(double[] samples, double fromMs, double toMs)
        {
            // Converts milliseconds to sample indexes at 44.1 per ms, the rate behind the 24696
            // samples (560 ms × 44.1) asserted below.
            return samples.Skip((int)(fromMs * 44.1)).Take((int)((toMs - fromMs) * 44.1)).Max(s => Math.Abs(s));
        }

        [Fact]
        public void TimbreSamplesFollowTheEnvelopeAtThePitch()
        {
            SndTimbre timbre = new SndTimbre(true);
            FunParm parm = new FunParm(timbre.Total_Time);

            double[] samples = Render(FunMaster.Timbre(parm, timbre), parm);

            Assert.Equal(24696, samples.Length);
            Assert.All(samples, s => Assert.InRange(s, -1, 1));
            Assert.Equal(0, samples[0]);
            // The render must start and end near silence, with its peak between 100 and 200 ms
            // held just under 0.5.
            Assert.True(Loudest(samples, 0, 0.5) < 0.06);
            Assert.InRange(Loudest(samples, 100, 200), 0.45, 0.5);
            Assert.True(Loudest(samples, 559, 560) < 0.01);
            // About 440 crossings per second is the default 440 Hz pitch at harmonic ratio 1.
            Assert.InRange(RisingCrossingsPerSecond(samples, parm), 430, 450);
        }

        [Fact]
        public void MutedHarmonicAddsNothing()
        {
            SndTimbre timbre = new SndTimbre(true);
            FunParm parm = new FunParm(timbre.Total_Time);
            double[] alone = Render(FunMaster.Timbre(parm, timbre), parm);
            SndHarmonic muted = (SndHarmonic)timbre.Harmonic_List[0].Clone();
            // At ratio 3 the copy would change the sound if played; the last assert shows it does
            // once unmuted.
            muted.Pitch = 3;
            muted.Mute = true;
            timbre.Harmonic_List.Add(muted);

            Assert.Equal(alone, Render(FunMaster.Timbre(parm, timbre), parm));

            muted.Mute = false;
            Assert.NotEqual(alone, Render(FunMaster.Timbre(parm, timbre), parm));
        }

        [Fact]
        public void HarmonicPlaysAtItsRatioOfThePitch()
        {
            SndTimbre timbre = new SndTimbre(true);
            SndHarmonic harmonic = timbre.Harmonic_List[0];
            harmonic.Pitch = 2;
            FunParm parm = new FunParm(timbre.Total_Time);

            double[] samples = Render(FunMaster.HarmonicTimbral(parm, timbre, harmonic), parm);

            // Ratio 2 of the 440 Hz pitch gives about 880 crossings per second.
            Assert.InRange(RisingCrossingsPerSecond(samples, parm), 870, 890);
        }

        [Fact]
        public void BuffersStretchToTheSampleCountAndCacheEachSample()
        {
            FunParm parm = new FunParm { SampleCount = 5 };
            Function ramp = new Function(parm, new double[] { 0, 10 });
            parm.Counter = 1;
            // The two-entry buffer is stretched over five samples: counter 1 reads 10 × 1/5 = 2.
            // After Buffer[1] becomes 20, counter 1 still reads the cached 2, while counter 4, not
            // yet read, gives 20 × 4/5 = 16.
            Assert.Equal(2, ramp.Get(), 10);
            ramp.Buffer[1] = 20;
            Assert.Equal(2, ramp.Get(), 10);
            parm.Counter = 4;
            Assert.Equal(16, ramp.Get(), 10);

            Function same = new Function(parm, new double[] { 1, 2, 3, 4, 5 });
            parm.Counter = 3;
            // A buffer already SampleCount long is read as it stands: counter 3 gives the fourth
            // entry, 4.
            Assert.Equal(4, same.Get());
            // The array constructor sums its functions, 4 + 8 = 12; the two-function constructor
            // multiplies them, 4 × 8 = 32.
            Assert.Equal(12, new Function(parm, new[] { same, new Function(parm, 8.0) }).Get());
            Assert.Equal(32, new Function(parm, same, new Function(parm, 8.0)).Get());
        }

        [Fact]
        public void OutlineJoinsPointsOverTheirLengths()
        {
            FunParm parm = new FunParm();
            Function outline = FunLib.OutlineSharp(parm, FunLib.Constant(parm, new double[] { 0, 1, 0 }, false), FunLib.Constant(parm, new double[] { 100, 50 }, false));

            // Each length covers one segment, 100 samples from 0 to 1 and then 50 from 1 to 0, so
            // samples 50 and 125 each sit halfway, at 0.5.
            Assert.Equal(150, outline.Buffer.Length);
            Assert.Equal(0, outline.Buffer[0]);
            Assert.Equal(0.5, outline.Buffer[50], 10);
            Assert.Equal(1, outline.Buffer[100]);
            Assert.Equal(0.5, outline.Buffer[125], 10);
            Assert.Throws<ArgumentException>(() => FunLib.OutlineSharp(parm, FunLib.Constant(parm, 1.0), FunLib.Constant(parm, 1.0)));
        }

        [Fact]
        public void VolumeAddAndNormalizeKeepTrackOfTheMaximum()
        {
            FunParm parm = new FunParm { SampleCount = 4 };
            Function wave = FunLib.Constant(parm, new double[] { 0.5, -0.5, 0.25, 0 }, true);

            // Volume short-cuts: a zero factor gives the number 0, factors of 1 hand back the same
            // wave object, and two constants multiply to 6.
            Assert.True(FunLib.Volume(parm, wave, FunLib.Constant(parm, 0)).isNumber(0));
            Assert.Same(wave, FunLib.Volume(parm, FunLib.Constant(parm, 1), wave));
            Assert.Equal(6, FunLib.Volume(parm, FunLib.Constant(parm, 2), FunLib.Constant(parm, 3)).Buffer[0]);
            Assert.Equal(0.25, FunLib.Volume(parm, wave, FunLib.Constant(parm, new double[] { 0.25, 0.5 }, true)).Max);
            Assert.Same(wave, FunLib.Volume(parm, FunLib.Constant(parm, 1), wave, FunLib.Constant(parm, 1)));

            Function sum = FunLib.Add(parm, new[] { wave, new Function(parm, new double[] { 1, 1, 1, 1 }), FunLib.Constant(parm, 3) });
            Assert.Equal(2.5, sum.Max);
            Assert.True(FunLib.Add(parm, new Function[0]).isNumber(0));

            Function normalized = FunLib.NormalizeDown(parm, sum);
            Assert.Equal(1, normalized.Max.Value, 10);
            parm.Counter = 0;
            // NormalizeDown scales by 1 / Max = 1 / 2.5 = 0.4, so the first sample, 0.5 + 1 + 3 =
            // 4.5, reads 1.8.
            Assert.Equal((0.5 + 1 + 3) * 0.4, normalized.Get(), 10);
            // A wave whose Max is 0.5 is already at most 1 and comes back as the same object.
            Assert.Same(wave, FunLib.NormalizeDown(parm, wave));
        }

        [Fact]
        public void SimpleNoiseWithNoDepthPassesTheInputOn()
        {
            SndHarmonic harmonic = new SndHarmonic();
            for (int i = 0; i < 3; i++)
            {
                harmonic.Point_List.Add(new SndPoint());
                harmonic.Point_List[i].Basic.Noise_Speed = 44100;
            }
            harmonic.Point_List[0].Basic.Noise_Depth = 0.5;
            FunParm parm = new FunParm { SampleCount = 10 };

            double[] samples = Render(FunLib.BasicNoise(parm, harmonic, FunLib.Constant(parm, 0.25)), parm);

            // Only the first of three points has noise depth, so from sample 5 of 10 onward the
            // input passes unchanged.
            Assert.All(samples.Skip(5), s => Assert.Equal(0.25, s));
        }

        private static double Shape(SndQuark quark, double x)
        {
            // With no frequency the cycle position stays where it is put.
            Function instance = new Function(new FunParm(), 0.0) { dCounter = x };
            return FunLib.QuarkWave(instance, 0, quark, quark, 0);
        }

        [Fact]
        public void QuarkWaveShapesTheSine()
        {
            // Position is in cycles: 0.25 is the sine's peak, 1.
            Assert.Equal(1, Shape(new SndQuark(), 0.25), 10);
            // A full triangle rises linearly and reaches 0.5 one eighth of a cycle in.
            Assert.Equal(0.5, Shape(new SndQuark { Shape_Triangularity = 1 }, 0.125), 10);
            // Full squareness gives +1 in the first half cycle and -1 in the second.
            Assert.Equal(1, Shape(new SndQuark { Shape_Squareness = 1 }, 0.1));
            Assert.Equal(-1, Shape(new SndQuark { Shape_Squareness = 1 }, 0.6));
            // Where the sine is 0.6, squareness 0.25 lifts the value to 0.8.
            Assert.Equal(0.8, Shape(new SndQuark { Shape_Squareness = 0.25 }, Math.Asin(0.6) / (2 * Math.PI)), 10);
            // Phase 0.25 moves the peak from 0.25 to 0.5 of the cycle, and skew 0.2 moves it to
            // 0.3.
            Assert.Equal(1, Shape(new SndQuark { Shape_Phase = 0.25 }, 0.5), 10);
            Assert.Equal(1, Shape(new SndQuark { Shape_Skew = 0.2 }, 0.3), 10);
            Assert.Equal(0.5, Shape(new SndQuark { Shape_Center_Line = 0.5 }, 0), 10);
            Assert.Equal(1, Shape(new SndQuark { Shape_Center_Line = 0.5 }, 0.25));
            Assert.Equal(-1, Shape(new SndQuark { Shape_Center_Line = 0.5 }, 0.75), 10);

            SndQuark q1 = new SndQuark(), q2 = new SndQuark { Shape_Triangularity = 1 };
            Function instance = new Function(new FunParm(), 0.0) { dCounter = 0.125 };
            // Weight 0.5 averages the sine's sin(π/4) with the triangle's 0.5 at the same
            // position.
            Assert.Equal(Function.WeightAvg(Math.Sin(Math.PI / 4), 0.5, 0.5), FunLib.QuarkWave(instance, 0, q1, q2, 0.5), 10);
        }
    }
}
