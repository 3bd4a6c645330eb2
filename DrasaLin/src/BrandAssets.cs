using System.IO;

/// <summary>
/// Brand art embedded in the executable, so the client and the setup need no loose files.
/// </summary>
internal static class BrandAssets
{
    public static Image LoadMark() => Load("DrasaLinMark.png");

    public static Image LoadInstallerHero() => Load("InstallerHero.png");

    private static Image Load(string name)
    {
        using Stream stream = typeof(BrandAssets).Assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException("Embedded brand asset " + name + " was missing.");
        // The bitmap is copied, because an image read from a stream needs that stream for its
        // whole life.
        using Image image = Image.FromStream(stream);
        return new Bitmap(image);
    }
}
