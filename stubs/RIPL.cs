// Stand-in for the maker's imaging library (its operations object RIPL), written from the calls in
// src/WizSteps.Sharpness.cs: only the members called there, doing the real pixel work; FFTs by
// MathNet.Numerics. See README.md.
using System;
using System.Linq;
using System.Numerics;
using MathNet.Numerics.IntegralTransforms;

namespace Rendario.Imaging.gen
{
    public interface RIPL
    {
        RIPLConversions Conversions { get; }
        RIPLFilters Filters { get; }
        RIPLBasic Basic { get; }
        RIPLStatistics Statistics { get; }
        RIPLTransforms Transforms { get; }
        RIPLComplex Complex { get; }
    }

    public class RIPLClass : RIPL
    {
        public RIPLConversions Conversions { get; } = new RIPLConversions();
        public RIPLFilters Filters { get; } = new RIPLFilters();
        public RIPLBasic Basic { get; } = new RIPLBasic();
        public RIPLStatistics Statistics { get; } = new RIPLStatistics();
        public RIPLTransforms Transforms { get; } = new RIPLTransforms();
        public RIPLComplex Complex { get; } = new RIPLComplex();
    }

    public class RIPLConversions
    {
        /// <summary>converts the values of source into target's encoding and layout, at the same size;
        ///   the two ranges are not used and are passed as null</summary>
        public IRawImage2 RecodeEx(IRawImage2 source, RawImageDescriptor2 target, object sourceRange, object targetRange)
        {
            RawImage2 src = (RawImage2)source;
            if (src.Descriptor.Width != target.Width || src.Descriptor.Height != target.Height)
                throw new ArgumentException("RecodeEx keeps the image size");
            return RawImage2.Map(target, (x, y) => src[x, y]);
        }

        public IRawImage2 Cut(IRawImage2 source, RendarioRectangle rect)
        {
            return ((RawImage2)source).Cut(rect);
        }
    }

    public class RIPLFilters
    {
        /// <summary>Gaussian blur with that sigma; edge pixels are repeated beyond the border</summary>
        public IRawImage2 GaussEx(IRawImage2 image, double sigma)
        {
            RawImage2 src = (RawImage2)image;
            int width = src.Descriptor.Width, height = src.Descriptor.Height;
            int radius = (int)Math.Ceiling(3 * sigma);
            double[] kernel = Enumerable.Range(-radius, 2 * radius + 1).Select(k => Math.Exp(-k * k / (2 * sigma * sigma))).ToArray();
            double norm = kernel.Sum();
            double[,] pixels = new double[width, height], rows = new double[width, height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    pixels[x, y] = src[x, y];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    for (int k = -radius; k <= radius; k++)
                        rows[x, y] += kernel[k + radius] / norm * pixels[Math.Clamp(x + k, 0, width - 1), y];
            return RawImage2.Map(src.Descriptor, (x, y) =>
            {
                double sum = 0;
                for (int k = -radius; k <= radius; k++)
                    sum += kernel[k + radius] / norm * rows[x, Math.Clamp(y + k, 0, height - 1)];
                return sum;
            });
        }
    }

    public class RIPLBasic
    {
        /// <summary>a - b, in the result's format</summary>
        public IRawImage2 SubtractEx(IRawImage2 a, IRawImage2 b, RIPL_Rounding rounding, RawImageDescriptor2 result)
        {
            RawImage2 imageA = (RawImage2)a, imageB = (RawImage2)b;
            return RawImage2.Map(result, (x, y) => imageA[x, y] - imageB[x, y]);
        }

        /// <summary>a - b for a number b, in the result's format</summary>
        public IRawImage2 SubtractEx(IRawImage2 a, double b, RIPL_Rounding rounding, RawImageDescriptor2 result)
        {
            RawImage2 imageA = (RawImage2)a;
            return RawImage2.Map(result, (x, y) => imageA[x, y] - b);
        }
    }

