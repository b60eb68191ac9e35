// Stand-in for the maker's imaging library (its generated interop types), written from the calls in
// src/WizSteps.Sharpness.cs: only the members called there, doing the real pixel work. See README.md.
using System;
using System.Numerics;
using System.Runtime.InteropServices;

namespace Rendario.Imaging.gen
{
    public enum RawImageEncoding
    {
        RawImageEncoding_Unsigned,
        RawImageEncoding_Ieee_Float,
        RawImageEncoding_Ieee_Complex
    }

    public enum RIPL_FFT_Mode { RIPL_FFT_FORWARD }

    public enum RIPL_FFT_Window { RIPL_FFT_WINDOW_NONE = 1 }

    public enum RIPL_Rounding { RIPL_ROUND_ANY }

    /// <summary>pixel rectangle; right and bottom are exclusive</summary>
    public interface RendarioRectangle
    {
        int left { get; set; }
        int top { get; set; }
        int right { get; set; }
        int bottom { get; set; }
    }

    public class RendarioRectangleClass : RendarioRectangle
    {
        public int left { get; set; }
        public int top { get; set; }
        public int right { get; set; }
        public int bottom { get; set; }
    }

    public interface CoordinateFloat
    {
        double x { get; set; }
        double y { get; set; }
    }

    public class CoordinateFloatClass : CoordinateFloat
    {
        public double x { get; set; }
        public double y { get; set; }
    }

    /// <summary>size, encoding and layout of an image's buffer; strides and offset in bytes</summary>
    public interface RawImageDescriptor2
    {
        int Width { get; set; }
        int Height { get; set; }
        int Bits { get; set; }
        RawImageEncoding Encoding { get; set; }
        int Offset { get; set; }
        int Stride_y { get; set; }
        int Stride_x { get; set; }
    }

    public class RawImageDescriptor2Class : RawImageDescriptor2
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int Bits { get; set; }
        public RawImageEncoding Encoding { get; set; }
        public int Offset { get; set; }
        public int Stride_y { get; set; }
        public int Stride_x { get; set; }
    }

    public interface IRawImage2 : IDisposable
    {
        RawImageDescriptor2 Descriptor { get; }
        WriteAccessor GetWriteAccess();
    }

    public class WriteAccessor
    {
        private readonly RawImage2 image;

        internal WriteAccessor(RawImage2 image)
        {
            this.image = image;
        }

        /// <summary>address of the byte at offset in the image's buffer</summary>
        public IntPtr Ptr(int offset)
        {
            return Marshal.UnsafeAddrOfPinnedArrayElement(this.image.Buffer, offset);
        }
    }

    /// <summary>an image whose pixels lie in a pinned buffer laid out by its descriptor</summary>
    public class RawImage2 : IRawImage2
    {
        private readonly RawImageDescriptor2 descriptor;
        private byte[] buffer;

        public RawImage2(RawImageDescriptor2 descriptor)
        {
            this.descriptor = descriptor;
            int size = descriptor.Offset + (descriptor.Height - 1) * descriptor.Stride_y
                + (descriptor.Width - 1) * descriptor.Stride_x + descriptor.Bits / 8;
            this.buffer = GC.AllocateArray<byte>(size, pinned: true);
        }

        /// <summary>a packed descriptor: rows follow each other without gaps</summary>
        public static RawImageDescriptor2 Describe(int width, int height, RawImageEncoding encoding, int bits)
        {
            return new RawImageDescriptor2Class
            {
                Width = width, Height = height, Bits = bits, Encoding = encoding,
                Offset = 0, Stride_x = bits / 8, Stride_y = bits / 8 * width
            };
        }

        /// <summary>a new image of that descriptor, each pixel set to value(x, y)</summary>
        internal static RawImage2 Map(RawImageDescriptor2 descriptor, Func<int, int, double> value)
        {
            RawImage2 result = new RawImage2(descriptor);
            for (int y = 0; y < descriptor.Height; y++)
                for (int x = 0; x < descriptor.Width; x++)
                    result[x, y] = value(x, y);
            return result;
        }

        internal byte[] Buffer
        {
            get { return this.buffer ?? throw new ObjectDisposedException(nameof(RawImage2)); }
        }

        public RawImageDescriptor2 Descriptor
        {
            get { return this.buffer != null ? this.descriptor : throw new ObjectDisposedException(nameof(RawImage2)); }
        }

        public WriteAccessor GetWriteAccess()
        {
            return new WriteAccessor(this);
        }

        private int At(int x, int y)
        {
            return this.descriptor.Offset + y * this.descriptor.Stride_y + x * this.descriptor.Stride_x;
        }

        /// <summary>a pixel's value: 16-bit unsigned or float to read, float to write</summary>
        internal double this[int x, int y]
        {
            get
            {
                if (this.descriptor.Encoding == RawImageEncoding.RawImageEncoding_Unsigned)
                    return BitConverter.ToUInt16(this.Buffer, this.At(x, y));
                return BitConverter.ToSingle(this.Buffer, this.At(x, y));
            }
            set
            {
                if (this.descriptor.Encoding != RawImageEncoding.RawImageEncoding_Ieee_Float)
                    throw new NotSupportedException("only float images are written");
                BitConverter.TryWriteBytes(this.Buffer.AsSpan(this.At(x, y)), (float)value);
            }
        }

        /// <summary>a pixel of a complex image: two floats, real then imaginary</summary>
        internal Complex GetComplex(int x, int y)
        {
            int at = this.At(x, y);
            return new Complex(BitConverter.ToSingle(this.Buffer, at), BitConverter.ToSingle(this.Buffer, at + 4));
        }

        internal void SetComplex(int x, int y, Complex value)
        {
            Span<byte> pixel = this.Buffer.AsSpan(this.At(x, y));
            BitConverter.TryWriteBytes(pixel, (float)value.Real);
            BitConverter.TryWriteBytes(pixel.Slice(4), (float)value.Imaginary);
        }

        /// <summary>a packed copy of the rectangle, in the same encoding</summary>
        internal RawImage2 Cut(RendarioRectangle rect)
        {
            int bytes = this.descriptor.Bits / 8;
            RawImage2 result = new RawImage2(Describe(rect.right - rect.left, rect.bottom - rect.top, this.descriptor.Encoding, this.descriptor.Bits));
            for (int y = rect.top; y < rect.bottom; y++)
                for (int x = rect.left; x < rect.right; x++)
                    Array.Copy(this.Buffer, this.At(x, y), result.Buffer, result.At(x - rect.left, y - rect.top), bytes);
            return result;
        }

        public void Dispose()
        {
            this.buffer = null;
        }
    }
}
