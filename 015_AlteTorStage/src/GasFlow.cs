namespace AlteTor.Stage;

/// <summary>
/// One shader flow sample: the flow rate now, the flow rate after the
/// burn transparently hands over, and the ratio between the two, which
/// the shader reads as 0 = only <see cref="Flow"/>, 1 = only
/// <see cref="Next"/>.
/// </summary>
public readonly record struct GasFlow(double Flow, double Next, double Blend);
