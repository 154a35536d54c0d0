/*
 * Checks the timbre model: a new timbre's defaults, an XML round trip through XmlSerializer,
 * conversion of an older format, setter clamping and the percent views, change notification, deep
 * cloning and keypoint weighting. Files are told apart by whether any Basic element is present.
 * Saved files have one; older ones are read as LegacyA.SndTimbre and converted by Timbre111. Each
 * file test writes a temporary file and deletes it after reading.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.XPath;
using Xunit;

namespace Pelrinor.Tests
{
    /// <summary>
    /// The timbre model: a new timbre, saving and opening it (as MainWindow.saveToFile and
    /// openFile do), older files, and the rules of SndTimbre, SndHarmonic, SndPoint and SndQuark.
    /// </summary>
    public class TimbreTests
    {
        [Fact]
        public void NewTimbreHasOneHarmonicAndA440HzPitchEnvelope()
        {
            SndTimbre timbre = new SndTimbre(true);

            SndHarmonic harmonic = Assert.Single(timbre.Harmonic_List);
            Assert.Equal("Harmonic A", harmonic.Name);
            Assert.Equal(1, harmonic.Pitch);
            Assert.Equal(440, timbre.PitchEnvelope.Pitch);
            // The default phases total 560 ms, and Total_TimeText puts that figure into its label.
            Assert.Equal(560, timbre.Total_Time);
            Assert.Equal("Total sample length = 560 ms", timbre.Total_TimeText);
        }

        // The probe MainWindow.openFile runs to tell the current format from the older one.
        private static bool HasBasic(string path)
        {
            // Counts Basic elements anywhere in the document; a single one marks the file as
            // current.
            return ((XPathNodeIterator)new XPathDocument(path).CreateNavigator().Evaluate("//Basic")).Count > 0;
        }

        [Fact]
        public void SavedTimbreOpensWithTheSameHarmonicsKeypointsQuarksAndEnvelope()
        {
            SndTimbre timbre = new SndTimbre(true);
            timbre.Attack_Time = 25;
            timbre.Sustain_Volume = 0.75;
            SndHarmonic harmonic = (SndHarmonic)timbre.Harmonic_List[0].Clone();
            harmonic.Name = "Harmonic B";
            harmonic.Pitch = 3;
            harmonic.Mute = true;
            harmonic.Point_List.Add(new SndPoint());
            harmonic.Point_List[1].Vibrato.Depth = 0.25;
            harmonic.Point_List[1].Basic.Shape_Phase = -0.5;
            timbre.Harmonic_List.Add(harmonic);
            string path = Path.GetTempFileName();

            using (FileStream file = new FileStream(path, FileMode.Create))
            {
                // Writes by the runtime type and reads by typeof(SndTimbre); for this SndTimbre
                // instance the two are the same.
                new XmlSerializer(timbre.GetType()).Serialize(file, timbre);
            }
            // Without a Basic element, opening would take the older-format path.
            Assert.True(HasBasic(path));
            SndTimbre opened;
            using (FileStream file = new FileStream(path, FileMode.Open))
            {
                opened = (SndTimbre)new XmlSerializer(typeof(SndTimbre)).Deserialize(file);
            }
            File.Delete(path);

            Assert.Equal(25, opened.Attack_Time);
            // Total_Time is the sum of the four phase times: Attack_Time 25 adds 15 to the 560
            // default, so the default attack is 10.
            Assert.Equal(560 + 15, opened.Total_Time);
            Assert.Equal(0.75, opened.Sustain_Volume);
            Assert.Equal(440, opened.PitchEnvelope.Pitch);
            Assert.Equal(2, opened.Harmonic_List.Count);
            SndHarmonic second = opened.Harmonic_List[1];
            Assert.Equal("Harmonic B", second.Name);
            Assert.Equal(3, second.Pitch);
            Assert.True(second.Mute);
            Assert.Equal(2, second.Point_List.Count);
            Assert.Equal(1, second.Point_List[0].Basic.Speed);
            Assert.Equal(0.25, second.Point_List[1].Vibrato.Depth);
            Assert.Equal(-0.5, second.Point_List[1].Basic.Shape_Phase);
        }

        [Fact]
        public void OlderFileIsConvertedByTimbre111()
        {
            // {0} fills Noise_Std_Deviation and {1} Vibrato_Amplitude; the first point gets 0 for
            // both and the second gets 1.
            string point = "<Point><Harmonic>2</Harmonic><Noise_Std_Deviation>{0}</Noise_Std_Deviation><Noise_Frequency>30</Noise_Frequency>"
                + "<Vibrato_Amplitude>{1}</Vibrato_Amplitude><Vibrato_Frequency>6</Vibrato_Frequency><Shape_Triangularity>0.3</Shape_Triangularity>"
                + "<Shape_Squareness>0.2</Shape_Squareness><Tremolo_Amplitude>0.4</Tremolo_Amplitude><Tremolo_Frequency>5</Tremolo_Frequency><Volume>0.8</Volume></Point>";
            // One harmonic with two points and a pitch envelope with one point, in the layout that
            // has no Basic element.
            string xml = "<Timbre><Harmonic_List><Harmonic><Point_List>" + string.Format(point, 0, 0) + string.Format(point, 1, 1)
                + "</Point_List><Name>Old</Name><Mute>true</Mute><Pitch>3</Pitch><Volume>0.5</Volume></Harmonic></Harmonic_List>"
                + "<PitchEnvelope><Point_List>" + string.Format(point, 0, 0) + "</Point_List><Pitch>220</Pitch><Volume>1</Volume></PitchEnvelope>"
                + "<Attack_Time>5</Attack_Time><Decay_Time>6</Decay_Time><Sustain_Time>7</Sustain_Time><Release_Time>8</Release_Time>"
                + "<Sustain_Volume>0.6</Sustain_Volume></Timbre>";
            string path = Path.GetTempFileName();
            File.WriteAllText(path, xml);

            Assert.False(HasBasic(path));
            SndTimbre timbre;
            using (FileStream file = new FileStream(path, FileMode.Open))
            {
                timbre = ((LegacyA.SndTimbre)new XmlSerializer(typeof(LegacyA.SndTimbre)).Deserialize(file)).Timbre111();
            }
            File.Delete(path);

            // 5 + 6 + 7 + 8 = 26 ms.
            Assert.Equal(26, timbre.Total_Time);
            Assert.Equal(0.6, timbre.Sustain_Volume);
            Assert.Equal(220, timbre.PitchEnvelope.Pitch);
            SndHarmonic harmonic = Assert.Single(timbre.Harmonic_List);
            Assert.Equal("Old", harmonic.Name);
            Assert.True(harmonic.Mute);
            Assert.Equal(0.5, harmonic.Volume);
            // No spread: Speed is the old Harmonic, no noise and no vibrato depth.
            SndPoint plain = harmonic.Point_List[0];
            Assert.Equal(2, plain.Basic.Speed);
            Assert.Equal(0, plain.Basic.Noise_Depth);
            Assert.Equal(0, plain.Vibrato.Depth);
            // The old frequencies become speeds, tremolo amplitude becomes depth, and the point's
            // Volume becomes Basic.Depth.
            Assert.Equal(30, plain.Basic.Noise_Speed);
            Assert.Equal(6, plain.Vibrato.Speed);
            Assert.Equal(0.3, plain.Basic.Shape_Triangularity);
            // Old squareness 0.2 arrives as 0.8, compared to ten digits.
            Assert.Equal(0.8, plain.Basic.Shape_Squareness, 10);
            Assert.Equal(0.4, plain.Tremolo.Depth);
            Assert.Equal(5, plain.Tremolo.Speed);
            Assert.Equal(0.8, plain.Basic.Depth);
            // Converted tremolo gets phase 0.25, though the old point has no phase.
            Assert.Equal(0.25, plain.Tremolo.Shape_Phase);
            // Spread exponents of 1: averages of 1.25, so Speed 2 * 1.25 * 1.25, noise 1.125, depth .75.
            SndPoint spread = harmonic.Point_List[1];
            Assert.Equal(3.125, spread.Basic.Speed);
            Assert.Equal(1.125, spread.Basic.Noise_Depth);
            Assert.Equal(0.75, spread.Vibrato.Depth);
        }

        [Fact]
        public void SettersClampAndPercentViewsScale()
        {
            SndQuark quark = new SndQuark { Speed = -3, Depth = 250, Shape_Phase = -2, Shape_Skew = 2, Shape_Triangularity = 1.5, Shape_Center_Line = 2000, Shape_Weaken_Variance = -1, Noise_Speed = 50000 };
            // The setters clamp: Speed at 0 from below, Depth at 100, Shape_Phase and Shape_Skew
            // to -1..1, Shape_Triangularity at 1, Shape_Center_Line at 1000, Shape_Weaken_Variance
            // at 0 and Noise_Speed at 44100.
            Assert.Equal(0, quark.Speed);
            Assert.Equal(100, quark.Depth);
            Assert.Equal(-1, quark.Shape_Phase);
            Assert.Equal(1, quark.Shape_Skew);
            Assert.Equal(1, quark.Shape_Triangularity);
            Assert.Equal(1000, quark.Shape_Center_Line);
            Assert.Equal(0, quark.Shape_Weaken_Variance);
            Assert.Equal(44100, quark.Noise_Speed);
            // The percent views are the stored value times 100: writing 50 stores 0.5, and
            // Shape_Phase -1 reads -100.
            quark.Depth100 = 50;
            quark.Noise_Depth100 = 42;
            quark.Shape_Squareness100 = 35;
            Assert.Equal(0.5, quark.Depth);
            Assert.Equal(0.42, quark.Noise_Depth);
            Assert.Equal(0.35, quark.Shape_Squareness);
            Assert.Equal(-100, quark.Shape_Phase100);

            SndTimbre timbre = new SndTimbre { Attack_Time = -5, Release_Time = 70000, Sustain_Vol100 = 150 };
            // Attack_Time and Release_Time clamp to 0..60000, Sustain_Vol100 150 ends as
            // Sustain_Volume 1, and Decay_Time rounds 12.3456 to 12.35.
            Assert.Equal(0, timbre.Attack_Time);
            Assert.Equal(60000, timbre.Release_Time);
            Assert.Equal(1, timbre.Sustain_Volume);
            Assert.Equal(12.35, new SndTimbre { Decay_Time = 12.3456 }.Decay_Time);

            SndHarmonic harmonic = new SndHarmonic { Pitch = 2.6, Volume = 20 };
            // A harmonic's Pitch rounds to a whole ratio (2.6 → 3) and Volume caps at 10, while
            // Vol100 250 stores 2.5.
            Assert.Equal(3, harmonic.Pitch);
            Assert.Equal(10, harmonic.Volume);
            harmonic.Vol100 = 250;
            Assert.Equal(2.5, harmonic.Volume);
            harmonic.Active = false;
            Assert.True(harmonic.Mute);
            SndHarmonic envelope = new SndHarmonic { IsHarmonic = false, Pitch = 440.456 };
            // With IsHarmonic false, Pitch is kept to two decimals instead (440.456 → 440.46).
            Assert.Equal(440.46, envelope.Pitch);
        }

        [Fact]
        public void ChangesAreNotifiedOnlyWhenTheValueChanges()
        {
            SndQuark quark = new SndQuark();
            var names = new System.Collections.Generic.List<string>();
            quark.PropertyChanged += (s, e) => names.Add(e.PropertyName);

            quark.Depth = 0.5;
            quark.Depth = 0.5;
            quark.Speed = -1;

            // A repeated value and the Speed -1 write raise nothing; the Depth change raises
            // Depth100 as well.
            Assert.Equal(new[] { "Depth", "Depth100" }, names);

            SndTimbre timbre = new SndTimbre();
            names.Clear();
            timbre.PropertyChanged += (s, e) => names.Add(e.PropertyName);
            timbre.Sustain_Time = 100;
            // A phase change also raises the derived Total_Time and the sustain tooltip.
            Assert.Contains("Total_Time", names);
            Assert.Contains("Sustain_Time_Tooltip", names);
        }

        [Fact]
        public void ClonesAreDeepCopies()
        {
            SndHarmonic harmonic = new SndTimbre(true).Harmonic_List[0];
            harmonic.Point_List[0].Tremolo.Shape_Skew = 0.4;
            harmonic.Point_List[0].Basic.Noise_Speed = 12;

            SndHarmonic clone = (SndHarmonic)harmonic.Clone();
            // Changing the clone's quark and list must leave the original untouched, so points and
            // quarks are copied, not shared.
            clone.Point_List[0].Tremolo.Shape_Skew = -0.4;
            clone.Point_List.Add(new SndPoint());

            Assert.Equal(harmonic.Name, clone.Name);
            Assert.Equal(12, clone.Point_List[0].Basic.Noise_Speed);
            Assert.Equal(0.4, harmonic.Point_List[0].Tremolo.Shape_Skew);
            Assert.Single(harmonic.Point_List);
            Assert.NotSame(harmonic.Point_List[0].Vibrato, clone.Point_List[0].Vibrato);

            // The clone keeps IsHarmonic false, so its pitch stays 440.25 instead of rounding.
            SndHarmonic envelope = (SndHarmonic)new SndHarmonic { IsHarmonic = false, Pitch = 440.25 }.Clone();
            Assert.False(envelope.IsHarmonic);
            Assert.Equal(440.25, envelope.Pitch);
        }

        [Fact]
        public void WeightedPointsPickTheNeighboursAndTheFraction()
        {
            SndHarmonic harmonic = new SndHarmonic();
            for (int i = 0; i < 4; i++)
            {
                harmonic.Point_List.Add(new SndPoint());
            }
            SndPoint p1, p2;

            // Position 0.5 over four points is 0.5 × 3 = 1.5 spacings: neighbours 1 and 2,
            // fraction 0.5.
            Assert.Equal(0.5, harmonic.GetPointsWeighted(0.5, out p1, out p2), 10);
            Assert.Same(harmonic.Point_List[1], p1);
            Assert.Same(harmonic.Point_List[2], p2);

            Assert.Equal(0, harmonic.GetPointsWeighted(0, out p1, out p2));
            Assert.Same(harmonic.Point_List[0], p2);

            // At 1 both neighbours are the last point with weight 0, as there is no point after
            // it.
            Assert.Equal(0, harmonic.GetPointsWeighted(1, out p1, out p2));
            Assert.Same(harmonic.Point_List[3], p1);
            Assert.Same(harmonic.Point_List[3], p2);
        }
    }
}
