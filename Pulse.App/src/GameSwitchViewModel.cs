/*
 * Keeps one setting of one game row and turns a flip of its switch into an immediate predicted
 * value plus a call to the setter the owner handed in. The owner later assigns the confirmed
 * status to Status, which drops the prediction so the real value shows again.
 */
using System;

using Pulse.Core;
using Pulse.Core.Games;

namespace Pulse.App;

/// <summary>
/// One switch of one game: the thing the reader cares about and the only thing that toggles.
/// </summary>
public sealed class GameSwitchViewModel : ObservableObject
{
    /// Keeps the row, so Spoken, IsLocked and Tip always describe the switch they hang on.
    private readonly GameItemViewModel game;
    /// Locked is for everyone but Pro.
    private readonly bool locked;
    /// <summary>
    /// Called with the row, the setting and the new value each time IsOn really changes; the
    /// confirmed result comes back only through Status.
    /// </summary>
    private readonly Action<GameItemViewModel, GameSettingId, bool> set;
    private GameSettingStatus _status;
    /// The predicted value while the real one catches up. Empty once the switch agrees.
    private bool? _wanted;

    public GameSwitchViewModel(GameItemViewModel game, GameSettingStatus status, bool locked,
        Action<GameItemViewModel, GameSettingId, bool> set)
    {
        this.game   = game;
        this.locked = locked;
        this.set    = set;
        _status     = status;
    }

    public GameSettingId Id => _status.Id;

    public GameSettingStatus Status
    {
        get => _status;
        set
        {
            _status  = value;
            // Clearing the prediction here lets the confirmed value replace the guess, even when
            // the two differ.
            _wanted  = null;
            // An empty property name tells bindings that every property changed, so IsOn,
            // IsLocked, CanToggle and Tip refresh together.
            OnPropertyChanged(string.Empty);
        }
    }

    /// Shows the wanted value at once and keeps it until a new Status brings the real one.
    public bool IsOn
    {
        get => _wanted ?? _status.IsOn;
        set
        {
            if (value == IsOn)
                return;
            _wanted = value;
            OnPropertyChanged(string.Empty);
            set(game, Id, value);
        }
    }

    /// Off and not blocked, but turning it on needs Pro.
    public bool IsLocked => locked && !_status.IsOn && _status.Blocked is null;

    /// Neither locked nor blocked.
    public bool CanToggle => !IsLocked && _status.Blocked is null;

    /// Pulse turned this setting on in this game: the only ON state that turning off is safe for.
    public bool IsByPulse => _status.ByPulse;

    /// Game then setting, the way a screen reader announces a switch and its label.
    public string Spoken => $"{game.Name}, {L.T(GameTuner.Name(Id))}";

    /// <summary>
    /// The checks run in order: a blocked reason wins, then the Pro lock, then who turned it on.
    /// All of them read the confirmed status, so while a flip is pending the tip still describes
    /// the old state.
    /// </summary>
    public string Tip => _status.Blocked
        ?? (IsLocked ? L.T("Needs Pulse Pro.")
        : _status.ByPulse ? L.T("On, by Pulse. Turning it off puts back what was there.")
        : !_status.IsOn ? L.T("Off")
        : L.T("Already on, not by Pulse."));
}
