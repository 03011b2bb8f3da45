namespace Pulse.App;

/// <summary>One tab of a page: its key, its title and the count shown beside it.</summary>
public sealed class TabViewModel(string key, string title) : ObservableObject
{
    private int _count;

    public string Key { get; } = key;
    public string Title { get; } = title;

    public int Count { get => _count; set => Set(ref _count, value); }
}
