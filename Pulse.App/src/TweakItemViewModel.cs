/*
 * Models one tweak row, turning a Tweak and its engine state into the labels, badges and switch
 * behaviour the row binds to. The owner sets CanTurnOff and Note before State, because the State
 * setter raises every dependent property at once. IsChecked holds the user's queued choice and
 * calls the owner's callback on each change. SetCheckedSilently aligns that choice after a check
 * without calling back. Opening the row fetches the details through the describe delegate and
 * expands the panel only once they arrive. The pending properties compare the queued switch
 * against the current state to decide between apply and revert.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Pulse.Core;
using Pulse.Core.Engine;

namespace Pulse.App;

/// <summary>One row in the Optimize list: a tweak and whether it is switched on.</summary>
public sealed class TweakItemViewModel : ObservableObject
{
    /// <summary>
    /// Called after every user change of IsChecked but never from SetCheckedSilently, so the owner
    /// hears only the user's own toggles.
    /// </summary>
    private readonly System.Action _changed;
    /// <summary>
    /// Fetches the engine's details for a tweak; its result is kept in _details, and it is not
    /// called again once that is set.
    /// </summary>
    private readonly System.Func<Tweak, Task<IReadOnlyList<TweakDetail>>> _describe;
    private bool _isChecked;
    /// <summary>Set by the person's own toggle, cleared when a check aligns the switch: a partly-on row turned off and on again is queued to be finished.</summary>
    private bool _toggled;
    private bool _isOpen;
    private bool _isExpanded;
    private TweakState _state;
    private string? _note;
    /// <summary>
    /// Translated once in the constructor. It stays null unless the PC is a laptop and the tweak
    /// carries a laptop note.
    /// </summary>
    private readonly string? _laptopNote;
    private IReadOnlyList<TweakDetail>? _details;

    public bool Arrives { get; set; } = true;

    /// <summary>
    /// Defaults to true, so a row whose owner never sets CanTurnOff can never be fixed.
    /// </summary>
    private bool _canTurnOff = true;
    public TweakItemViewModel(Tweak tweak, int order, bool locked, bool laptop, System.Action changed, System.Func<Tweak, Task<IReadOnlyList<TweakDetail>>> describe)
    {
        Tweak = tweak;
        Order = order;
        _describe = describe;
        IsLocked = locked;
        _laptopNote = laptop && tweak.LaptopNote != null ? L.T(tweak.LaptopNote) : null;
        _changed = changed;
    }

    public Tweak Tweak { get; }

    /// <summary>The rule's place in the list as the engine ordered it, the tie-break when groups are narrowed.</summary>
    public int Order { get; }

    /// <summary>The heading this row sits under, kept as the one whose row counts may differ.</summary>
    public TweakGroupViewModel? Group { get; set; }

    /// <summary>What the list sorts by: groups in the fixed order the tabs use, then the rule's own order within each.</summary>
    public int SortKey => (IsUnavailable ? 100_000 : 0) + (int)Tweak.Category * 1000 + Order;

    /// <summary>What the row explains of itself; opening it appends the queries the rule runs here.</summary>
    public bool IsOpen
    {
        get => _isOpen;
        set
        {
            // Set returns false on a repeat, so opening a row that is already open fetches
            // nothing.
            if (!Set(ref _isOpen, value))
            {
                return;
            }

            if (value)
            {
                // Opening starts the fetch and the panel expands only when it finishes, while
                // closing collapses the panel at once.
                OpenDetails();
            }
            else
            {
                IsExpanded = false;
            }
        }
    }

    /// <summary>
    /// Whether the detail panel is expanded, which lags <see cref="IsOpen"/> for as long as the
    /// engine takes to look the PC over. The arrow moves on it, so the list never shows a row the
    /// control does not yet show.
    /// </summary>
    public bool IsExpanded
    {
        get => _isExpanded;
        private set => Set(ref _isExpanded, value);
    }

    /// <summary>What the engine saw for this rule on this PC: every fact it looked at, and what it decided from them.</summary>
    public IReadOnlyList<TweakDetail> Details => _details ?? [];

    public bool HasDetails => _details != null;

    /// <summary>
    /// This is async void, so the caller cannot await the fetch, and the row stays collapsed until
    /// describe returns. IsExpanded copies IsOpen at the end rather than being set to true, so a
    /// row closed while its details were loading stays collapsed.
    /// </summary>
    private async void OpenDetails()
    {
        // The details are cached after the first fetch, so later openings expand straight away.
        if (_details == null)
        {
            _details = await _describe(Tweak);
            OnPropertyChanged(nameof(Details));
            OnPropertyChanged(nameof(HasDetails));
        }

        IsExpanded = IsOpen;
    }

    /// <summary>Whether the row matches every one of a search's words, in the languages it can be seen in.</summary>
    public bool Matches(string[] words)
    {
        // Searches both the translated text and the tweak's own text, plus the category's enum
        // name. For example, the words "cpu" and "off" match only when each one appears in some
        // field, regardless of order and case.
        var fields = new[] { Name, Description, CategoryText, Tweak.Name, Tweak.Description, Tweak.Category.ToString() };

        // Every word has to land somewhere, in any order.
        return words.All(w => fields.Any(f => f.Contains(w, System.StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>Whether turning the tweak on needs Pro.</summary>
    public bool IsLocked { get; }

    public string Name => L.T(Tweak.Name);

    /// <summary>The rule's own review wording, translated before it reaches the card.</summary>
    public string Description => L.T(Tweak.Description);

    public string DetailsLabel => L.F($"Details of {Name}");

    /// <summary>
    /// An unknown category falls back to its untranslated enum name.
    /// </summary>
    public string CategoryText => Tweak.Category switch
    {
        Category.Power => L.T("Power"),
        Category.Cpu => L.T("Processor"),
        Category.Gpu => L.T("Graphics"),
        Category.Input => L.T("Input"),
        Category.Background => L.T("Background"),
        Category.Windows => L.T("System"),
        Category.Storage => L.T("Storage"),
        Category.Network => L.T("Network"),
        _ => Tweak.Category.ToString(),
    };

    /// <summary>The lower-case Tweak.Category form the style dictionaries read the accent from.</summary>
    public string CategoryKey => Tweak.Category.ToString().ToLowerInvariant();

    public string IconKey => CategoryIcon(Tweak.Category);

    /// <summary>
    /// The icon a category is listed under.
    /// </summary>
    public static string CategoryIcon(Category category) => category switch
    {
        Category.Power => "Icon.Power",
        Category.Cpu => "Icon.Processor",
        Category.Gpu => "Icon.Gpu",
        Category.Input => "Icon.Mouse",
        Category.Background => "Icon.Layers",
        Category.Windows => "Icon.Window",
        Category.Storage => "Icon.Disk",
        Category.Network => "Icon.Network",
        _ => "Icon.Optimize",
    };

    /// <summary>
    /// Impact and Risk expose the raw enum names, while ImpactText and RiskText are localised
    /// labels.
    /// </summary>
    public string Impact => Tweak.Impact.ToString();

    /// <summary>
    /// Any value other than Low or Medium reads as high impact.
    /// </summary>
    public string ImpactText => Tweak.Impact switch
    {
        Pulse.Core.Engine.Impact.Low => L.T("Low impact"),
        Pulse.Core.Engine.Impact.Medium => L.T("Medium impact"),
        _ => L.T("High impact"),
    };

    /// <summary>How many of the three impact bars to fill, read by the badge's trigger.</summary>
    public int ImpactLevel => (int)Tweak.Impact + 1;

    public string Risk => Tweak.Risk.ToString();

    /// <summary>
    /// Anything other than Safe or Moderate is labelled Advanced.
    /// </summary>
    public string RiskText => Tweak.Risk switch
    {
        Pulse.Core.Engine.Risk.Safe => L.T("Safe"),
        Pulse.Core.Engine.Risk.Moderate => L.T("Moderate risk"),
        _ => L.T("Advanced"),
    };

    public bool IsPro => Tweak.IsPro;

    /// <summary>Turned on by Pulse and carrying a note against it.</summary>
    public bool IsHarmful => IsByPulse && Note != null;

    /// <summary>The caution a tweak carries: the note for a harmful one, else the laptop note.</summary>
    public string? Caution => IsHarmful
        ? L.F($"{Note} Better turn this off.")
        : _laptopNote;

    /// <summary>
    /// True for a harmful tweak, or for any tweak carrying a laptop note on a laptop. When both
    /// apply, the harmful note wins.
    /// </summary>
    public bool HasCaution => Caution != null;

    /// <summary>
    /// A tweak that takes effect at once gets an empty string, which HasTakesEffect reads as having
    /// nothing to show.
    /// </summary>
    public string TakesEffectText => Tweak.TakesEffect switch
    {
        TakesEffect.AfterSignOut => L.T("After sign-out"),
        TakesEffect.AfterRestart => L.T("After restart"),
        _ => "",
    };

    /// <summary>Whether the tweak needs a sign-out or restart to take effect.</summary>
    public bool HasTakesEffect => TakesEffectText.Length > 0;

    public TweakState State
    {
        get => _state;
        set
        {
            // Set returns false for a repeated state, so nothing below is raised again.
            if (!Set(ref _state, value))
            {
                return;
            }

            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(CanToggle));
            // A row that becomes unavailable closes itself, and going through IsOpen also
            // collapses its details.
            if (IsUnavailable)
            {
                IsOpen = false;
            }
            OnPropertyChanged(nameof(ShowLock));
            OnPropertyChanged(nameof(IsUnavailable));
            OnPropertyChanged(nameof(IsByPulse));
            OnPropertyChanged(nameof(IsAlreadySet));
            OnPropertyChanged(nameof(IsFixed));
            OnPropertyChanged(nameof(SwitchTip));
            OnPropertyChanged(nameof(DetailsNote));
            OnPropertyChanged(nameof(WasOn));
            OnPropertyChanged(nameof(IsOn));
            // Caution depends on IsByPulse, and the pending properties depend on IsOn, so both
            // groups are raised whenever the state moves.
            NotifyCaution();
            NotifyPending();
        }
    }

    /// <summary>
    /// Why the rule found nothing to do, for a row whose state makes no reason of its own. Set
    /// before <see cref="State"/> is raised, so the line shown says why.
    /// </summary>
    public string? Note
    {
        get => _note;
        set
        {
            // Note feeds StatusText and StateLine, and also the caution through IsHarmful, so all
            // three are re-raised here.
            if (!Set(ref _note, value))
            {
                return;
            }

            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(StateLine));
            NotifyCaution();
        }
    }

    /// <summary>
    /// Only states other than the three named fall back to the note. For example, an unavailable
    /// row with no note reads "Not available".
    /// </summary>
    public string StatusText => State switch
    {
        TweakState.Applied => L.T("On, by Pulse"),
        TweakState.Active => L.T("Already on"),
        TweakState.Inactive => L.T("Off"),
        _ => Note ?? L.T("Not available"),
    };

    /// <summary>On, and on before Pulse touched anything, so turning it off has nothing remembered to put back and falls to a default.</summary>
    public bool WasOn => State == TweakState.Active;

    /// <summary>The themed page brush the details badge reads, so the panel and the row agree exactly.</summary>
    public string RiskKey => Tweak.Risk.ToString().ToLowerInvariant();

    /// <summary>Greyed out and unticked: nothing for the engine to do on this PC.</summary>
    public bool IsUnavailable => State == TweakState.Unavailable;

    /// <summary>Switched on by Pulse, restorable by switching off.</summary>
    public bool IsByPulse => State == TweakState.Applied;

    /// <summary>Already in the desired state, not changed by Pulse.</summary>
    public bool IsAlreadySet => State == TweakState.Active;

    /// <summary>Whether the switch is on, which includes what Pulse turned on.</summary>
    public bool IsOn => State is TweakState.Applied or TweakState.Active;

    /// <summary>
    /// A locked tweak that is on can still be switched off, but one that is off cannot be switched
    /// on, and unavailable or fixed rows never toggle. For example, locked and Applied gives true,
    /// while locked and Inactive gives false.
    /// </summary>
    public bool CanToggle => !IsUnavailable && !(IsLocked && !IsOn) && !IsFixed;

    /// <summary>A setting the PC was already in, where off is not one thing to be back.</summary>
    public bool IsFixed => IsAlreadySet && !_canTurnOff;

    /// <summary>
    /// Whether off is one thing here, including for what was already right when Pulse looked: a CPU
    /// that from the start will not clock itself up except under load is one the change set by
    /// hand, and putting the hardware back to its default is the switch's job like any other.
    /// Rules that only look say off is where they leave it, so they leave this at its default.
    /// Set before the state is, because <see cref="State"/> raises the state line.
    /// </summary>
    public bool CanTurnOff
    {
        set
        {
            // Meant to be set before State, so that when the State setter raises IsFixed, this
            // value is already in place.
            if (!Set(ref _canTurnOff, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsFixed));
            OnPropertyChanged(nameof(CanToggle));
            OnPropertyChanged(nameof(SwitchTip));
            OnPropertyChanged(nameof(DetailsNote));
        }
    }

    /// <summary>The hover text for a switch that stays on for this reason.</summary>
    public string? SwitchTip => IsFixed
        ? L.T("It was on before Pulse, and Pulse cannot tell what off would be on this PC.")
        : null;

    /// <summary>
    /// The detail-panel line covering a switch that stays as it is, and why: on before Pulse, or
    /// with nothing off to be. Something Pulse turned on is covered by the state line above it, so
    /// no switch's explanation goes unsaid.
    /// </summary>
    public string? DetailsNote => IsFixed
        ? L.T("It is like this already, and not because of Pulse.")
        : !IsAlreadySet
            ? L.T("What was there before is saved first, so turning it off puts exactly that back.")
            : L.T("It is like this already, and not because of Pulse. Turning it off sets what Windows normally has.");

    /// <summary>A lock badge for a locked tweak that is available and off.</summary>
    public bool ShowLock => IsLocked && !IsUnavailable && !IsOn;

    /// <summary>Whether the toggle is queued to be applied or reverted.</summary>
    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            // A repeated value returns early, so the owner's callback runs only on a real change.
            if (!Set(ref _isChecked, value))
            {
                return;
            }

            _toggled = true;
            NotifyPending();
            // Runs after the pending properties have been raised for the new value.
            _changed();
        }
    }

    /// <summary>
    /// Used when a check reads the PC state back, so the queued switches match what is actually
    /// set once the checked focus is applied. Toggled queues finishing a partly-on tweak, as
    /// switching it on again by hand does.
    /// </summary>
    internal void SetCheckedSilently(bool value, bool toggled = false)
    {
        // Writes the field directly instead of going through the setter, so aligning rows after a
        // check never reaches _changed and does not look like a user edit to the owner.
        if (_isChecked == value && _toggled == toggled)
        {
            return;
        }

        _toggled = toggled;
        _isChecked = value;
        OnPropertyChanged(nameof(IsChecked));
        NotifyPending();
    }

    /// <summary>Will be applied when Preview changes runs: switched on but currently off, or only partly on and switched on again by hand.</summary>
    public bool WillApply => IsChecked && (State == TweakState.Inactive || State == TweakState.Partial && _toggled);

    /// <summary>Will be reverted when Preview changes runs: was on, or partly on, and switched off.</summary>
    public bool WillRevert => !IsChecked && (IsOn || State == TweakState.Partial);

    /// <summary>Whether the toggle is queued either way, and should be highlighted.</summary>
    public bool IsPending => WillApply || WillRevert;

    /// <summary>The queued change as short text, replacing the state label while pending.</summary>
    public string PendingText => WillApply
        ? L.T("Will turn on")
        : WillRevert
            ? L.T("Will turn off")
            : "";

    /// <summary>What the row shows under its name: a queued change while a check is due, the state after one ran, and "Needs Pro" otherwise.</summary>
    public string StateLine => IsPending
        ? PendingText
        : ShowLock
            ? L.T("Needs Pro")
            : StatusText;

    private void NotifyCaution()
    {
        OnPropertyChanged(nameof(Caution));
        OnPropertyChanged(nameof(HasCaution));
    }

    /// <summary>
    /// Raises everything derived from IsChecked and State; both setters call it. For example,
    /// checked with state Inactive gives "Will turn on", unchecked with state Active gives "Will
    /// turn off", and checked with state Active leaves nothing pending.
    /// </summary>
    private void NotifyPending()
    {
        OnPropertyChanged(nameof(WillApply));
        OnPropertyChanged(nameof(WillRevert));
        OnPropertyChanged(nameof(IsPending));
        OnPropertyChanged(nameof(PendingText));
        OnPropertyChanged(nameof(StateLine));
    }
}
