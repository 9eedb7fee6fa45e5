namespace AlteTor.Stage.Probes;

/// <summary>The depth buffer formats.</summary>
public enum DepthBuffer
{
    /// <summary>
    /// ReverseFloat32 is 0, so default(DepthBuffer) selects this format.
    /// </summary>
    ReverseFloat32,
    ReverseUnorm24,
    Unorm24,
}
