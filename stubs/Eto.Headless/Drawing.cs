// Stand-in for the Eto platform that the host program supplies: fonts, bitmaps, icons, graphics and system
// colours without a drawing library. Drawing calls do nothing; sizes are kept, read from image headers, or
// estimated (text is measured from the font size).
using Eto.Drawing;

namespace Eto.Headless;

public class FontBehavior : Behavior
{
    public void Create(FontFamily family, float size, FontStyle style, FontDecoration decoration) => Keep(family, size, style, decoration);
    /// <summary>
    /// In this stub every system font is the sans family at 9 points unless a size is given, and
    /// only Bold changes the style. A real Eto platform takes each system font's family and size
    /// from the operating system.
    /// </summary>
    public void Create(SystemFont systemFont, float? size, FontDecoration decoration) =>
        Keep(new FontFamily(FontFamilies.SansFamilyName), size ?? 9, systemFont == SystemFont.Bold ? FontStyle.Bold : FontStyle.None, decoration);
    public void Create(FontTypeface typeface, float size, FontDecoration decoration) => Keep(typeface.Family, size, typeface.FontStyle, decoration);

    void Keep(FontFamily family, float size, FontStyle style, FontDecoration decoration)
    {
        Set("Family", family); Set("Size", size); Set("FontStyle", style); Set("FontDecoration", decoration);
    }

    float Em => Get<float>("Size") * 4 / 3; // points to pixels
    public string FamilyName => Get<FontFamily>("Family")?.Name;
    public float Ascent => Em * 0.8f;
    public float Descent => Em * 0.2f;
    public float Baseline => Ascent;
    public float LineHeight => Em * 1.2f;
    public float Leading => Em * 0.2f;
    public float XHeight => Em * 0.5f;
    public float UnderlinePosition => Em * 0.1f;
    public float UnderlineThickness => Math.Max(1, Em / 14);

    /// <summary>About half an em per character (a little more in bold), one line height per line.</summary>
    public SizeF MeasureString(string text)
    {
        var lines = (text ?? "").Split('\n');
        // Width is an estimate from the font size and character count. A real platform measures
        // actual glyph widths, so layouts can differ.
        var perCharacter = Em * (Get<FontStyle>("FontStyle").HasFlag(FontStyle.Bold) ? 0.6f : 0.55f);
        return new SizeF(lines.Max(line => line.TrimEnd('\r').Length) * perCharacter, lines.Length * LineHeight);
    }

    internal static SizeF Measure(Font font, string text) => Of<FontBehavior>(font ?? SystemFonts.Default()).MeasureString(text);
}

public class FontFamilyBehavior : Behavior
{
    public void Create(string familyName) => Set("Name", familyName);
    public string LocalizedName => Get<string>("Name");
    /// <summary>
    /// Always empty in this stub, whereas a real platform lists the family's installed typefaces.
    /// </summary>
    public IEnumerable<FontTypeface> Typefaces => Array.Empty<FontTypeface>();
}

public class GraphicsBehavior : Behavior
{
    public void CreateFromImage(Bitmap image) => Set("Image", image);
    public SizeF MeasureString(Font font, string text) => FontBehavior.Measure(font, text);
    public RectangleF ClipBounds => new(PointF.Empty, Get<Bitmap>("Image")?.Size ?? Size.Empty);
}

/// <summary>Bitmaps keep their size (given, or read from a PNG, ICO, GIF or BMP header; 16 x 16 otherwise).</summary>
public class ImageBehavior : Behavior
{
    public void Create(int width, int height, PixelFormat pixelFormat) => Set("Size", new Size(width, height));
    public void Create(int width, int height, Graphics graphics) => Set("Size", new Size(width, height));
    public void Create(Image image, int width, int height, ImageInterpolation interpolation) => Set("Size", new Size(width, height));
    public void Create(Stream stream) => Set("Size", Probe(stream));
    public void Create(string fileName) { using var stream = File.OpenRead(fileName); Create(stream); }
    /// <summary>
    /// Clone gives a new bitmap of the right size without copying any pixels, unlike a real bitmap
    /// clone.
    /// </summary>
    public Bitmap Clone(Rectangle? rectangle) => new(rectangle?.Size ?? Get<Size>("Size"), PixelFormat.Format32bppRgba);

    internal static Size Probe(Stream stream)
    {
        var b = new byte[26];
        var n = stream.ReadAtLeast(b, b.Length, throwOnEndOfStream: false);
        int Big(int i) => b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3];
        if (n >= 24 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G') return new Size(Big(16), Big(20));
        if (n >= 8 && b[0] == 0 && b[1] == 0 && b[2] == 1 && b[3] == 0) return new Size(b[6] == 0 ? 256 : b[6], b[7] == 0 ? 256 : b[7]);
        if (n >= 10 && b[0] == 'G' && b[1] == 'I' && b[2] == 'F') return new Size(b[6] | b[7] << 8, b[8] | b[9] << 8);
        if (n >= 26 && b[0] == 'B' && b[1] == 'M') return new Size(BitConverter.ToInt32(b, 18), Math.Abs(BitConverter.ToInt32(b, 22)));
        return new Size(16, 16);
    }

    internal static Func<Stream> Buffer(Stream stream)
    {
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        var bytes = copy.ToArray();
        return () => new MemoryStream(bytes, false);
    }
}

/// <summary>An icon is its frames; its size is that of the frame nearest scale 1.</summary>
public class IconBehavior : Behavior
{
    public void Create(IEnumerable<IconFrame> frames) => Set("Frames", frames.ToList());
    public void Create(Stream stream) => Create(new[] { new IconFrame(1, ImageBehavior.Buffer(stream)) });
    public void Create(string fileName) { using var stream = File.OpenRead(fileName); Create(stream); }
    public Size Size => Get<List<IconFrame>>("Frames")?.OrderBy(f => Math.Abs(f.Scale - 1)).FirstOrDefault()?.Size ?? new Size(16, 16);
}

/// <summary>A frame's ControlObject is its bitmap, or a function that opens its image data.</summary>
public class IconFrameBehavior : Behavior
{
    public object Create(IconFrame frame, Stream stream) => ImageBehavior.Buffer(stream);
    public object Create(IconFrame frame, Func<Stream> load) => load;
    public object Create(IconFrame frame, Bitmap bitmap) => bitmap;
    public Bitmap GetBitmap(IconFrame frame)
    {
        if (frame.ControlObject is Bitmap bitmap) return bitmap;
        using var stream = ((Func<Stream>)frame.ControlObject)();
        return new Bitmap(stream);
    }
    public Size GetPixelSize(IconFrame frame)
    {
        if (frame.ControlObject is Bitmap bitmap) return bitmap.Size;
        using var stream = ((Func<Stream>)frame.ControlObject)();
        return ImageBehavior.Probe(stream);
    }
}

/// <summary>A light theme's system colours.</summary>
public class SystemColorsBehavior : Behavior
{
    public Color DisabledText => Color.FromArgb(109, 109, 109);
    public Color ControlText => Colors.Black;
    public Color HighlightText => Colors.White;
    public Color Control => Color.FromArgb(240, 240, 240);
    public Color ControlBackground => Colors.White;
    public Color Highlight => Color.FromArgb(0, 120, 215);
    public Color WindowBackground => Colors.White;
    public Color SelectionText => Colors.White;
    public Color Selection => Color.FromArgb(0, 120, 215);
    public Color LinkText => Color.FromArgb(0, 102, 204);
}
