/*
 * Converts legacy XML records to the current model: Harmonic111 copies name, mute, pitch and
 * volume and converts each point in order through Point111. Point111 turns the two base-2
 * exponents into speeds and depths, and copies the remaining fields with squareness flipped.
 */
namespace Pelrinor.LegacyA {
	using System.Collections.ObjectModel;
	using System.Xml.Serialization;

	[XmlType("Point")]
	public class SndPoint {
		//
		// Input - Cartesian
		//
		public double Harmonic { get; set; }
		public double Noise_Std_Deviation { get; set; }
		public double Noise_Frequency { get; set; }
		public double Vibrato_Amplitude { get; set; }
		public double Vibrato_Frequency { get; set; }
		public double Shape_Triangularity { get; set; }
		public double Shape_Squareness { get; set; }
		public double Tremolo_Amplitude { get; set; }
		public double Tremolo_Frequency { get; set; }
		public double Volume { get; set; }

		//
		// Output to new model - Cartesian
		//
		public Pelrinor.SndPoint Point111() {
			Pelrinor.SndPoint Pt = new Pelrinor.SndPoint();
			// Exponent 1 gives PowerSpeed 2, inverse 0.5 and average 1.25, so Noise_Depth is
			// 1.5*(2-1.25) = 1.125; exponent 0 gives average 1 and depth 0.
			double PowerSpeed = System.Math.Pow(2.0, this.Noise_Std_Deviation);
			double PowerSpeedInverse = 1.0/PowerSpeed;
			double PowerDepth = System.Math.Pow(2.0, this.Vibrato_Amplitude);
			double PowerDepthInverse = 1.0/PowerDepth;

			double PowerSpeedAverage = .5*PowerSpeed + .5*PowerSpeedInverse;
			double PowerDepthAverage = .5*(PowerDepth + PowerDepthInverse);

			// Both averages are at least 1, so nonzero exponents raise Speed above Harmonic:
			// exponents of 1 each give Harmonic*1.5625.
			Pt.Basic.Speed = this.Harmonic * PowerSpeedAverage * PowerDepthAverage;
			Pt.Basic.Noise_Depth = 1.5 * (PowerSpeed - PowerSpeedAverage);

			// Vibrato_Amplitude 1 gives 1.25-0.5 = 0.75.
			Pt.Vibrato.Depth = PowerDepthAverage - PowerDepthInverse;

			Pt.Basic.Noise_Speed = this.Noise_Frequency;
			Pt.Vibrato.Speed = this.Vibrato_Frequency;
			Pt.Basic.Shape_Triangularity = this.Shape_Triangularity;
			// Squareness is stored inverted, so legacy 0.2 becomes 0.8.
			Pt.Basic.Shape_Squareness = 1.0 - this.Shape_Squareness;

			Pt.Tremolo.Depth = this.Tremolo_Amplitude;
			Pt.Tremolo.Speed = this.Tremolo_Frequency;

			Pt.Basic.Depth = this.Volume;

			// The tremolo phase is fixed at a quarter rather than read from the legacy point.
			Pt.Tremolo.Shape_Phase = .25;

			return Pt;
		}
	}

	[XmlType("Harmonic")]
	public class SndHarmonic {
		public ObservableCollection<SndPoint> Point_List { get; set; }
		public string Name { get; set; }
		public bool Mute { get; set; }
		public double Pitch { get; set; }
		public double Volume { get; set; }

		//
		// Output to new model
		//
		public Pelrinor.SndHarmonic Harmonic111() {
			Pelrinor.SndHarmonic Har = new Pelrinor.SndHarmonic();
			Har.Point_List = new ObservableCollection<Pelrinor.SndPoint>();
			foreach (SndPoint Pt in this.Point_List) {
				Har.Point_List.Add(Pt.Point111());
			}
			Har.Name = this.Name;
			Har.Mute = this.Mute;
			Har.Pitch = this.Pitch;
			Har.Volume = this.Volume;

			return Har;
		}
	}
}
