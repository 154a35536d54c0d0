/*
 * Builds Function objects that produce samples, either as fixed numbers or from per-sample
 * callbacks. Callbacks get an instance, an input value, two neighbouring SndPoint values and a
 * weight, and blend the points' quark settings by that weight. Each factory scans a harmonic's
 * Point_List and then either returns a constant or the input unchanged, or picks a cheap sine-only
 * or noise-only callback, or picks the full callback. Callback state lives on the Function
 * instance (dCounter, lenght, val1, val2, tmpRnd, tmpPhaseLast), while every random draw shares
 * one static rnd. Max is kept as an upper bound that NormalizeDown and Add read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Pelrinor
{
  /// <summary>
  /// All random draws in this class, whether noise targets, per-cycle weakening or fixed random
  /// volumes, come from the single unseeded rnd declared at the bottom.
  /// </summary>
  internal static class FunLib
  {
    //summary
    //Performs sum operation on a whole tab
    public static Double Sum(Double[] tab)
    {
      // Starts at 0, so an empty tab returns 0; NaN or infinite entries pass straight into the
      // result.
      Double sum = 0;
      foreach (Double d in tab)
        sum += d;
      return sum;
    }

    public static Function Constant(FunParm parm, Double a)
    {
      // Only the value is handed to Function here; Max is left as the constructor sets it, unlike
      // the array overloads below.
      return new Function(parm, a);
    }

    public static Function Constant(FunParm parm, Double a, Double b)
    {
      // Packs the two values into an array and always computes Max, e.g. (0.2, 0.8) gives Max 0.8.
      return Constant(parm, new Double[] { a, b }, true);
    }

    public static Function Constant(FunParm parm, Double[] tab, Boolean calcMax)
    {
      Function f = new Function(parm, tab);
      if (calcMax)
      {
        // Max starts at 0, not at the first entry, so a tab of only negatives such as {-3, -1}
        // ends with Max 0, and an empty tab also gives 0.
        f.Max = 0;
        foreach (Double d in tab)
          if (d > f.Max)
            f.Max = d;
      }
      return f;
    }

    public static Function Volume(FunParm parm, Function input, Function volume)
    {
      // The zero check comes first, so a zero operand wins even if the other is 1; the isNumber(1)
      // shortcuts then return the other operand object itself rather than a new Function.
      if (input.isNumber(0) || volume.isNumber(0))
        return new Function(parm, 0);
      if (input.isNumber(1))
        return volume;
      if (volume.isNumber(1))
        return input;
      // Two plain numbers fold into one constant, e.g. 0.5 and 4 give a constant 2.
      if (input.isNumber() && volume.isNumber())
        return Constant(parm, input.Buffer[0] * volume.Buffer[0]);
      
      Function r = new Function(parm, input, volume);
      // As nullable doubles, if either Max has no value the product has none either.
      r.Max = input.Max * volume.Max;
      return r;
    }

    public static Function Volume(FunParm parm, Function in1, Function in2, Function in3)
    {
      // Any isNumber(1) operand is dropped and the other two go through the two-operand Volume,
      // which can fold them further; without such a shortcut, three plain numbers are not folded.
      if (in1.isNumber(0) || in2.isNumber(0) || in3.isNumber(0))
        return new Function(parm, 0);
      if (in1.isNumber(1))
        return Volume(parm, in2, in3);
      if (in2.isNumber(1))
        return Volume(parm, in1, in3);
      if (in3.isNumber(1))
        return Volume(parm, in1, in2);
      Function r = new Function(parm, in1, in2, in3);
      r.Max = in1.Max * in2.Max * in3.Max;
      return r;
    }

    public static Function Add(FunParm parm, Function[] inputs)
    {
      // An empty inputs array returns a constant 0 instead of building a sum Function.
      if (inputs.Length > 0)
      {
        Function r = new Function(parm, inputs);
        // Each input adds its own Max when that is known and at most 1, otherwise 1, so inputs
        // with Max 0.5, no value and 3 give 0.5 + 1 + 1 = 2.5.
        r.Max = 0;
        foreach (Function f in inputs)
          if (f.Max <= 1 && f.Max.HasValue)
            r.Max += f.Max;
          else
            r.Max += 1;

        return r;
      }
      else
        return Constant(parm, 0);
    }

    public static Function NormalizeDown(FunParm parm, Function input)
    {
      // Only a known Max above 1 triggers scaling, e.g. Max 4 multiplies the input by a constant
      // 0.25 via Volume; otherwise the same input object is returned.
      if (input.Max > 1 && input.Max.HasValue)
        return Volume(parm, input, new Function(parm, 1 / input.Max.Value));
      return input;
    }

    public static Function LoadFile(String path)
    {
      // FileMode.Open throws if the path does not exist; the opened stream goes to the Function
      // constructor with a fresh FunParm and is not closed here.
      return new Function(new FunParm(), new FileStream(path, FileMode.Open, FileAccess.Read));
    }

    public static Function OutlineSharp(FunParm parm, Function points, Function lengths)
    {
      // Each edge runs between two neighbouring points, so n edge lengths need n + 1 points.
      if (points.Buffer.Length != lengths.Buffer.Length + 1)
        throw new ArgumentException("There must be one more Point than Edge lenght number to draw an Outline");
      // The buffer size is the total length truncated to int, e.g. points {0, 1, 0} and lengths
      // {2, 3} give 5 samples: 2 from the edge 0 to 1, then 3 from the edge 1 to 0.
      Function outline = new Function(parm, new Double[(int)Sum(lengths.Buffer)]);
      int outPos = 0;
      for (int pointPos = 0; pointPos < lengths.Buffer.Length; pointPos++)
      {
        // Each edge gets its own FunParm whose SampleCount is that edge's length, and its
        // two-point Constant is read by Get once per step while Counter runs from 0 up to the
        // length.
        FunParm edgeParm = new FunParm() { SampleCount = (int)lengths.Buffer[pointPos] };
        Function edge = Constant(edgeParm, points.Buffer[pointPos], points.Buffer[pointPos + 1]);
        edgeParm.Counter = 0;
        // The sum of truncated edge lengths never exceeds the truncated total, so outPos stays
        // inside the buffer; with lengths 1.5 and 1.5 the last of 3 samples keeps its default 0.
        while (edgeParm.Counter < (int)lengths.Buffer[pointPos])
        {
          outline.Buffer[outPos] = edge.Get();
          outPos++;
          edgeParm.Counter++;
        }
      }
      return outline;
    }

    /// <summary>
    /// Draws a fresh random factor every sample, with no interpolation, and never returns below 0.
    /// With no depth it returns the input unchanged.
    /// </summary>
    public static Double QuarkNoiseSimple(Function instance, SndQuark q1, SndQuark q2, Double weight, Double input)
    {
      // A zero blended depth returns input untouched without using a random number.
      Double strength = Function.WeightAvg(q1.Noise_Depth, q2.Noise_Depth, weight);
      if (strength == 0)
        return input;
      // The factor is uniform in [1 - strength, 1 + strength), e.g. strength 0.3 scales input by
      // 0.7 to 1.3.
      Double output = input * ((rnd.NextDouble() * 2 - 1) * strength + 1);
      // Only a strength above 1 can make the factor negative; such outputs are clamped to 0.
      if (output >= 0)
        return output;
      return 0;
    }

    public static Double BasicNoiseSimple(Function instance, Double input, SndPoint point1, SndPoint point2, Double weight)
    {
      // Adapts the quark routine to the per-point callback shape by picking each point's Basic
      // quark and moving input to the last argument.
      return QuarkNoiseSimple(instance, point1.Basic, point2.Basic, weight, input);
    }

    public static Double QuarkNoise(Function instance, SndQuark q1, SndQuark q2, Double weight, Double input)
    {
      Double strength = Function.WeightAvg(q1.Noise_Depth, q2.Noise_Depth, weight);
      Double speed = Function.WeightAvg(q1.Noise_Speed, q2.Noise_Speed, weight);
      // dCounter counts samples within the current segment and lives on the Function, so each
      // noise Function keeps its own position.
      instance.dCounter++;
      // Segment length is recomputed every call from the blended speed, e.g. 44100 samples per
      // second and speed 10 give 4410 samples between random targets.
      Double secLength = instance.parm.SamplesPerSecond / speed;
      // A speed of 0 gives an infinite or NaN length, so the whole SampleCount becomes one
      // segment.
      if (Double.IsInfinity(secLength) || Double.IsNaN(secLength))
        instance.lenght = instance.parm.SampleCount;
      else
        instance.lenght = secLength;
      // At a segment end the old target becomes the start value and a new target in [-1, 1) is
      // drawn; the blend below uses dCounter / lenght as its weight.
      if (instance.dCounter >= instance.lenght)
      {
        instance.dCounter = 0;
        instance.val1 = instance.val2;
        instance.val2 = rnd.NextDouble() * 2 - 1;
      }
      Double output = input * (Function.WeightAvg(instance.val1, instance.val2, (instance.dCounter / instance.lenght)) * strength + 1);
      if (output >= 0)
        return output;
      return 0;
    }

    public static Double BasicNoise(Function instance, Double input, SndPoint point1, SndPoint point2, Double weight)
    {
      return QuarkNoise(instance, point1.Basic, point2.Basic, weight, input);
    }


    public static Function BasicNoise(FunParm parm, SndHarmonic harmonic, Function input)
    {
      Boolean foundSth = false;
      Boolean simple = true;
      foreach (SndPoint point in harmonic.Point_List)
      {
        // foundSth notes any Basic noise depth; simple stays true only if every point's speed is
        // at least half SamplesPerSecond, e.g. 22050 or more at 44100.
        if (point.Basic.Noise_Depth > 0)
          foundSth = true;
        if (point.Basic.Noise_Speed < parm.SamplesPerSecond / 2)
          simple = false;
        
      }
      // With no depth anywhere, including an empty Point_List, the input Function itself is
      // returned.
      if (!foundSth)
        return input;
      if (simple)
        return new Function(parm, BasicNoiseSimple, input, harmonic);
      // The shared parm counter is reset before building the stateful noise Function.
      parm.ResetCounter();
      // freq holds a length in samples, taken from the first point's speed only; QuarkNoise
      // overwrites it on each call from the blended speeds.
      Double freq = parm.SamplesPerSecond / harmonic.Point_List[0].Basic.Noise_Speed;
      // When the first point's speed is 0, a single point gets one random volume for the whole
      // sound through Volume, or constant 0 if that volume is negative; several points use
      // SampleCount as the length.
      if (Double.IsInfinity(freq))
      {
        if (harmonic.Point_List.Count == 1)
        {
          Double volume = 1 + harmonic.Point_List[0].Basic.Noise_Depth * (rnd.NextDouble() * 2 - 1);
          if (volume >= 0)
            return Volume(parm, input, Constant(parm, volume));
          else
            return Constant(parm, 0);
        }
        else
          freq = parm.SampleCount;
      }
      // dCounter = freq + 1 is already past the length, so the first call starts a new segment at
      // once, with val1 taking the initial val2 of 1 and val2 a random target.
      return new Function(parm, BasicNoise, input, harmonic) { val2 = 1, dCounter = freq + 1, lenght = freq };
        
    }

    public static Double VibratoNoise(Function instance, Double _obsolete, SndPoint point1, SndPoint point2, Double weight)
    {
      // The input value is ignored; passing 1 makes the result a pure factor around 1 from the
      // Vibrato quarks.
      return QuarkNoise(instance, point1.Vibrato, point2.Vibrato, weight, 1);
    }

    public static Double VibratoNoiseSimple(Function instance, Double _obsolete, SndPoint point1, SndPoint point2, Double weight)
    {
        return QuarkNoiseSimple(instance, point1.Vibrato, point2.Vibrato, weight, 1);
    }

    public static Function VibratoNoise(FunParm parm, SndHarmonic harmonic)
    {
      Boolean foundSth = false;
      Boolean simple = true;
      foreach (SndPoint point in harmonic.Point_List)
      {
        if (point.Vibrato.Noise_Depth > 0)
          foundSth = true;
        if (point.Vibrato.Noise_Speed < parm.SamplesPerSecond / 2)
          simple = false;
      }
      // Constant 1 leaves the vibrato speed unchanged when VibratoWave multiplies it by this
      // noise.
      if (!foundSth)
        return Constant(parm, 1);
      if (simple)
        return new Function(parm, VibratoNoiseSimple, null, harmonic);
        
      parm.ResetCounter();
      Double freq = parm.SamplesPerSecond / harmonic.Point_List[0].Vibrato.Noise_Speed;
      if (Double.IsInfinity(freq))
      {
        if (harmonic.Point_List.Count == 1)
        {
          // With a single point and zero speed, one random factor is fixed for the whole sound,
          // clamped at 0.
          Double vibrato = 1 + harmonic.Point_List[0].Vibrato.Noise_Depth * (rnd.NextDouble() * 2 - 1);
          if (vibrato >= 0)
            return Constant(parm, vibrato);
          else
            return Constant(parm, 0);
        }
        else
          freq = parm.SampleCount;
      }
      return new Function(parm, VibratoNoise, null, harmonic) { val2 = 1, dCounter = freq + 1, lenght = freq};
    }

    public static Double TremoloNoise(Function instance, Double _obsolete, SndPoint point1, SndPoint point2, Double weight)
    {
      return QuarkNoise(instance, point1.Tremolo, point2.Tremolo, weight, 1);
    }

    public static Double TremoloNoiseSimple(Function instance, Double _obsolete, SndPoint point1, SndPoint point2, Double weight)
    {
        return QuarkNoiseSimple(instance, point1.Tremolo, point2.Tremolo, weight, 1);
    }

    public static Function TremoloNoise(FunParm parm, SndHarmonic harmonic)
    {
      Boolean foundSth = false;
      Boolean simple = true;
      foreach (SndPoint point in harmonic.Point_List)
      {
        if (point.Tremolo.Noise_Depth > 0)
          foundSth = true;
        if (point.Tremolo.Noise_Speed < parm.SamplesPerSecond / 2)
          simple = false;
      }
      // Constant 1 leaves the tremolo speed unchanged when TremoloWave multiplies it by this
      // noise.
      if (!foundSth)
        return Constant(parm, 1);
      if (simple)
        return new Function(parm, TremoloNoiseSimple, null, harmonic);
      // Same length rule as VibratoNoise, read from the Tremolo quark.
      parm.ResetCounter();
      Double freq = parm.SamplesPerSecond / harmonic.Point_List[0].Tremolo.Noise_Speed;
      if (Double.IsInfinity(freq))
      {
        if (harmonic.Point_List.Count == 1)
        {
          Double tremolo = 1 + harmonic.Point_List[0].Tremolo.Noise_Depth * (rnd.NextDouble() * 2 - 1);
          if (tremolo >= 0)
            return Constant(parm, tremolo);
          else
            return Constant(parm, 0);
        }
        else
          freq = parm.SampleCount;
      }
      return new Function(parm, TremoloNoise, null, harmonic) { val2 = 1, dCounter = freq + 1, lenght = freq };
    }

    public static Function Constant(FunParm parm, IEnumerable<double> tab, bool calcMax)
    {
      // Materializes the sequence once, so the array overload can both build the Function and scan
      // it for Max.
      return Constant(parm, tab.ToArray(), calcMax);
    }

    public static Double QuarkWave(Function instance, Double freq, SndQuark q1, SndQuark q2, Double weight)
    {
      // dCounter is a phase in cycles, advanced by freq / SamplesPerSecond and kept to its
      // fractional part, e.g. 441 Hz at 44100 adds 0.01 per sample.
      instance.dCounter += freq / instance.parm.SamplesPerSecond;
      instance.dCounter -= (int)instance.dCounter;
      Double tri = q1.Shape_Triangularity;
      Double squ = q1.Shape_Squareness;
      Double phase = q1.Shape_Phase;
      Double skew = q1.Shape_Skew;
      Double center = q1.Shape_Center_Line;
      Double dim = q1.Shape_Weaken_Variance;
      // Shape values come from q1 alone when both arguments are the same quark; otherwise each is
      // blended by weight.
      if (q1 != q2)
      {
        tri = Function.WeightAvg(q1.Shape_Triangularity, q2.Shape_Triangularity, weight);
        squ = Function.WeightAvg(q1.Shape_Squareness, q2.Shape_Squareness, weight);
        phase = Function.WeightAvg(q1.Shape_Phase, q2.Shape_Phase, weight);
        skew = Function.WeightAvg(q1.Shape_Skew, q2.Shape_Skew, weight);
        center = Function.WeightAvg(q1.Shape_Center_Line, q2.Shape_Center_Line, weight);
        dim = Function.WeightAvg(q1.Shape_Weaken_Variance, q2.Shape_Weaken_Variance, weight);
      }
      // One wrap brings x back into [0, 1] for phases within one cycle.
      Double x = (instance.dCounter - phase);
      if (x < 0)
        x++;
      if (x > 1)
        x--;
      // Skew remaps x piecewise so the sine's peak moves to 0.25 + 0.25 * skew and its trough to
      // 0.75 - 0.25 * skew, with pieces meeting at 0.25, 0.5 and 0.75; e.g. skew 0.2 puts the peak
      // at 0.3 and the trough at 0.7.
      if (skew != 0)
      {
        if (x < 0.5)
        {
          if (x < 0.25 + 0.25 * skew)
            x /= skew + 1;
          else
            x = (x - 0.5 * skew) / (1 - skew);
        }
        else
        {
          if (x < 0.75 - 0.25 * skew)
            x = (x - 0.5 * skew) / (1 - skew);
          else
            x = (x + skew) / (skew + 1);
        }
      }
      Double result = Math.Sin(x * Math.PI * 2);
      // The triangle shares the sine's phase, reaching 1 at 0.25 and -1 at 0.75, and tri weights
      // the blend between them.
      if (tri > 0)
      {
        Double triResult = 0;
        if (x < 0.25)
          triResult = x * 4;
        else
          if (x < 0.75)
            triResult = 2 - 4 * x;
          else
            triResult = 4 * x - 4;
        result = Function.WeightAvg(result, triResult, tri);
      }
      // Squareness becomes a clip level of 1 - squareness: 0.25 gives 0.75, so 0.5 becomes 0.667
      // and 0.9 saturates to 1; squareness 0 leaves the wave as is, while 1 or more gives a full
      // square where an exact 0 maps to 1.
      if (squ < 1)
        squ = 1 - squ;
      else
        squ = 0;
      if (squ != 1)
      {
        if (result > squ || result < -squ || squ == 0)
        {
          if (result < 0)
            result = -1;
          else
            result = 1;
        }
        else
          result /= squ;
      }
      // Whenever x does not increase, as when the cycle wraps, a new divisor in [1, 1 + dim) is
      // drawn, so each cycle is weakened by its own random amount.
      if (dim > 0 && freq > 0)
      {
        if (instance.tmpPhaseLast >= x)
          instance.tmpRnd = 1 + dim * rnd.NextDouble();
        result /= instance.tmpRnd;
        instance.tmpPhaseLast = x;
      }
      // A positive center line lifts the wave while keeping -1 at -1, e.g. 0.5 maps 0 to 0.5 and 1
      // to 2, clipped to 1; a negative one lowers it while keeping 1 at 1.
      if (center != 0)
      {
        if (center > 0)
        {
          result = result * (1 + center) + center;
        }
        else
        {
          result = result * (1 - center) + center;
        }
        if (result < -1)
          result = -1;
        if (result > 1)
          result = 1;
      }
      return result;
    }

    public static Double BasicWave(Function instance, Double freq, SndPoint point1, SndPoint point2, Double weight)
    {
      return QuarkWave(instance, freq, point1.Basic, point2.Basic, weight);
    }

    public static Double VibratoWave(Function instance, Double noise, SndPoint point1, SndPoint point2, Double weight)
    {
      // The noise value scales the vibrato speed, so noise varies the vibrato rate rather than the
      // pitch directly.
      Double freq = Function.WeightAvg(point1.Vibrato.Speed, point2.Vibrato.Speed, weight) * noise;
      Double depth = Function.WeightAvg(point1.Vibrato.Depth, point2.Vibrato.Depth, weight);
      Double pitch = Function.WeightAvg(point1.PitchAdjusted, point2.PitchAdjusted, weight);
      // The blended pitch swings by depth, e.g. pitch 440 and depth 0.02 give 431.2 to 448.8;
      // negative results clamp to 0.
      Double output = pitch * (1 + depth * QuarkWave(instance, freq, point1.Vibrato, point2.Vibrato, weight));
      if (output >=0)
        return output;
      return 0;
    }

    public static Double BasicWaveSimple(Function instance, Double freq, SndPoint point1, SndPoint point2, Double weight)
    {
      // Uses the same phase accumulator as QuarkWave with only phase applied; with every other
      // shape value at 0 the output matches QuarkWave's plain sine.
      instance.dCounter += freq / instance.parm.SamplesPerSecond;
      instance.dCounter -= (int)instance.dCounter;
      Double phase = instance.dCounter - Function.WeightAvg(point1.Basic.Shape_Phase, point2.Basic.Shape_Phase, weight);
      if (phase < 0)
        phase++;
      if (phase > 1)
        phase--;
      return Math.Sin(phase * Math.PI * 2);
    }

    public static Double VibratoWaveSimple(Function instance, Double noise, SndPoint point1, SndPoint point2, Double weight)
    {
      Double freq = Function.WeightAvg(point1.Vibrato.Speed, point2.Vibrato.Speed, weight) * noise;
      Double depth = Function.WeightAvg(point1.Vibrato.Depth, point2.Vibrato.Depth, weight);
      Double pitch = Function.WeightAvg(point1.PitchAdjusted, point2.PitchAdjusted, weight);
      // Inline sine-only counterpart of VibratoWave, chosen when no Vibrato shape value besides
      // phase is set.
      instance.dCounter += freq / instance.parm.SamplesPerSecond;
      instance.dCounter -= (int)instance.dCounter;
      Double phase = instance.dCounter - Function.WeightAvg(point1.Vibrato.Shape_Phase, point2.Vibrato.Shape_Phase, weight);
      if (phase < 0)
        phase++;
      if (phase > 1)
        phase--;
      Double output = pitch * (1 + depth * Math.Sin(phase * Math.PI * 2));
      if (output >= 0)
        return output;
      return 0;
    }

    public static Function BasicWave(FunParm parm, SndHarmonic harmonic, Function freq)
    {
      Function f = null;
      Boolean simple = true;
      foreach (SndPoint point in harmonic.Point_List)
      {
        // Any non-zero shape value other than phase on any point forces the full QuarkWave path.
        if (point.Basic.Shape_Center_Line != 0 ||
          point.Basic.Shape_Skew != 0 ||
          point.Basic.Shape_Squareness != 0 ||
          point.Basic.Shape_Triangularity != 0 ||
          point.Basic.Shape_Weaken_Variance != 0)
          simple = false;
      }
      if (simple)
        f = new Function(parm, BasicWaveSimple, freq, harmonic);
      else
        f = new Function(parm, BasicWave, freq, harmonic);
      f.Max = 1;
      // Starts the phase accumulator at the beginning of a cycle.
      f.dCounter = 0;
      return f;
    }

    public static Function VibratoWave(FunParm parm, SndHarmonic harmonic)
    {
      Function f = null;
      Boolean simple = true;
      Boolean found = false;
      foreach(SndPoint point in harmonic.Point_List)
        if (point.Vibrato.Depth > 0)
          found = true;
      // With no vibrato depth anywhere, the result is the per-point pitches as a constant list,
      // with Max left uncomputed.
      if (!found)
        return Constant(parm, harmonic.Point_List.Select(keypoint => keypoint.PitchAdjusted), false);
      foreach (SndPoint point in harmonic.Point_List)
      {
        if (point.Vibrato.Shape_Center_Line != 0 ||
          point.Vibrato.Shape_Skew != 0 ||
          point.Vibrato.Shape_Squareness != 0 ||
          point.Vibrato.Shape_Triangularity != 0 ||
          point.Vibrato.Shape_Weaken_Variance != 0)
          simple = false;
      }
      // Each branch builds its own VibratoNoise Function as input, which resets the shared parm
      // counter when that noise is stateful.
      if (simple)
        f = new Function(parm, VibratoWaveSimple, VibratoNoise(parm, harmonic), harmonic);
      else
        f = new Function(parm, VibratoWave, VibratoNoise(parm, harmonic), harmonic);
      return f;
    }

    public static Double TremoloWave(Function instance, Double noise, SndPoint point1, SndPoint point2, Double weight)
    {
      Double freq = Function.WeightAvg(point1.Tremolo.Speed, point2.Tremolo.Speed, weight) * noise;
      Double depth = Function.WeightAvg(point1.Tremolo.Depth, point2.Tremolo.Depth, weight);
      Double volume = Function.WeightAvg(point1.VolAdjusted, point2.VolAdjusted, weight);
      // The factor runs from 1 at the wave's minimum to 1 - depth at its maximum, e.g. depth 0.4
      // swings between full and 0.6 of the volume; depths over 1 clamp at 0.
      Double output = volume * (1 - 0.5 * depth * (1 + QuarkWave(instance, freq, point1.Tremolo, point2.Tremolo, weight)));
      if (output >= 0)
        return output;
      return 0;
    }

    public static Double TremoloWaveSimple(Function instance, Double noise, SndPoint point1, SndPoint point2, Double weight)
    {
      Double freq = Function.WeightAvg(point1.Tremolo.Speed, point2.Tremolo.Speed, weight) * noise;
      Double depth = Function.WeightAvg(point1.Tremolo.Depth, point2.Tremolo.Depth, weight);
      Double volume = Function.WeightAvg(point1.VolAdjusted, point2.VolAdjusted, weight);
      // Sine-only counterpart of TremoloWave for quarks with no shape values besides phase.
      instance.dCounter += freq / instance.parm.SamplesPerSecond;
      instance.dCounter -= (int)instance.dCounter;
      Double phase = instance.dCounter - Function.WeightAvg(point1.Tremolo.Shape_Phase, point2.Tremolo.Shape_Phase, weight);
      if (phase < 0)
        phase++;
      if (phase > 1)
        phase--;
      Double output = volume * (1 - 0.5 * depth * (1 + Math.Sin(phase * Math.PI * 2)));
      if (output >= 0)
        return output;
      return 0;
    }

    public static Function TremoloWave(FunParm parm, SndHarmonic harmonic)
    {
      Function f = null;
      Boolean simple = true;
      Boolean found = false;
      foreach (SndPoint point in harmonic.Point_List)
      {
        // VolAdjusted is written on every point before anything reads it, so both the constant and
        // the wave paths see basic depth times harmonic volume; the harmonic's points change in
        // place.
        point.VolAdjusted = point.Basic.Depth * harmonic.Volume;
        if (point.Tremolo.Depth > 0)
          found = true;
      }
      if (!found)
        f = Constant(parm, harmonic.Point_List.Select(keypoint => keypoint.VolAdjusted), false);
      else
      {
        foreach (SndPoint point in harmonic.Point_List)
        {
          if (point.Tremolo.Shape_Center_Line != 0 ||
            point.Tremolo.Shape_Skew != 0 ||
            point.Tremolo.Shape_Squareness != 0 ||
            point.Tremolo.Shape_Triangularity != 0 ||
            point.Tremolo.Shape_Weaken_Variance != 0)
            simple = false;
        }
        if (simple)
          f = new Function(parm, TremoloWaveSimple, TremoloNoise(parm, harmonic), harmonic);
        else
          f = new Function(parm, TremoloWave, TremoloNoise(parm, harmonic), harmonic);
      }
      // Max is the harmonic volume capped at 1, e.g. volume 0.6 gives 0.6 and 2 gives 1.
      if (harmonic.Volume < 1)
        f.Max = harmonic.Volume;
      else
        f.Max = 1;
      return f;
    }
    /// <summary>
    /// personal random number generator
    /// </summary>
    private static Random rnd = new Random();
  }
}
