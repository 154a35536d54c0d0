#region Import section.

using System;
using System.Media;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.ComponentModel;
using System.Windows.Threading;

#endregion Import section.

namespace Pelrinor
{
    //對聲音處理的幾個基本函式包含 一個WAV檔案 加法器 乘法器 正弦高頻及基頻合一
    public class Function
    {
        #region Class data section

        // We are required to have some static fields for the sound player and the '
        // renderer. These are shared by function classes.
        public FunParm parm;
        // The sound player
        public static SoundPlayer mediaPlayer = new System.Media.SoundPlayer();
        // The background renderer
        public static BackgroundWorker backgroundRenderer = new BackgroundWorker();

        #endregion Class data section

        #region Class and Object section -

        public double dCounter;
        private double lastValue;
        private double[] buffer;
        public double val1;
        public double val2;
        public double lenght;
        private SndHarmonic bufferHarmonic;
        private Function fF1;
        private Function fF2;
        private Function fF3;
        private Function[] fFn;
        private MultiplyInput multi;
        private Func<Function, double, SndPoint, SndPoint, double, double> fh1;

        public bool isNumber(double number)
        {
            // With no buffer, such as for a product or harmonic node, this is never treated as a
            // number.
            if (buffer == null)
            {
                return false;
            }
            if (buffer.Length == 1)
            {
                if (buffer[0] == number)
                    return true;
                else
                    return false;
            }

            bool flag = true;
            // True only when every sample equals number. There is no early exit.
            for (int i = 0; i < buffer.Length; i++)
            {
                if (number != buffer[i])
                    flag = false;
            }
            return flag;
        }
        public bool isNumber()
        {
            if (buffer == null)
            {
                return false;
            }
            if (buffer.Length == 1)
            {
                return true;
            }
            else
            {
                bool flag = true;
                // True when all samples equal the first one, that is a flat buffer.
                for (int i = 1; i < buffer.Length; i++)
                {
                    if (buffer[0] != buffer[i])
                        flag = false;
                }
                return flag;
            }
        }

        /// <summary>
        /// Linear blend from a to b. A weight of 0 gives a and 1 gives b exactly, which avoids
        /// rounding at the ends. For example, a=2, b=4, weight 0.25 gives 2.5.
        /// </summary>
        public static Func<double, double, double, double> WeightAvg = (a, b, weight) =>
            a == b ? a :
                weight == 0 ? a :
                    weight == 1 ? b :
                        (1 - weight) * a + weight * b;
        public double tmpPhaseLast = 2.0;
        public double tmpRnd = 1;

        #endregion Class and Object section

        #region Constructor section --

