namespace AlteTor.UpdateKit;

/// <summary>A rendering driver a launch can request, in fallback order within each list.</summary>
public sealed record RenderingDriver(string Name, string Method)
{
    /// <summary>
    /// Launch records store and compare only the driver's Name.
    /// </summary>
    private static readonly RenderingDriver D3D12 = new("d3d12", "forward_plus");
    private static readonly RenderingDriver Vulkan = new("vulkan", "forward_plus");
    private static readonly RenderingDriver Metal = new("metal", "forward_plus");
    /// <summary>
    /// OpenGL comes last in every list below, so it is each platform's final fallback.
    /// </summary>
    private static readonly RenderingDriver OpenGl = new("opengl3", "gl_compatibility");

    /// <summary>The drivers a platform offers, in the order fallback tries them.</summary>
    public static IReadOnlyList<RenderingDriver> For(string target) => target switch
    {
        "windows" => [D3D12, Vulkan, OpenGl],
        "darwin" => [Metal, OpenGl],
        _ => [Vulkan, OpenGl],
    };
}
