/*
 * Wraps one GameInfo as a table row and builds one switch per setting status; every switch shares
 * this row, the lock flag and the setter. RemoveCommand hands this row to the remove callback. Row
 * state such as IsSetUp is worked out from the switches each time it is read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

using Pulse.Core;
using Pulse.Core.Games;

namespace Pulse.App;

/// <summary>
/// One game Pulse can tune and the settings we can read in it, shown as a row. The switches are
/// the only thing that can change a setting.
/// </summary>
public sealed class GameItemViewModel : ObservableObject
{
    private ImageSource _icon;
    private bool _iconRead;

    public GameItemViewModel(GameInfo info, IReadOnlyList<GameSettingStatus> statuses, bool locked,
        Action<GameItemViewModel, GameSettingId, bool> set, Action<GameItemViewModel> remove)
    {
        this.Info = info;
        // ToList builds the switches once, in the order of the statuses, so bindings keep the same
        // objects.
        this.Switches = statuses.Select(s => new GameSwitchViewModel(this, s, locked, set)).ToList();
        RemoveCommand = new RelayCommand(() => remove(this));
    }

    public GameInfo Info { get; }

    public string Name => Info.Name;

    public string Source => Info.Source == "Added by you" ? L.T("Added by you") : Info.Source;

    public string ExeName => Info.ExeName;

    public string Path => Info.ExePath;

    /// <summary>
    /// For a name like "portal" this gives "P"; an empty name gives "?".
    /// </summary>
    public string Initial => Name.Length > 0 ? Name[..1].ToUpperInvariant() : "?";

    public string RemoveLabel => L.F($"Take {Name} off this list");

    public IReadOnlyList<GameSwitchViewModel> Switches { get; }

    public RelayCommand RemoveCommand { get; }

    /// Set up once Pulse turned on at least one of its settings.
    public bool IsSetUp => Switches.Any(s => s.IsByPulse);

    /// Read off the game's own exe once and cached, so the rows don't re-read it on every render.
    public ImageSource Icon
    {
        get
        {
            if (_iconRead)
                return _icon;
            // The flag is set before the read, so a lookup that returns null is cached too and is
            // not tried again.
            _iconRead = true;
            return _icon = AppIcons.ForCommand("\"" + Info.ExePath + "\"");
        }
    }
}