        // This construcor is used for importation of a .WAV file.
        public Function(FunParm parm, Stream stream)
        {
            // Initialize the file reader
            BinaryReader br = new BinaryReader(stream);
            // To make sure we are reading a wav file
            if ((new string(br.ReadChars(4))) != "RIFF")
            {
                // Header checks only warn. Reading continues with the following fields whatever
                // the result.
                MessageBox.Show("RIFF signature missing in the file");
            }
            int fileSize = (int)br.ReadUInt32();
            if ((new string(br.ReadChars(4))) != "WAVE")
            {
                MessageBox.Show("WAVE signature missing in the file");
            }
            if ((new string(br.ReadChars(4))) != "fmt ")
            {
                MessageBox.Show("Chunk format signature missing in the file");
            }
            if (br.ReadUInt32() != 16)
            {
                MessageBox.Show("Unexpected file format chunk length");
            }
            if (br.ReadUInt16() != 1)
            {
                MessageBox.Show("Unexpected file padding (should be 1)");
            }
            if (br.ReadUInt16() != 1)
            {
                MessageBox.Show("I can't handle more than 1 channel yet :(");
            }
            if (br.ReadUInt32() != parm.SamplesPerSecond)
            {
                MessageBox.Show("So far I can only handle " + parm.SamplesPerSecond + " samples per second :(");
            }
            // Skips the byte rate and block align fields, which are not checked.
            br.ReadUInt32();
            br.ReadUInt16();
            if (br.ReadUInt16() != 16)
            {
                MessageBox.Show("I can't handle only than 16 bits ber sample yet :(");
            }
            if ((new string(br.ReadChars(4))) != "data")
            {
                MessageBox.Show("Chunk data signature missing in the file");
            }
            // Reads as many bytes as the data chunk's length field gives. ReadBytes stops at the
            // end of the stream, so a shorter file yields fewer bytes.
            byte[] buf = br.ReadBytes((int)br.ReadUInt32());
            br.Close();
            // Now interpret the WAV information as samples.
            int len = buf.Length / 2;
            var samples = new short[len];
            // Reinterprets the little-endian byte pairs as shorts through unmanaged memory. An odd
            // trailing byte is dropped by len.
            var unmanagedPointer = Marshal.AllocHGlobal(len * 2);
            Marshal.Copy(buf, 0, unmanagedPointer, len * 2);
            Marshal.Copy(unmanagedPointer, samples, 0, len);
            Marshal.FreeHGlobal(unmanagedPointer);
            // Convert to a double precision buffer that will be used when 'Get' is called.
            buffer = new double[len];
            for (int i = 0; i < len; i++)
            {
                // Normalises to about [-1, 1]. A value of -32768 maps slightly below -1.
                buffer[i] = samples[i] / (double)32767;
            }
            this.parm = parm;
        }
        public Function(FunParm parm,Function fF1, Function fF2)
        {
            this.multi = MultiplyInput.Two;
            this.fF1 = fF1;
            this.fF2 = fF2;
            this.parm = parm;
        }
        public Function(FunParm parm, Function fF1, Function fF2, Function fF3)
        {
            this.multi = MultiplyInput.Three;
            this.fF1 = fF1;
            this.fF2 = fF2;
            this.fF3 = fF3;
            this.parm = parm;
        }
        public Function(FunParm parm, Function[] fFn)
        {
            this.multi = MultiplyInput.Multi;
            this.fFn = fFn;
            this.parm = parm;
        }
        public Function(FunParm parm, double x)
        {
            // Max is set only for constants.
            this.Max = x;
            this.buffer = new double[1] { x };
            this.parm = parm;
        }
        // This constructor is used with a set of samples
        public Function(FunParm parm, double[] buffer)
        {
            this.buffer = buffer;
            this.parm = parm;
        }
        //This constructor is used for harmonic generator.
        public Function(FunParm parm,Func<Function, double, SndPoint, SndPoint, double, double> fh, Function fF1,SndHarmonic harmonic)
        {
            this.fh1 = fh;
            this.fF1 = fF1;
            this.bufferHarmonic = harmonic;
            this.parm = parm;
        }

        #endregion Constructor section

        #region Property section

        public double? Max { get; set; }
        public double[] Buffer
        {
            get
            {
                return buffer;
            }
            set
            {
                buffer = value;
            }
        }
        #endregion Property section

