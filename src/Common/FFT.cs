using System;
using System.Numerics;

namespace Obdera.Common
{
    /// <summary>
    /// Radix-2 fast Fourier transform of a fixed power-of-two size.
    /// </summary>
    public class FFT
    {
        private readonly int size;

        public FFT(int size)
        {
            this.size = size;
            this.HammingTable = new double[size];
            for (int i = 0; i < size; i++)
            {
                this.HammingTable[i] = 0.54 - 0.46 * Math.Cos(2 * Math.PI * i / (size - 1));
            }
        }

        /// <summary>
        /// Hamming window weights, one per bin.
        /// </summary>
        public double[] HammingTable { get; }

        /// <summary>
        /// Unscaled discrete Fourier transform of the first size values of the input; the input
        /// is left as is.
        /// </summary>
        public Complex[] fft(Complex[] input)
        {
            var output = new Complex[this.size];
            int bits = (int)Math.Round(Math.Log(this.size, 2));
            for (int i = 0; i < this.size; i++)
            {
                int reversed = 0;
                for (int bit = 0; bit < bits; bit++)
                {
                    reversed |= ((i >> bit) & 1) << (bits - 1 - bit);
                }
                output[reversed] = input[i];
            }

            for (int length = 2; length <= this.size; length <<= 1)
            {
                var step = Complex.FromPolarCoordinates(1, -2 * Math.PI / length);
                for (int start = 0; start < this.size; start += length)
                {
                    Complex w = Complex.One;
                    for (int k = 0; k < length / 2; k++)
                    {
                        var even = output[start + k];
                        var odd = w * output[start + k + length / 2];
                        output[start + k] = even + odd;
                        output[start + k + length / 2] = even - odd;
                        w *= step;
                    }
                }
            }

            return output;
        }
    }
}
