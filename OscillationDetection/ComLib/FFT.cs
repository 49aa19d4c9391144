/*
 * Turns a sampled real signal into one-sided complex spectrum bins. FFTAnalyzeComplex can first
 * subtract a moving average with RemoveAvg, then passes the samples to RawFFT. RawFFT packs them
 * as interleaved real/imaginary pairs through ToComplex and runs an in-place FFTW forward
 * transform. Bin i is then reported at frequency i·valuePerSecond/n with its amplitude scaled by
 * 2/n.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace OscillationDetection.ComLib
{
    public class FFT
    {
        public static List<(double Freq, Complex Value)>? FFTAnalyzeComplex(List<double> data, double valuePerSecond, int avgWindowLength, double cutOffFreq = 0.0,
            bool isDetrended = false)
        {
            if (data == null || data.Count < 10)
                return null;

            if (isDetrended == false)
                data = RemoveAvg(data, avgWindowLength);

            int n = data.Count;
            if (n == 0) return null;
            var fftResult = new List<(double, Complex)>();

            double[] Y = RawFFT(data.ToArray());

            for (int i = 0; i < data.Count / 2; i++)
            {
                if (2 * i + 1 >= Y.Length)
                {
                    break;
                }

                // Bin spacing is valuePerSecond/n: with 100 samples at 25 per second, bin 4 is 1
                // Hz. When cutOffFreq is positive, the first bin above it ends the loop.
                if (cutOffFreq > 0 && i * valuePerSecond / n > cutOffFreq)
                {
                    break;
                }

                fftResult.Add((
                    i * valuePerSecond / n,
                    new Complex(Y[2 * i] / n * 2, Y[2 * i + 1] / n * 2))
                    );
            }

            return fftResult;
        }

        /// <summary>
        /// Subtracts a centred moving average whose window is clipped to [i-half, i+half-1] and
        /// shrunk near both ends, so it never reaches further on one side of i than the data allows
        /// on the other. At i = 0 the window is only data[0], so the first output is 0. A width
        /// below 2 leaves every window empty and every output 0.
        /// </summary>
        public static List<double> RemoveAvg(List<double> data, double avgWindowWidth = 30)
        {
            int head = 0;
            int tail = -1;
            double sum = 0;
            int HalfWindowWidth = (int)(avgWindowWidth / 2);
            var ret = new List<double>();
            for (int i = 0; i < data.Count; i++)
            {
                while (tail + 1 < data.Count && tail + 1 <= (i * 2) && tail + 1 < (i + HalfWindowWidth))
                    sum += data[++tail];
                while ((head + HalfWindowWidth < i) || (head + (data.Count - i - 1) < i))//处理靠近边缘的情况
                    sum -= data[head++];
                if (tail - head + 1 == 0)
                {
                    ret.Add(0);
                    continue;
                }
                ret.Add(data[i] - sum / (tail - head + 1));
            }
            return ret;
        }

        private static double[] RawFFT(double[] data, bool real = true)
        {
            if (real == true)
            {
                data = ToComplex(data);
            }
            int n = data.Length;
            var memoryPtr = FFTW64.malloc(n * sizeof(double));
            Marshal.Copy(data, 0, memoryPtr, n);

            var planPtr = FFTW64.dft_1d(n / 2, memoryPtr,
                memoryPtr, FFTWDirection.Forward, FFTWFlags.Estimate);

            FFTW64.execute(planPtr);
            var result = new double[n];
            Marshal.Copy(memoryPtr, result, 0, n);
            FFTW64.destroy_plan(planPtr);
            FFTW64.free(memoryPtr);
            FFTW64.cleanup();
            return result;
        }

        private static double[] ToComplex(double[] real)
        {
            int n = real.Length;
            double[] complex = new double[n * 2];
            for (int i = 0; i < n; i++)
                complex[2 * i] = real[i];
            return complex;
        }
    }
}
