using System;
using System.Linq;
using System.Text;
using Rendario.Imaging;
using RIPL = Rendario.Imaging.gen.RIPL;
using RendarioRectangle = Rendario.Imaging.gen.RendarioRectangle;
using RendarioRectangleClass = Rendario.Imaging.gen.RendarioRectangleClass;
using CoordinateFloat = Rendario.Imaging.gen.CoordinateFloat;
using CoordinateFloatClass = Rendario.Imaging.gen.CoordinateFloatClass;
using RawImageDescriptor2 = Rendario.Imaging.gen.RawImageDescriptor2;
using RawImageDescriptor2Class = Rendario.Imaging.gen.RawImageDescriptor2Class;
using RawImageEncoding = Rendario.Imaging.gen.RawImageEncoding;
using IRawImage2 = Rendario.Imaging.gen.IRawImage2;

namespace RENDARIO.Applications.AIA.AutoFocus.WizStepsSharpness
{
    public class ImageEvaluator : IDisposable
    {
        private const int SpectrumLength = 64;

        private bool useBiassedImages = true;
        private Rendario.Imaging.gen.IRawImage2 image;
        private Rendario.Imaging.gen.IRawImage2 secondImage;
        private Rendario.Imaging.gen.IRawImage2 biassedImage;
        private Rendario.Imaging.gen.IRawImage2 biassedSecondImage;

        private Rendario.Imaging.gen.RendarioRectangle regionOfInterest;
        private bool useSecondImage;
        private Rendario.Imaging.gen.RIPL_FFT_Window fftWindow = Rendario.Imaging.gen.RIPL_FFT_Window.RIPL_FFT_WINDOW_NONE;
        private double maskingSigma;
        private Rendario.Imaging.gen.RIPL ripl;

        public ImageEvaluator()
        {
            this.ripl = new Rendario.Imaging.gen.RIPLClass();
        }

        /// <summary>image from which the spectrum is derived; direct from the microscope</summary>
        public Rendario.Imaging.gen.IRawImage2 Image
        {
            get { return this.image; }
            set { this.image = value; }
        }

        /// <summary>second image from which the spectrum is derived; if useSecondImage is set, then the
        ///   product of the spectrums of the two images is calculated</summary>
        public Rendario.Imaging.gen.IRawImage2 SecondImage
        {
            get { return this.secondImage; }
            set { this.secondImage = value; }
        }

        /// <summary>if true, secondImage is used</summary>
        public bool UseSecondImage
        {
            get { return this.useSecondImage; }
            set { this.useSecondImage = value; }
        }

        /// <summary>if true, the average is subtracted from the image and/or secondImage before calculating the spectrum</summary>
        public bool UseBiassedImages
        {
            get { return this.useBiassedImages; }
            set { this.useBiassedImages = value; }
        }

        /// <summary>if conversion to float is required, this sigma value is used for masking to normalize the visibility
        ///   of small details; if it is 0, no masking is done</summary>
        public double MaskingSigma
        {
            get { return this.maskingSigma; }
            set { this.maskingSigma = value; }
        }

        /// <summary>the method how the fft edges are modified before calculating the spectrum; normaly set to RIPL_FFT_Window 
        ///    RIPL_FFT_WINDOW_NONE, so no window is applied before doing the fft</summary>
        public Rendario.Imaging.gen.RIPL_FFT_Window FFTWindow
        {
            get { return this.fftWindow; }
            set { this.fftWindow = value; }
        }

        /// <summary>the region of interest (in pixel coordinates) which should be used for the spectrum calculation;
        /// set this normally to the full image size</summary>
        public Rendario.Imaging.gen.RendarioRectangle RegionOfInterest 
        {
            get { return this.regionOfInterest; }
            set { this.regionOfInterest = value; }
        }

