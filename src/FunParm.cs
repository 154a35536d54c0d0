/*
 * Holds the sample rate, sample count and a counter for sound generation, with the rate defaulting
 * to 44100.
 */
namespace Pelrinor {
	public class FunParm {
		public int SamplesPerSecond { get; set; }
		public int SampleCount { get; set; }
		/// <summary>
		/// Time is in milliseconds and is truncated to whole samples: 250 gives 250*44100/1000 =
		/// 11025.
		/// </summary>
		public double Time { set { this.SampleCount = (int) (value * this.SamplesPerSecond / 1000.0); } }
		public int Counter { get; set; }

		public FunParm() {
			this.SamplesPerSecond = 44100;
		}

		public FunParm(double time)
			: this() {
			this.Time = time;
		}

		public void ResetCounter() {
			this.Counter = 0;
		}
	}
};
