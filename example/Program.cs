// Stands in for the autofocus host program: it creates the WizSteps criterion as the host does and
// calls it once per frame of a focus series, given as binary PGM files. See README.md.
using System;
using System.IO;
using System.Text;
using Rendario.Imaging;
using RENDARIO.Applications.AIA.AutoFocus;
using RENDARIO.Applications.AIA.AutoFocus.WizStepsSharpness;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- frame1.pgm frame2.pgm ...");
    return 1;
}

ISharpness criterion = new WizStepsSharpness();
Console.WriteLine(criterion.Name);
string sharpest = null;
double highest = double.NegativeInfinity;
foreach (string file in args)
{
    double sharpness = criterion.Calculate(ReadPgm(file));
    Console.WriteLine($"{file}: {sharpness}");
    if (sharpness > highest)
    {
        highest = sharpness;
        sharpest = file;
    }
}
Console.WriteLine($"sharpest: {sharpest}");
return 0;

// reads a binary PGM (P5): one byte a sample where maxval is below 256, else two, most significant first
static RawImage ReadPgm(string file)
{
    byte[] data = File.ReadAllBytes(file);
    int pos = 0;
    string Token()
    {
        while (char.IsWhiteSpace((char)data[pos]) || data[pos] == '#')
            pos = data[pos] == '#' ? Array.IndexOf(data, (byte)'\n', pos) : pos + 1;
        int start = pos;
        while (!char.IsWhiteSpace((char)data[pos]))
            pos++;
        return Encoding.ASCII.GetString(data, start, pos - start);
    }
    if (Token() != "P5")
        throw new InvalidDataException(file + " is not a binary PGM (P5)");
    int width = int.Parse(Token()), height = int.Parse(Token()), maxval = int.Parse(Token());
    pos++; // the single whitespace before the samples
    ushort[] pixels = new ushort[width * height];
    for (int i = 0; i < pixels.Length; i++)
        pixels[i] = maxval < 256 ? data[pos + i] : (ushort)(data[pos + 2 * i] << 8 | data[pos + 2 * i + 1]);
    return new RawImage(width, height, pixels);
}