        // ------------------------------------------------------
        // returns the squared product of the spectra of image and secondImage, using fft
        // ------------------------------------------------------
        private Rendario.Imaging.gen.IRawImage2 GetCombinedSpectrum()
        {
            Rendario.Imaging.gen.IRawImage2 img1F;
            // Masking only takes effect from sigma 0.5; below that the image is only
            // mean-subtracted, or used as is when biassing is off too.
            if (this.useBiassedImages || this.maskingSigma >= 0.5)
            {
                // convert image to floating point type and subtract its gaussian mask or its average
                Rendario.Imaging.gen.RawImageDescriptor2 floatDesc = MakeFloatDescriptor(this.image.Descriptor.Width, this.image.Descriptor.Height);
                Rendario.Imaging.gen.IRawImage2 iimg1F = this.ripl.Conversions.RecodeEx(this.image, floatDesc, null, null);
                if (this.biassedImage != null)
                    this.biassedImage.Dispose(); // the previous call's
                if (this.maskingSigma >= 0.5)
                {
                    Rendario.Imaging.gen.IRawImage2 mask = this.ripl.Filters.GaussEx(iimg1F, this.maskingSigma);
                    // Subtracting the Gaussian blur removes low-frequency shading, so the spectrum
                    // is dominated by fine detail instead of overall brightness.
                    this.biassedImage = this.ripl.Basic.SubtractEx(iimg1F, mask, Rendario.Imaging.gen.RIPL_Rounding.RIPL_ROUND_ANY, floatDesc);
                    mask.Dispose();
                }
                else
                {
                    // Removing the average suppresses the large zero-frequency term, which would
                    // otherwise swamp the ring averages near the centre.
                    this.biassedImage = this.ripl.Basic.SubtractEx(iimg1F, this.ripl.Statistics.Average(iimg1F, null), Rendario.Imaging.gen.RIPL_Rounding.RIPL_ROUND_ANY, floatDesc);
                }
                iimg1F.Dispose();
                img1F = this.ripl.Transforms.FFT(this.biassedImage, Rendario.Imaging.gen.RIPL_FFT_Mode.RIPL_FFT_FORWARD, this.fftWindow, this.regionOfInterest);
            }
            else // calc the fft directly from the image
            {
                img1F = this.ripl.Transforms.FFT(this.image, Rendario.Imaging.gen.RIPL_FFT_Mode.RIPL_FFT_FORWARD, this.fftWindow, this.regionOfInterest);
            }
            Rendario.Imaging.gen.IRawImage2 img2F;
            if (this.useSecondImage) // not normaly used
            {
                // calculate the spectrum of the second image; do the same preparations as for the image
                if (this.useBiassedImages || this.maskingSigma >= 0.5)
                {
                    // The float descriptor takes the first image's size, so the second image must
                    // have the same width and height.
                    Rendario.Imaging.gen.RawImageDescriptor2 floatDesc = MakeFloatDescriptor(this.image.Descriptor.Width, this.image.Descriptor.Height);
                    Rendario.Imaging.gen.IRawImage2 iimg2F = this.ripl.Conversions.RecodeEx(this.secondImage, floatDesc, null, null);
                    if (this.biassedSecondImage != null)
                        this.biassedSecondImage.Dispose(); // the previous call's
                    if (this.maskingSigma >= 0.5)
                    {
                        Rendario.Imaging.gen.IRawImage2 mask = this.ripl.Filters.GaussEx(iimg2F, this.maskingSigma);
                        this.biassedSecondImage = this.ripl.Basic.SubtractEx(iimg2F, mask, Rendario.Imaging.gen.RIPL_Rounding.RIPL_ROUND_ANY, floatDesc);
                        mask.Dispose();
                    }
                    else
                    {
                        this.biassedSecondImage = this.ripl.Basic.SubtractEx(iimg2F, this.ripl.Statistics.Average(iimg2F, null), Rendario.Imaging.gen.RIPL_Rounding.RIPL_ROUND_ANY, floatDesc);
                    }
                    iimg2F.Dispose();

                    img2F = this.ripl.Transforms.FFT(this.biassedSecondImage, Rendario.Imaging.gen.RIPL_FFT_Mode.RIPL_FFT_FORWARD, this.fftWindow, this.regionOfInterest);
                }
                else
                {
                    img2F = this.ripl.Transforms.FFT(this.secondImage, Rendario.Imaging.gen.RIPL_FFT_Mode.RIPL_FFT_FORWARD, this.fftWindow, this.regionOfInterest);
                }
            }
            else
            {
                // With no second image both operands are the same spectrum; only one Dispose must
                // follow, which is why img2F is disposed just in the two-image case.
                img2F = img1F; // for complex conjugation with itself
            }
            // calculate the product of the spectra of the two images (the product of one image with itself, if 'useSecondImage' not set) 
            this.ripl.Complex.MultiplyCC(img1F, img2F);
            if (this.useSecondImage)
                img2F.Dispose();

            return img1F;
        }

