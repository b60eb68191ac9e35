// Stand-in for the autofocus host program's plug-in contract: the members WizStepsSharpness implements.
// The host itself is not rebuilt; example/ does its part. See README.md.
namespace RENDARIO.Applications.AIA.AutoFocus
{
    /// <summary>a sharpness criterion, called once per frame of a focus series</summary>
    public interface ISharpness
    {
        string Name { get; }

        double Calculate(Rendario.Imaging.RawImage image);
    }
}
