// Stand-in for the autofocus host's managed image of the maker's imaging library: only the members
// that src/WizSteps.Sharpness.cs and the example call. See README.md.
using System;
using Rendario.Imaging.gen;

namespace Rendario.Imaging
{
    /// <summary>a 16-bit grey image, its pixels row by row</summary>
    public class RawImage
    {
        private readonly int width;
        private readonly int height;
        private readonly ushort[] pixels;

        public RawImage(int width, int height, ushort[] pixels)
        {
            this.width = width;
            this.height = height;
            this.pixels = pixels;
        }

        /// <summary>a new image holding these pixels</summary>
        public IRawImage2 ToIRawImage2()
        {
            RawImage2 image = new RawImage2(RawImage2.Describe(this.width, this.height, RawImageEncoding.RawImageEncoding_Unsigned, 16));
            Buffer.BlockCopy(this.pixels, 0, image.Buffer, 0, 2 * this.width * this.height);
            return image;
        }
    }
}
