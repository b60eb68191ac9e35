using System;
using System.Linq;
using Rendario.Imaging;
using Rendario.Imaging.gen;
using RENDARIO.Applications.AIA.AutoFocus;
using RENDARIO.Applications.AIA.AutoFocus.WizStepsSharpness;
using Xunit;

public class ImageEvaluatorTests
{
    private const int Size = 64;

    // a 16-bit grey frame as the host hands it over
    private static RawImage Frame(Func<int, int, double> pixel)
    {
        ushort[] pixels = new ushort[Size * Size];
        for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
                pixels[x + y * Size] = (ushort)pixel(x, y);
        return new RawImage(Size, Size, pixels);
    }

    // vertical and horizontal waves of 8 periods an image: frequency 8 lies in ring (int)(8 / 2 + 0.5) = 4
    private static RawImage Waves()
    {
        return Frame((x, y) => 2000 + 500 * Math.Cos(2 * Math.PI * 8 * x / Size) + 500 * Math.Cos(2 * Math.PI * 8 * y / Size));
    }

    [Fact]
    public void GetSharpnessMeasure_WeightsRingsBySqrtOrPowerOfTheirIndex_AndNormalizes()
    {
        ImageEvaluator evaluator = new ImageEvaluator();
        double[] spectrum = { 4, 3, 2, 5 };

        // only the first three rings count, each less the noise level 1
        Assert.Equal(0 * 3 + 1 * 2 + Math.Sqrt(2) * 1, evaluator.GetSharpnessMeasure(1, 3, spectrum, 0.5, false), 12);
        Assert.Equal(0 * 3 + 1 * 2 + 4 * 1, evaluator.GetSharpnessMeasure(1, 3, spectrum, 2, false), 12);
        Assert.Equal((0 * 3 + 1 * 2 + 2 * 1) / 6.0, evaluator.GetSharpnessMeasure(1, 3, spectrum, 1, true), 12);
    }

    [Fact]
    public void Calculate_ScoresASharpFrameAboveTheSameFrameBlurred()
    {
        Random random = new Random(1);
        double[,] texture = new double[Size, Size];
        for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
                texture[x, y] = 1000 + 1000 * random.NextDouble();
        // 3 x 3 box blur, wrapping at the edges
        Func<int, int, double> blurred = (x, y) => Enumerable.Range(-1, 3)
            .Sum(dy => Enumerable.Range(-1, 3).Sum(dx => texture[(x + dx + Size) % Size, (y + dy + Size) % Size])) / 9;

        ISharpness criterion = new WizStepsSharpness();
        double sharp = criterion.Calculate(Frame((x, y) => texture[x, y]));
        double blurry = criterion.Calculate(Frame(blurred));

        Assert.True(sharp > blurry, $"sharp {sharp} <= blurred {blurry}");
    }

    [Fact]
    public void GetSpectrum_AndGetSpectrum2_PeakInTheRingOfTheFrequency()
    {
        ImageEvaluator evaluator = new ImageEvaluator { Image = Waves().ToIRawImage2() };

        foreach (double[] spectrum in new[] { evaluator.GetSpectrum(), evaluator.GetSpectrum2() })
        {
            Assert.Equal(16, spectrum.Length);
            Assert.Equal(4, Array.IndexOf(spectrum, spectrum.Max()));
        }
    }

    [Fact]
    public void SecondImage_Biassing_AndRegionOfInterest_ShapeTheSpectrum()
    {
        RawImage frame = Waves();
        ImageEvaluator evaluator = new ImageEvaluator { Image = frame.ToIRawImage2() };
        double[] own = evaluator.GetSpectrum();
        double[] biassed = evaluator.GetSpectrum2();

        // the cross spectrum with a copy of the image is the image's own spectrum
        evaluator.SecondImage = frame.ToIRawImage2();
        evaluator.UseSecondImage = true;
        Assert.Equal(own, evaluator.GetSpectrum());
        evaluator.UseSecondImage = false;

        // straight from the image, ring 0 holds the sum of the pixels (2000 each, less what the cut
        // to 16 bits takes), which biassing removes
        evaluator.UseBiassedImages = false;
        double[] unbiassed = evaluator.GetSpectrum2();
        Assert.Equal(2000.0 * Size * Size, unbiassed[0], 2000.0 * Size * Size * 1e-3);
        Assert.True(biassed[0] < 1e-6 * unbiassed[0], $"biassed ring 0: {biassed[0]}");

        // a 32 x 32 region gives the spectrum of a 32 x 32 image: min(64, 32 / 2 / 2) = 8 rings
        evaluator.RegionOfInterest = new RendarioRectangleClass { left = 16, top = 16, right = 48, bottom = 48 };
        Assert.Equal(8, evaluator.GetSpectrum2().Length);
    }
}
