using AlteTor.App;
using AlteTor.App.Harness;
using Godot;

namespace AlteTor.Game.Dev;

/// <summary>Bridges Godot images and the Core's pixels, so the pure comparison
/// never sees an engine type while the recorded frame keeps its alpha.</summary>
public static class GoldenImages
{
    /// <summary>Works on a copy, so the caller's image keeps its format, and
    /// converts that copy to RGBA8 when it is not already.</summary>
    public static PixelImage ToPixels(Image image)
    {
        ArgumentNullException.ThrowIfNull(image);
        // The duplicate is converted in place, and the using frees it once its bytes are read.
        using var rgba = (Image)image.Duplicate(false);
        if (rgba.GetFormat() != Image.Format.Rgba8) rgba.Convert(Image.Format.Rgba8);
        // RGBA8 data is four bytes a pixel, so 320×200 gives 256,000 bytes.
        return new PixelImage(rgba.GetWidth(), rgba.GetHeight(), rgba.GetData());
    }

    public static Image ToImage(PixelImage pixels)
    {
        ArgumentNullException.ThrowIfNull(pixels);
        // ToArray hands the engine its own copy. The byte count must be Width × Height × 4.
        return Image.CreateFromData(pixels.Width, pixels.Height, false, Image.Format.Rgba8, pixels.Rgba.ToArray());
    }

    /// <summary>
    /// Written beside the captures so a run's results can be read against the adapter, driver and
    /// engine build that drew them.
    /// </summary>
    public static RendererIdentity Renderer() => new(
        RenderingServer.GetVideoAdapterName(),
        RenderingServer.GetVideoAdapterVendor(),
        RenderingServer.GetVideoAdapterApiVersion(),
        RenderingServer.GetCurrentRenderingDriverName(),
        RenderingServer.GetCurrentRenderingMethod(),
        Engine.GetVersionInfo()["string"].AsString());

    public static void WriteRenderer(string runFolder)
    {
        Directory.CreateDirectory(runFolder);
        File.WriteAllText(Path.Combine(runFolder, "renderer.json"), Renderer().ToJson());
    }

    /// <summary>Writes the capture into the run, and compares it with the
    /// committed golden when one exists. Without a golden the result records it
    /// as missing and the capture is still written.</summary>
    public static GoldenResult Record(Image capture, string name, string goldenFolder, string runFolder)
    {
        ArgumentNullException.ThrowIfNull(capture);
        var tolerance = GoldenTolerance.Default;
        var pixels = ToPixels(capture);
        var size = new PixelSize(pixels.Width, pixels.Height);

        var path = Path.Combine(goldenFolder, name + ".png");
        GoldenResult result;
        if (!File.Exists(path))
        {
            result = GoldenResult.Missing(name, size, tolerance);
        }
        else
        {
            // A golden that exists but will not load throws, rather than counting as missing.
            using var golden = Image.LoadFromFile(path)
                ?? throw new IOException("Could not read the golden image " + path);
            var expected = ToPixels(golden);
            var difference = ImageComparison.Compare(pixels, expected, tolerance);
            result = GoldenResult.Of(name, size, new PixelSize(expected.Width, expected.Height), difference, tolerance);

            // The golden is copied into the run so the capture, golden and diff sit together.
            Copy(path, RunFile(runFolder, result.GoldenFile));
            if (difference.Diff is { } diff)
            {
                using var image = ToImage(diff);
                Save(image, RunFile(runFolder, result.DiffFile));
            }
        }

        Save(capture, RunFile(runFolder, result.CaptureFile));
        var resultPath = RunFile(runFolder, result.ResultFile);
        Directory.CreateDirectory(Path.GetDirectoryName(resultPath)!);
        File.WriteAllText(resultPath, result.ToJson());
        return result;
    }

    /// <summary>
    /// The result's file names use '/', which becomes the platform separator here.
    /// </summary>
    private static string RunFile(string runFolder, string relative) =>
        Path.Combine(runFolder, relative.Replace('/', Path.DirectorySeparatorChar));

    private static void Copy(string from, string to)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        File.Copy(from, to, overwrite: true);
    }

    private static void Save(Image image, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var error = image.SavePng(path);
        // A failed write throws, and because the result file is written last, no result names a
        // capture that was never saved.
        if (error != Error.Ok) throw new IOException($"Could not write {path}: {error}");
    }
}
