namespace AlteTor.Core.Reactive;

// The dependency list of one reader (a computed or an effect) together with the version
// of each source it saw, so a source read more than once is listed once.
internal sealed class Dependencies
{
    private readonly record struct Dependency(ISource Source, int Version);

    private List<Dependency> _current = [];
    private List<Dependency> _previous = [];

    public void Begin()
    {
        (_previous, _current) = (_current, _previous);
        _current.Clear();
    }

    public void Add(ISource source)
    {
        if (IndexOf(_current, source) < 0)
        {
            // The version seen at the first read is the one kept; later reads in the same run do
            // not update it.
            _current.Add(new Dependency(source, source.Version));
        }
    }

    // A reader stops observing what it no longer reads and starts observing what it
    // newly reads: the set difference between the finished run and the one before it
    // decides.
    public void End(IObserver observer, bool subscribed)
    {
        // An unsubscribed reader only records its dependencies; the previous list is dropped
        // either way.
        if (subscribed)
        {
            for (int i = 0; i < _previous.Count; i++)
            {
                if (IndexOf(_current, _previous[i].Source) < 0)
                {
                    // A source read in both runs is neither released nor subscribed again. That
                    // matters because Subscribers keeps duplicates.
                    _previous[i].Source.Unsubscribe(observer);
                }
            }

            for (int i = 0; i < _current.Count; i++)
            {
                if (IndexOf(_previous, _current[i].Source) < 0)
                {
                    _current[i].Source.Subscribe(observer);
                }
            }
        }

        _previous.Clear();
    }

    public bool AnyChanged()
    {
        for (int i = 0; i < _current.Count; i++)
        {
            Dependency dependency = _current[i];
            // Refreshing first makes a computed source recompute, so its version reflects its
            // inputs. This can throw, and the loop stops at the first changed source without
            // refreshing the rest.
            dependency.Source.Refresh();
            if (dependency.Source.Version != dependency.Version)
            {
                return true;
            }
        }

        return false;
    }

    public void SubscribeAll(IObserver observer)
    {
        for (int i = 0; i < _current.Count; i++)
        {
            _current[i].Source.Subscribe(observer);
        }
    }

    public void UnsubscribeAll(IObserver observer)
    {
        for (int i = 0; i < _current.Count; i++)
        {
            _current[i].Source.Unsubscribe(observer);
        }
    }

    private static int IndexOf(List<Dependency> dependencies, ISource source)
    {
        for (int i = 0; i < dependencies.Count; i++)
        {
            // By reference, not by equality.
            if (ReferenceEquals(dependencies[i].Source, source))
            {
                return i;
            }
        }

        return -1;
    }
}
