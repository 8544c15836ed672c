namespace SydeTor.Chat;

/// <summary>
/// A cursor-based transcript window over an immutable conversation snapshot. It is the reuse-safe
/// counterpart to skip/take paging: the newest suffix is initial, "Earlier" moves to the
/// previous identity, and "Newer" can resume exactly where history was requested.
/// </summary>
public sealed class ChatTranscriptWindow<T>(Func<T, Guid> identity, int pageSize = 40, Func<T, bool>? include = null)
{
    private readonly int _pageSize = pageSize <= 0 ? throw new ArgumentOutOfRangeException(nameof(pageSize)) : pageSize;
    private string? _conversation;
    private Guid? _endId;

    public ChatTranscriptPage<T> Select(string conversation, IReadOnlyList<T> turns)
    {
        if (!string.Equals(_conversation, conversation, StringComparison.Ordinal))
        {
            _conversation = conversation;
            _endId = null;
        }
        var endIndex = turns.Count;
        if (_endId is { } cursor)
        {
            var bounded = false;
            for (var i = turns.Count - 1; i >= 0; i--)
            {
                if (identity(turns[i]) != cursor) continue;
                endIndex = i + 1;
                bounded = true;
                break;
            }
            if (!bounded) _endId = null;
        }
        var items = new List<T>(_pageSize);
        var startIndex = endIndex;
        for (var i = endIndex - 1; i >= 0 && items.Count < _pageSize; i--)
        {
            startIndex = i;
            if (include?.Invoke(turns[i]) != false) items.Add(turns[i]);
        }
        items.Reverse();
        return new(items, startIndex, endIndex, turns.Count);
    }

    public void Earlier(string conversation, IReadOnlyList<T> turns)
    {
        var page = Select(conversation, turns);
        if (page.HasEarlier) _endId = identity(turns[page.StartIndex - 1]);
    }

    public void Newer(string conversation, IReadOnlyList<T> turns)
    {
        // Skip hidden turns that follow the next page so the new boundary lands after them.
        var start = Select(conversation, turns).EndExclusive;
        for (var shown = 0; start < turns.Count && shown < _pageSize; start++)
            if (include?.Invoke(turns[start]) ?? true) shown++;
        for (; start < turns.Count && include?.Invoke(turns[start]) == false; start++) { }
        _endId = start < turns.Count ? identity(turns[start - 1]) : null;
    }

    public void Latest() => _endId = null;

    public void Reveal(string conversation, IReadOnlyList<T> turns, Guid turnId)
    {
        Select(conversation, turns);
        foreach (var turn in turns) if (identity(turn) == turnId) { _endId = turnId; return; }
    }
}

public sealed record ChatTranscriptPage<T>(IReadOnlyList<T> Items, int StartIndex, int EndExclusive, int TotalCount)
{
    public bool HasEarlier => StartIndex > 0;
    public bool HasNewer => EndExclusive < TotalCount;
}