        #region Usage section (Get)
        int lastPosition = -1;
        public double Get()
        {
            // Each node caches its value per sample index, so a Function shared by several parents
            // is evaluated once per sample. Counter must change between samples, or the cached
            // value is returned again.
            if (parm.Counter == lastPosition)
            {
                return lastValue;
            }
            lastPosition = parm.Counter;
            if (buffer != null)
            {
                // A one-element buffer is a constant, and Counter 0 always takes the first sample.
                // Both skip interpolation.
                if (buffer.Length == 1 || parm.Counter == 0)
                {
                    return lastValue = buffer[0];
                }
                // They want the samples as originally designed.
                if (parm.SampleCount == buffer.Length)
                {
                    // When the lengths match, samples are read one to one with no interpolation.
                    return lastValue = buffer[parm.Counter];
                }
                // Stretch the buffer using interpolation to match the samples needed.
                double scaled = parm.Counter * (buffer.Length - 1.0) / parm.SampleCount;
                int position = (int)(scaled);
                scaled -= position;
                int next = position + 1;
                // Guards the last source sample, since position+1 would run past the end of the
                // buffer.
                if (next >= buffer.Length)
                {
                    return lastValue = buffer[buffer.Length - 1];
                }
                return lastValue = WeightAvg(buffer[position], buffer[next], scaled);
            }
            if (bufferHarmonic != null)
            {
                int bufferLenght = bufferHarmonic.Point_List.Count;
                double freq = 0;
                if (fF1 != null)
                {
                    // The frequency input is read before the early returns, so its cache is
                    // refreshed every sample. With no input the frequency is 0.
                    freq = fF1.Get();
                }
                if (bufferLenght == 1 || parm.Counter == 0)
                {
                    return lastValue = fh1(this, freq, bufferHarmonic.Point_List[0],bufferHarmonic.Point_List[0],0);
                }
                // Stretch the buffer using interpolation to match the samples needed.
                double scaled = parm.Counter * (bufferLenght - 1.0) / parm.SampleCount;
                int position = (int)(scaled);
                scaled -= position;
                int next = position + 1;
                if (next >= bufferLenght)
                {
                    return lastValue = fh1(this, freq, bufferHarmonic.Point_List[bufferLenght-1],bufferHarmonic.Point_List[bufferLenght-1],0);
                }
                return lastValue = fh1(this, freq, bufferHarmonic.Point_List[position], bufferHarmonic.Point_List[next], scaled);
            }
            switch (multi)
            {
                case MultiplyInput.Two:
                    return lastValue = fF1.Get() * fF2.Get();

                case MultiplyInput.Three:
                    return lastValue = fF1.Get() * fF2.Get() * fF3.Get();

                case MultiplyInput.Multi:
                    // Despite the multiply naming, the array form sums its inputs. An empty array
                    // gives 0.
                    double val =0;
                    for (int i = 0; i < fFn.Length; i++)
                    {
                        val = val + fFn[i].Get();
                    }
                    return lastValue = val;
                default:
                    // Reached when nothing was set, that is no buffer, no harmonic and no multiply
                    // mode.
                    throw new InvalidOperationException();
            }
        }

        #endregion Usage section

        #region WAV file generation section

        // Gets the WAV file stream for this function
        public MemoryStream GetStream(SndProgressBar prog)
        {

            // The render routine is run on a background thread, so we must use this wrapper routine.
            DoWorkEventArgs e = new DoWorkEventArgs(prog);
            // Runs the render on the calling thread. With no worker cancellation pending it
            // renders the full length.
            GetStream(null, e);
            return (MemoryStream)e.Result;
        }
        // The standard MS WAV header information.
        private void WriteHeader(FunParm parm, BinaryWriter writer, int byteCount)
        {
            var channels = (short)1;
            var bits_per_sample = (short)16;
            var RIFF = "RIFF";
            var WAVE = "WAVE";
            var fmt = "fmt ";
            var data = "data";
            var format = (short)1;
            var formatSize = 16;
            // The RIFF size counts everything after the first 8 bytes: a 36-byte header remainder
            // plus the data.
            var size = byteCount + 36;
            // Bytes per sample frame, here 2.
            var blockAlign = (short)(bits_per_sample / 8 * channels);
            writer.Write(RIFF.ToCharArray());
            writer.Write(size);
            writer.Write(WAVE.ToCharArray());
            writer.Write(fmt.ToCharArray());
            writer.Write(formatSize);
            writer.Write(format);
            writer.Write(channels);
            writer.Write(parm.SamplesPerSecond);
            // Byte rate. For example, 44100 samples/s × 16 bits / 8 × 1 channel gives 88200 bytes
            // per second.
            writer.Write(parm.SamplesPerSecond * bits_per_sample / 8 * channels);
            writer.Write(blockAlign);
            writer.Write(bits_per_sample);
            writer.Write(data.ToCharArray());
            writer.Write(byteCount);
        }

        #endregion WAVE file generation section

        #region Play section

