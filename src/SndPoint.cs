/*
 * One key point, made of three SndQuark parameter sets (Basic, Vibrato, Tremolo) and written to
 * XML as "Point". VolAdjusted and PitchAdjusted are left out of XML.
 */
using System;
using System.Xml.Serialization;


namespace Pelrinor
{   
    [XmlType("Point")]
    public class SndPoint : ICloneable
    { 
        public SndQuark Basic { get; set; }
        public SndQuark Vibrato { get; set; }
        public SndQuark Tremolo { get; set; }

        [XmlIgnore]
        public double VolAdjusted;
        [XmlIgnore]
        public double PitchAdjusted;

        public SndPoint() { Basic = new SndQuark(); 
                            Vibrato = new SndQuark();
                            Tremolo = new SndQuark(); }


        // This is for when a SndPoint is cloned
        public object Clone()
        {
            // Each quark is deep-copied; VolAdjusted and PitchAdjusted are not copied and start at
            // 0.
            return new SndPoint() { Basic   = Basic.Clone() as SndQuark,
                                    Vibrato = Vibrato.Clone() as SndQuark,
                                    Tremolo = Tremolo.Clone() as SndQuark };
        }
    }
}
