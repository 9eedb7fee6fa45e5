/*
 * Keeps the most recent commands, up to capacity, in the order they were recorded; Recent returns
 * a new list copied from them.
 */
using AlteTor.App.Feedback;

namespace AlteTor.App.Shell;

public sealed class CommandTrail(int capacity = CommandTrail.DefaultCapacity)
{
    public const int DefaultCapacity = 20;
    private readonly Queue<string> _commands = new();

    public void Record(string command)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(command);
        _commands.Enqueue(command);
        // Evicts from the front, so the oldest commands go first.
        while (_commands.Count > capacity)
        {
            _commands.Dequeue();
        }
    }

    public void Record(ShellAction action) => Record("shell." + FactCodes.Of(action));

    public IReadOnlyList<string> Recent() => [.. _commands];
}