        // Plays the given function
        public void Play(SndProgressBar prog)
        {
            // Need to stop it playing again.
            mediaPlayer.Stop();
            // Render in the background
            if (!Function.backgroundRenderer.IsBusy)
            {
                // A new worker is created each time so handlers don't pile up on a reused
                // instance. While a render is busy, further Play calls are ignored.
                Function.backgroundRenderer = new BackgroundWorker();
                Function.backgroundRenderer.WorkerSupportsCancellation = true;
                Function.backgroundRenderer.WorkerReportsProgress = false;
                // Add functions to be called to the 'DoWork' delegate, saves us naming two classes.
                Function.backgroundRenderer.DoWork +=
                    new DoWorkEventHandler(GetStream);
                // The 'DoWork' calls (as written automatically) are designed to allow multipel delegates.
                // The first uses a wrapper to convert the (delegate) call coming back into your WPF GUI, the second is a direct call in the completed situation.
                Function.backgroundRenderer.RunWorkerCompleted +=
                    new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
                Function.backgroundRenderer.RunWorkerAsync(prog);
            }
        }
        // Called when the sound is ready ot be played.
        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The result holds the rendered WAV stream.
            mediaPlayer.Stream = (MemoryStream)e.Result;
            mediaPlayer.Play();
        }

        #endregion Play section

        #region Render section

        public void GetStream(object sender, DoWorkEventArgs e)
        {
            SndProgressBar prog = (SndProgressBar)e.Argument;
            DateTime dtStart = DateTime.Now;
            // Show progress every this number of samples.
            int notifyCount = 2000;
            // A stream to save the samples, initialize the writer.
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            // The header is written up front for the full SampleCount. If rendering is cancelled,
            // the stream is discarded instead of being shortened.
            WriteHeader(parm, bw, parm.SampleCount * 2);
            var dtLast = DateTime.Now;
            // Loop to save the samples one at a time.
            parm.Counter = 0;
            while (parm.Counter < parm.SampleCount &&
                !Function.backgroundRenderer.CancellationPending)
            {
                // Scales by 0x7FFE rather than 32767, so a value of exactly 1.0 writes 32766.
                // Anything outside [-1, 1] is not clamped and wraps when cast to short, so sums
                // and products must stay in range.
                bw.Write((short)(Get() * 0x7FFE));
                // Progresss bar update.
                if (prog != null && parm.Counter % notifyCount == 0)
                {
                    // Milliseconds is only the 0–999 component of the interval, not its total. It
                    // limits UI updates to checks made every 2000 samples.
                    if ((DateTime.Now - dtLast).Milliseconds >= 128)
                    {
                        dtLast = DateTime.Now;
                        // Invoke blocks the worker until the UI thread has set the progress value.
                        prog.Dispatcher.Invoke(new Action(() =>
                                prog.Progress = parm.Counter / (double)parm.SampleCount
                            ));
                    }
                }
                    parm.Counter++;
            }
            ms.Position = 0;
            // Reset the progress bar to zero.
            if (prog != null)
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                        prog.Progress = 0
                    ));
            }
            // A cancelled render yields a null Result, so the completion handler receives a null
            // stream.
            if (Function.backgroundRenderer.CancellationPending)
            {
                e.Result = null;
                return;
            }
            // 'Done' return the stream
            e.Result = ms;
            // For some strange reason, this routine only works properly when using 'Invoke'. 'BeginInvoke' which is meant for this sort of task, does not properly unblock the sound. Hence the 'lonely' call to 'Invoke' below.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                var w = prog != null ? Window.GetWindow(prog) : null;
                if (w != null && w.GetType()==typeof(Pelrinor.MainWindow))
                {
                    ((Pelrinor.MainWindow)w).renderTime = DateTime.Now.Subtract(dtStart).TotalMilliseconds;
                    ((Pelrinor.MainWindow)w).RenderTimeLabelMain.Content = "Last render time = "
                                        + Math.Round(((Pelrinor.MainWindow)w).renderTime, 2) + " ms";
                }
            }
            ));
        }

        #endregion Render section

    }
}
