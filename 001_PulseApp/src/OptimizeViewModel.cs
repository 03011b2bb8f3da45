/*
 * Models the Optimize page's preset strip and the headings of its tweak list. Each PresetItem
 * wraps a preset and reports a pick through a callback owned by its caller. It holds an on/total
 * count pushed in by Show, and its percent, completion and progress text are all derived from that
 * count. TweakGroupViewModel is a heading placed next to its rows, and its count text is set from
 * outside.
 */
using System;
using System.Linq;
using Pulse.Core;
using Pulse.Core.Engine;

namespace Pulse.App;

/// <summary>
/// One row in the presets strip.
/// </summary>
public sealed class PresetItem : ObservableObject
{
    private bool _isSelected;

    /// <summary>How many of this preset's tweaks are already on, and how many a check could do here.</summary>
    private int _on;
    private int _total;

    public PresetItem(Preset preset, bool locked, Action<PresetItem> pick)
    {
        Preset = preset;
        IsLocked = locked;
        // The command hands this item back to the owner's callback, so the owner decides what
        // picking means, including which item gets IsSelected.
        PickCommand = new RelayCommand(() => pick(this));
    }

    public Preset Preset { get; }

    public string Name => NameOf(Preset);

    public string Description => L.T(Preset.Description);

    /// <summary>The plans built into the app, named by what an ordinary user wants out of them.</summary>
    public static string NameOf(Preset preset)
    {
        // "Maximum" alone could mean sound quality, so the build is named as what it does.
        var key = preset.Name + " (preset)";
        // Looks for a localised entry under the name plus the suffix first, then falls back to
        // translating the plain name, so a preset without the longer wording still gets a label.
        return L.Has(key) ? L.T(key) : L.T(preset.Name);
    }

    public bool IsPro => Preset.IsPro;

    /// <summary>
    /// A plan built in and Pulse Pro is needed. The card reads as adding that, on top of the work
    /// already done; a saved plan picks up where a pinned one left off, so it is never locked.
    /// </summary>
    public bool IsLocked { get; }

    /// <summary>
    /// How the applied tweaks from this plan are going, out of what a check could do here. Fixed
    /// items count in both, as they count in "Applied" on the same screen: a CPU that from the
    /// start limits itself is one as much as a power plan made the change.
    /// </summary>
    public double Percent => _total == 0 ? 0 : 100.0 * _on / _total;

    /// <summary>
    /// A locked preset is never complete, and neither is one with a total of zero. For example, 3
    /// of 3 on is complete only when the preset is unlocked.
    /// </summary>
    public bool IsComplete => !IsLocked && _total > 0 && _on == _total;

    /// <param name="on">How many of this plan's tweaks are on.</param>
    /// <param name="total">How many of them a check could do on this PC.</param>
    public void Show(int on, int total)
    {
        // Percent, IsComplete and ProgressText have no setters of their own, so Show raises them.
        // For example, Show(2, 5) gives a Percent of 40.
        _on = on;
        _total = total;
        OnPropertyChanged(nameof(Percent));
        OnPropertyChanged(nameof(IsComplete));
        OnPropertyChanged(nameof(ProgressText));
    }

    /// <summary>
    /// A zero total takes precedence over everything else. A locked preset shows only its size,
    /// such as "4 settings", with the singular for one. Otherwise the text reads "All on" or, for
    /// example, "2 of 5 on".
    /// </summary>
    public string ProgressText => _total == 0
        ? L.T("Nothing for this PC")
        : IsLocked
            ? _total == 1 ? L.T("1 setting") : L.F($"{_total} settings")
            : IsComplete ? L.T("All on") : L.F($"{_on} of {_total} on");

    /// <summary>The same icons the Games page uses, so the two strips read as one language.</summary>
    public string IconKey
    {
        get
        {
            // Any id not matched below, such as a saved plan, falls through to the bookmark icon.
            if (Preset.Id == "safe")
            {
                return "Icon.ShieldCheck";
            }

            if (Preset.Id == "gaming")
            {
                return "Icon.Gamepad";
            }

            if (Preset.Id == "maximum")
            {
                return "Icon.Bolt";
            }

            return Preset.Id == "battery" ? "Icon.Battery" : "Icon.Bookmark";
        }
    }

    public RelayCommand PickCommand { get; }

    /// <summary>
    /// Which plan the open check follows. A colour difference alone would not reach a screen
    /// reader, and picking one silently would hide what the card last did.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        // Set raises the change only when the value differs.
        set => Set(ref _isSelected, value);
    }
}

/// <summary>
/// One heading in the tweak list. The header and the rows it covers are separate items that sit
/// next to each other in an ItemsControl; WPF's own grouping lets the heading cover what was
/// asked for, so letting it do both at once measured the list at nothing and every row in it.
/// </summary>
public sealed class TweakGroupViewModel : ObservableObject
{
    /// <summary>
    /// Starts as an empty string rather than null, so a binding always has text before the owner
    /// sets a count.
    /// </summary>
    private string _countText = "";
    public TweakGroupViewModel(string title, string iconKey)
    {
        Title = title;
        IconKey = iconKey;
    }

    public string Title { get; }

    public string IconKey { get; }

    /// <summary>How many of this group's tweaks are already on, kept whole while the list is narrowed.</summary>
    public string CountText
    {
        get => _countText;
        set => Set(ref _countText, value);
    }
}
