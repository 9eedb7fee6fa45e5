namespace AlteTor.Universe.Flight;

public static class Gravity
{
    /// <summary>One body's pull at a point: towards it, the inverse square, <c>(μ/r²)·r̂</c>.</summary>
    public static Double3 PullOf(IFlightWorld world, string body, Double3 p, double t)
    {
        ArgumentNullException.ThrowIfNull(world);
        // The body's state is looked up by name at time t.
        Double3 toward = world.BodyState(body, t).R - p;
        double lenSq = Double3.Dot(toward, toward);
        // Dividing by r³ scales the unnormalised vector to magnitude μ/r². With lenSq 4 the
        // divisor is 8 and the vector length is 2, giving μ/4. A point at the body's centre gives
        // lenSq 0 and a NaN result.
        return toward * (world.Mu(body) / (lenSq * Math.Sqrt(lenSq)));
    }

    /// <summary>The summed pull on a point from every body the system names, except one skipped by name.</summary>
    public static Double3 At(IFlightWorld world, string system, Double3 p, double t, string? skip = null)
    {
        ArgumentNullException.ThrowIfNull(world);
        Double3 sum = Double3.Zero;
        IReadOnlyList<string> sources = world.GravitySources(system);
        for (int i = 0; i < sources.Count; i++)
        {
            string body = sources[i];
            // Names are compared as ordinal strings. A null skip leaves every source in. A body
            // listed twice is added twice. An empty list gives zero.
            if (body != skip)
            {
                sum += PullOf(world, body, p, t);
            }
        }

        return sum;
    }
}