        /// <summary>returns an array of at most 64 elements, containing the spectrum</summary>
        public double[] GetSpectrum()
        {
            // get the combined spectrum
            Rendario.Imaging.gen.IRawImage2 iimgF = GetCombinedSpectrum();

            // calc its modulus
            Rendario.Imaging.gen.IRawImage2 iimgF2 = this.ripl.Complex.Modulus(iimgF);
            iimgF.Dispose();

            // calc the circular averages of two corner rectangles (top and bottom) of the spectrum
            int border = Math.Min(iimgF2.Descriptor.Width, iimgF2.Descriptor.Height / 2);

            RendarioRectangle rect = new Rendario.Imaging.gen.RendarioRectangleClass();
            rect.left = 0; rect.right = border; rect.bottom = border; rect.top = 0;
            Rendario.Imaging.gen.IRawImage2 top = this.ripl.Conversions.Cut(iimgF2, rect);

            rect.bottom = iimgF2.Descriptor.Height; rect.top = iimgF2.Descriptor.Height - border;
            Rendario.Imaging.gen.IRawImage2 bottom = this.ripl.Conversions.Cut(iimgF2, rect);

            // At most 64 rings, and never more than half the corner size, so the ring averages
            // from CircularAverage are long enough to index.
            int count = Math.Min(SpectrumLength, border / 2);
            double[] spec = new double[count];

            Rendario.Imaging.gen.CoordinateFloat origin = new Rendario.Imaging.gen.CoordinateFloatClass();
            origin.x = 0; origin.y = 0;

            // Rings are two pixels wide, matching the halved radius used in GetSpectrum2, so index
            // ii covers the same ring in both methods.
            double[] cavTop = this.ripl.Statistics.CircularAverage(top, 2, origin);
            // The bottom corner is cut upside down relative to the top one, so its average is
            // centred on its last row, where the zero frequency lies.
            origin.y = border - 1;
            double[] cavBottom = this.ripl.Statistics.CircularAverage(bottom, 2, origin);

            for (int ii = 0; ii < count; ii++)
            {
                // The two corner averages are summed before the root, so spec combines both
                // quadrants' power into one amplitude per ring.
                spec[ii] = Math.Sqrt(cavTop[ii] + cavBottom[ii]);
            }

            // clean up
            iimgF2.Dispose();
            top.Dispose();
            bottom.Dispose();

            return spec;
        }

        /// <summary>returns an array of at most 64 elements, containing the spectrum</summary>
        public unsafe double[] GetSpectrum2()
        {
            // get the combined spectrum
            Rendario.Imaging.gen.IRawImage2 iimgF = GetCombinedSpectrum();

            // calc its modulus
            Rendario.Imaging.gen.IRawImage2 iimgF2 = this.ripl.Complex.Modulus(iimgF);
            iimgF.Dispose();

            // calc average of spectrum in "quarter circles"
            int height = iimgF2.Descriptor.Height;
            int width = iimgF2.Descriptor.Width;
            
            // The square corner is limited by the width and by half the height, so the top and
            // bottom corners never overlap. Example: a 512x512 spectrum gives border 256 and count
            // min(64, 128) = 64.
            int border = Math.Min(width, height / 2);
            int count = Math.Min(SpectrumLength, border / 2);
            double[] spec = new double[count];
            int[] specCount = new int[count];

            Rendario.Imaging.gen.WriteAccessor wa = iimgF2.GetWriteAccess();
            // The raw float pointer assumes rows are packed with a stride equal to the width, as
            // the index jj + ii * width requires.
            float* pfimg = (float*)wa.Ptr(0);

            for (int jj = 0; jj < border; jj++)
            {
                // Row 0 has no mirrored partner from the bottom, so it is paired with itself;
                // other rows map to height - jj.
                int jjj = (jj == 0) ? 0 : height - jj;
                
                for (int ii = 0; ii < border; ii++)
                {
                    // Ring index is the radius halved and rounded, so each bin spans two frequency
                    // steps. Example: at jj=3, ii=4 the radius is 5 and the bin is
                    // (int)(2.5+0.5)=3.
                    int idx = (int)(Math.Sqrt(jj * jj + ii * ii) / 2.0 + 0.5);
                    if (idx >= count)
                        continue;

                    // Pairs each sample with its mirror in the bottom rows: row ii, column jj
                    // against row height-jj, column ii. The geometric mean of the two makes the
                    // bin value symmetric in both quadrants.
                    spec[idx] += Math.Sqrt((double)pfimg[jj + ii * width] * (double)pfimg[ii + jjj * width]);
                    specCount[idx]++;
                }
            }

            for (int ii = 0; ii < count; ii++)
            {
                // Every bin below count gets at least one sample, since idx 0 comes from jj=ii=0
                // and each radius up to border is reached along a row, so the division never sees
                // a zero count.
                spec[ii] = Math.Sqrt(spec[ii] / specCount[ii]);
            }

            // clean up
            iimgF2.Dispose();

            return spec;
        }

