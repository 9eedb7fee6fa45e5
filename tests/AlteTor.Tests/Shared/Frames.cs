namespace AlteTor.Tests;

/// <summary>The frame loop as a test turns it.</summary>
internal static class Frames
{
    /// <summary>Turns the frame until <paramref name="done"/> holds; the bound only ends a test that would hang.</summary>
    public static async Task Until(Action turn, Func<bool> done)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline; await Task.Delay(5))
        {
            turn();
            if (done()) return;
        }
        Assert.Fail("The client never got there.");
    }
}
