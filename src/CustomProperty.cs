/*
 * Declares three attributes that may only be placed on properties, each just keeping the values
 * passed to its constructor in public settable properties.
 */
using System;

namespace Pelrinor
{
    [AttributeUsage(AttributeTargets.Property)]
    public class Value : Attribute
    {
        public int Max { get; set; }
        public int Scale { get; set; }

        /// <summary>
        /// Chains to the two-argument constructor with a scale of 1, so [Value(100)] gives Max 100
        /// and Scale 1.
        /// </summary>
        public Value(int max) : this(max, 1) { }

        public Value(int max, int scale)
        {
            this.Max = max;
            this.Scale = scale;
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class HarmonicSpecific : Attribute
    {
        public bool IsHarmonicSpecific { get; set; }

        public HarmonicSpecific(bool isHarmonicSpecific)
        {
            IsHarmonicSpecific = isHarmonicSpecific;
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class NameUni : Attribute
    {
        public string name { get; set; }
        public NameUni(string name)
        {
            this.name = name;
        }
    }
}
