/*
 * Builds sound Functions by nesting FunLib calls. For one harmonic, its pitch curve drives noise,
 * which scales the volume of a base wave, and tremolo then modulates the result. Spectrum adds up
 * every unmuted harmonic, using one shared pitch input, and normalizes the sum. Timbre and
 * HarmonicTimbral then apply the timbre's volume envelope and tremolo. As a side effect, Pitch
 * writes PitchAdjusted on each point of the harmonic.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Controls;

namespace Pelrinor
{
    /// <summary>
    /// Takes a form such as timbre or harmonic,
    /// and makes a mathematical function that describes it.
    /// </summary>
    public static class FunMaster
    {
        public static Function Constant(FunParm parm, IEnumerable<double> tab, bool calcMax)
        {
            return FunLib.Constant(parm, tab.ToArray(), calcMax);
        }

        public static Function KeypointWave(FunParm parm, SndPoint snap, double freq)
        {
            SndHarmonic harm = new SndHarmonic();
            // A single point is wrapped in a new harmonic so BasicWave can be reused with a
            // constant frequency.
            harm.Point_List.Add(snap);
            return FunLib.BasicWave(parm, harm, FunLib.Constant(parm, freq));
        }
        public static Function Pitch(FunParm parm, SndHarmonic harmonic)
        {
            foreach (SndPoint snap in harmonic.Point_List)
            {
                // This overwrites each point in place on every call; for example, Pitch 440 and
                // Speed 0.5 give 220.
                snap.PitchAdjusted = harmonic.Pitch * snap.Basic.Speed;
            }
            return FunLib.VibratoWave(parm, harmonic);
        }

        public static Function HarmonicFull(FunParm parm, SndHarmonic harmonic, Function thPitch)
        {
            Function soundNoise = FunLib.BasicNoise(parm, harmonic, FunMaster.Pitch(parm, harmonic));
            Function sound = FunLib.BasicWave(parm, harmonic, FunLib.Volume(parm, soundNoise, thPitch));
            return FunLib.Volume(parm, sound, FunLib.TremoloWave(parm, harmonic));
        }

        public static Function EnvelopeVolume(FunParm parm, SndTimbre timbre)
        {
            // There are five levels and four times, so the level list has one more entry than the
            // time list.
            Function Res = FunLib.OutlineSharp(parm, FunLib.Constant(parm, new double[] { 0, 1, timbre.Sustain_Volume, timbre.Sustain_Volume, 0 }, false), FunLib.Constant(parm, new double[] { timbre.Attack_Time, timbre.Decay_Time, timbre.Sustain_Time, timbre.Release_Time }, false));
            // calcMax is false above, so the peak is set here to 1, the largest level in the list.
            Res.Max = 1;
            return Res;
        }

        public static Function Spectrum(FunParm parm, SndTimbre timbre)
        {
            SndHarmonic[] harmonics = new SndHarmonic[timbre.Harmonic_List.Count];
            timbre.Harmonic_List.CopyTo(harmonics, 0);
            // This is built once, so every harmonic below gets the same pitch input.
            Function pitchInput = FunLib.BasicNoise(parm, timbre.PitchEnvelope, FunMaster.Pitch(parm, timbre.PitchEnvelope));
            return FunLib.NormalizeDown(parm, FunLib.Add(parm, harmonics
                .Where(harmonic => !harmonic.Mute)
                .Select(harmonic => HarmonicFull(parm, harmonic, pitchInput))
                .ToArray()
            ));
        }

        public static Function HarmonicTimbral(FunParm parm, SndTimbre timbre, SndHarmonic harmonic)
        {
            // A constant envelope pitch is used here in place of the noisy pitch curve that
            // Spectrum uses.
            return FunLib.Volume(parm, HarmonicFull(parm, harmonic, FunLib.Constant(parm, timbre.PitchEnvelope.Pitch)), EnvelopeVolume(parm, timbre), FunLib.TremoloWave(parm, timbre.PitchEnvelope));
        }

        public static Function Timbre(FunParm parm, SndTimbre timbre)
        {
            return FunLib.Volume(parm, Spectrum(parm, timbre), EnvelopeVolume(parm, timbre), FunLib.TremoloWave(parm, timbre.PitchEnvelope));
        }
    }
}