    public class RIPLStatistics
    {
        /// <summary>the mean of the pixels, of the region only where it is not null</summary>
        public double Average(IRawImage2 image, RendarioRectangle region)
        {
            RawImage2 img = region == null ? (RawImage2)image : ((RawImage2)image).Cut(region);
            // one ring of infinite width holds every pixel
            return CircularAverage(img, double.PositiveInfinity, new CoordinateFloatClass())[0];
        }

        /// <summary>the mean of the pixels of each ring around origin; a pixel at distance r lies in
        ///   ring (int)(r / ringWidth + 0.5); an empty ring gives 0</summary>
        public double[] CircularAverage(IRawImage2 image, double ringWidth, CoordinateFloat origin)
        {
            RawImage2 img = (RawImage2)image;
            int width = img.Descriptor.Width, height = img.Descriptor.Height;
            Func<int, int, int> ring = (x, y) =>
                (int)(Math.Sqrt((x - origin.x) * (x - origin.x) + (y - origin.y) * (y - origin.y)) / ringWidth + 0.5);
            // the farthest pixel from any origin is a corner
            int count = 1 + new[] { ring(0, 0), ring(width - 1, 0), ring(0, height - 1), ring(width - 1, height - 1) }.Max();
            double[] sums = new double[count];
            int[] pixels = new int[count];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int r = ring(x, y);
                    sums[r] += img[x, y];
                    pixels[r]++;
                }
            return sums.Select((sum, r) => pixels[r] == 0 ? 0.0 : sum / pixels[r]).ToArray();
        }
    }

    public class RIPLTransforms
    {
        /// <summary>the unscaled 2-D forward DFT of the image, or of the rectangle roi where it is not null,
        ///   as a complex image of that size with the zero frequency at row 0, column 0; forward mode and
        ///   no window are the only ones there are</summary>
        public IRawImage2 FFT(IRawImage2 image, RIPL_FFT_Mode mode, RIPL_FFT_Window window, RendarioRectangle roi)
        {
            RawImage2 src = roi == null ? (RawImage2)image : ((RawImage2)image).Cut(roi);
            int width = src.Descriptor.Width, height = src.Descriptor.Height;
            // the 2-D transform is the 1-D transform of each row, then of each column
            Complex[][] rows = Enumerable.Range(0, height).Select(y => Enumerable.Range(0, width).Select(x => (Complex)src[x, y]).ToArray()).ToArray();
            foreach (Complex[] row in rows)
                Fourier.Forward(row, FourierOptions.NoScaling);
            RawImage2 result = new RawImage2(RawImage2.Describe(width, height, RawImageEncoding.RawImageEncoding_Ieee_Complex, 64));
            for (int x = 0; x < width; x++)
            {
                Complex[] column = rows.Select(row => row[x]).ToArray();
                Fourier.Forward(column, FourierOptions.NoScaling);
                for (int y = 0; y < height; y++)
                    result.SetComplex(x, y, column[y]);
            }
            return result;
        }
    }

    public class RIPLComplex
    {
        /// <summary>sets a to a x conj(b), pixel by pixel; a and b may be the same image</summary>
        public void MultiplyCC(IRawImage2 a, IRawImage2 b)
        {
            RawImage2 imageA = (RawImage2)a, imageB = (RawImage2)b;
            for (int y = 0; y < imageA.Descriptor.Height; y++)
                for (int x = 0; x < imageA.Descriptor.Width; x++)
                    imageA.SetComplex(x, y, imageA.GetComplex(x, y) * Complex.Conjugate(imageB.GetComplex(x, y)));
        }

        /// <summary>a new packed float image of |c|</summary>
        public IRawImage2 Modulus(IRawImage2 c)
        {
            RawImage2 image = (RawImage2)c;
            RawImageDescriptor2 desc = RawImage2.Describe(image.Descriptor.Width, image.Descriptor.Height, RawImageEncoding.RawImageEncoding_Ieee_Float, 32);
            return RawImage2.Map(desc, (x, y) => image.GetComplex(x, y).Magnitude);
        }
    }
}