        /// <summary>calculate 'stigma-free', sharpness as it is correlated with actual resolution</summary>
        public double GetSharpnessMeasure(double noiseLevel, int spectrumLength, double[] spectrum, double weightPower, bool normalize)
        {
            double s = 0.0;
            double total = 0.0;
            // Weight 0.5 is matched with a tolerance so that sqrt can replace the slower Pow while
            // giving the same result.
            if (Math.Abs(weightPower - 0.5) < 0.001)  // optimization: use sqrt instead of pow
            {
                for (int ii = 0; ii < spectrumLength; ii++)
                {
                    // Weights grow with the ring index, so energy at high frequencies, which
                    // increases as focus improves, counts more. Ring 0 always gets weight 0.
                    s += Math.Sqrt(ii) * (spectrum[ii] - noiseLevel);
                    total += (spectrum[ii] - noiseLevel);
                }
            }
            else
            {
                for (int ii = 0; ii < spectrumLength; ii++)
                {
                    s += Math.Pow(ii, weightPower) * (spectrum[ii] - noiseLevel);
                    total += (spectrum[ii] - noiseLevel);
                }
            }
            if (normalize)
            {
                // If the noise-corrected total is zero the division gives infinity or NaN;
                // Calculate passes false, so it never divides.
                s /= total; // normalize it to intensity;
            }
            return s;
        }

        // make a float descriptor from the passed width and height parameters
        private Rendario.Imaging.gen.RawImageDescriptor2 MakeFloatDescriptor(int width, int height)
        {
            Rendario.Imaging.gen.RawImageDescriptor2 desc = new Rendario.Imaging.gen.RawImageDescriptor2Class();
            desc.Width = width;
            desc.Height = height;
            desc.Bits = 32;
            desc.Encoding = Rendario.Imaging.gen.RawImageEncoding.RawImageEncoding_Ieee_Float;
            desc.Offset = 0;
            desc.Stride_y = 4 * desc.Width;
            desc.Stride_x = 4;
            return desc;
        }

        /// <summary>
        /// The input images and the biassed intermediates are disposed here; the RIPL instance is
        /// left as it is.
        /// </summary>
        public void Dispose()
        {
            if (this.image != null)
            {
                this.image.Dispose();
            }
            if (this.secondImage != null)
            {
                this.secondImage.Dispose();
            }
            if (this.biassedImage != null)
            {
                this.biassedImage.Dispose();
            }
            if (this.biassedSecondImage != null)
            {
                this.biassedSecondImage.Dispose();
            }
        }
    }

    public class WizStepsSharpness : ISharpness
    {
        private ImageEvaluator _imageEvaluator;

        /// <summary>
        /// The evaluator is created on first use and then kept for all later calculations.
        /// </summary>
        private ImageEvaluator ImageEvaluator
        {
            get
            {
                if (_imageEvaluator == null)
                {
                    CreateEvaluator();
                }

                return _imageEvaluator;
            }
        }

        private void CreateEvaluator()
        {
            _imageEvaluator = new ImageEvaluator();
            // Biassing is turned off, but with a sigma of 64 the Gaussian masking branch still
            // runs and subtracts the blurred image.
            _imageEvaluator.UseBiassedImages = false;
            _imageEvaluator.MaskingSigma = 64.0;
            _imageEvaluator.FFTWindow = Rendario.Imaging.gen.RIPL_FFT_Window.RIPL_FFT_WINDOW_NONE;
        }

        #region ISharpness Members
        public string Name
        {
            get { return "WizSteps Sharpness Criterion"; }
        }

        public double Calculate(Rendario.Imaging.RawImage image)
        {
            IRawImage2 iImage = image.ToIRawImage2();
            // Each call replaces the evaluator's image, made here by the previous call, and disposes it.
            if (this.ImageEvaluator.Image != null)
                this.ImageEvaluator.Image.Dispose();
            this.ImageEvaluator.Image = iImage;
            
            double[] spectrum = this.ImageEvaluator.GetSpectrum();
            // Only the lower half of the rings is scored. Example: 64 rings gives spectrumLength
            // 32.
            int spectrumLength = spectrum.Length / 2;
            
            // A noise level of 0 and no normalisation make the result scale with image contrast,
            // which suits comparing frames of one focus series.
            return this.ImageEvaluator.GetSharpnessMeasure(0, spectrumLength, spectrum, 0.5, false);
        }
        #endregion
    }
}
