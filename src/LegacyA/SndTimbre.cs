/*
 * Holds a timbre read from XML under the type name Timbre and converts it to Pelrinor.SndTimbre,
 * converting the pitch envelope and each harmonic through Harmonic111 and copying the five timing
 * and volume values.
 */
namespace Pelrinor.LegacyA
{
	using System.Xml.Serialization;
	using Pelrinor;
	using System.Collections.ObjectModel;

	[XmlType("Timbre")]
	public class SndTimbre
	{
		public ObservableCollection<SndHarmonic> Harmonic_List { get; set; }
		public SndHarmonic PitchEnvelope { get; set; }
	 
		public double Attack_Time { get; set; }
		public double Decay_Time { get; set; }
		public double Sustain_Time { get; set; }
		public double Release_Time { get; set; }
		public double Sustain_Volume { get; set; }

		public Pelrinor.SndTimbre Timbre111()
		{
			Pelrinor.SndTimbre newTimbre = new Pelrinor.SndTimbre();

			// PitchEnvelope and Harmonic_List must both be non-null here, or the conversion
			// throws.
			newTimbre.PitchEnvelope = PitchEnvelope.Harmonic111();

			newTimbre.Harmonic_List = new ObservableCollection<Pelrinor.SndHarmonic>();

			// Harmonic order is kept, because each converted harmonic is appended in turn.
			foreach (SndHarmonic harmonic in Harmonic_List)
			{
				newTimbre.Harmonic_List.Add(harmonic.Harmonic111());
			}

			newTimbre.Attack_Time = this.Attack_Time;
			newTimbre.Decay_Time = this.Decay_Time;
			newTimbre.Sustain_Time = this.Sustain_Time;
			newTimbre.Release_Time = this.Release_Time;
			newTimbre.Sustain_Volume = this.Sustain_Volume;

			return newTimbre;
		}


	}
}
