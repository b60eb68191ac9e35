using System;
using RENDARIO.Applications.AIA.AutoFocus.WizStepsSharpness;
using Xunit;

public class ImageEvaluatorTests
{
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
}
