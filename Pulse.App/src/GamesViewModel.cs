using System.Collections.ObjectModel;
using Pulse.Core;
using Pulse.Core.Engine;
using Pulse.Core.Games;

namespace Pulse.App;

/// <summary>
/// The games the user plays, found on their own, each with the settings that help it.
/// </summary>
public sealed class GamesViewModel : PageViewModel
{
    private readonly GameTuner _tuner;
    private bool _hasScanned;

    public ObservableCollection<GameItemViewModel> Games { get; } = new();

    public GamesViewModel(MainViewModel main) : base(main)
    {
        _tuner = new GameTuner(main.Host.Engine);
        // When the PC has one graphics card, telling it apart is not possible. The card that
        // exists is the right one, so the screen explains that instead of describing a choice
        // the user does not have.
        Columns = Explain(main.Host.Device.GpuCount < 2);

        SetUpAllCommand = new RelayCommand(SetUpAll,
            () => !IsBusy && HasGames && (!IsPro || Waiting().Count > 0));
        AddCommand = new RelayCommand(Add, () => !IsBusy);
        AddAction(L.T("Set up all"), SetUpAllCommand, "Icon.Bolt");
        AddAction(L.T("Add a game"), AddCommand, "Icon.Plus");
    }

    public override string Title => L.T("Games");
    public override string IconKey => "Icon.Gamepad";

    public RelayCommand SetUpAllCommand { get; }
    public RelayCommand AddCommand { get; }

    /// <summary>The three things Pulse changes, in plain words, each with a symbol.</summary>
    public IReadOnlyList<GameColumn> Columns { get; }

    private static IReadOnlyList<GameColumn> Explain(bool oneCard) => new[]
    {
        new GameColumn("Icon.Gpu", L.T("Fast graphics"), oneCard
            ? L.T("Runs the game on the strong graphics card. Windows sees only one card on this PC, "
                  + "so there is nothing to choose.")
            : L.T("Runs the game on the strong graphics card, never on the one inside the processor.")),
        new GameColumn("Icon.Processor", L.T("CPU priority"), L.T("The game goes first when other programs want the processor too. On a quiet PC the difference is small.")),
        new GameColumn("Icon.Display", L.T("Unoptimized fullscreen"), L.T("Turns off fullscreen optimizations. Only worth trying with an older game that stutters.")),
    };

    /// <summary>Whether the user has Pro here.</summary>
    public bool IsPro => Host.License.IsPro;

    /// <summary>Shown only when the user does not have Pro yet.</summary>
    public bool ShowProNote => !IsPro;

    public bool HasScanned => _hasScanned;
    public bool HasGames => Games.Count > 0;
    public bool IsEmpty => _hasScanned && Games.Count == 0;
    public int SetUpCount => Games.Count(g => g.IsSetUp);

    public string Summary
    {
        get
        {
            var found = Games.Count == 1 ? L.T("1 game found.") : L.F("{0} games found.", Games.Count);
            var set = SetUpCount;
            if (Games.Count == 0) return "";
            if (set == 0) return found;
            if (set == Games.Count) return found + " " + (set == 1 ? L.T("Pulse has set it up.") : L.T("Pulse has set up all of them."));
            return found + " " + L.F("Pulse has set up {0} of them.", set);
        }
    }

    protected override void Refresh()
    {
        _ = RunBusy(L.T("Looking for games"), async () =>
        {
            var added = Host.Settings.AddedGames.ToList();
            var hidden = Host.Settings.HiddenGames.ToList();
            var found = await Task.Run(() => new GameFinder(Host.Engine.System.Registry).Find(added, hidden)
                .Select(g => (info: g, status: _tuner.GetStatus(g))).ToList());

            Games.Clear();
            foreach (var (game, status) in found.Where(f => !Host.Settings.HiddenGames.Contains(f.info.ExePath, StringComparer.OrdinalIgnoreCase)))
                Games.Add(new GameItemViewModel(game, status, !IsPro, Set, Remove));

            _hasScanned = true;
            Notify();
        });
    }

    private void Notify()
    {
        foreach (var p in new[] { nameof(HasScanned), nameof(HasGames), nameof(IsEmpty),
                                  nameof(Summary), nameof(SetUpCount), nameof(IsPro), nameof(ShowProNote) })
            OnPropertyChanged(p);
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    // --- changing --------------------------------------------------------

    /// <summary>One change, applied to the one game it belongs to.</summary>
    private async void Set(GameItemViewModel item, GameSettingId id, bool on)
    {
        OperationResult? result = null;
        if (!IsBusy)
        {
            await RunBusy(L.F("Changing {0}", item.Name), async () =>
            {
                result = await Task.Run(() => _tuner.Set(item.Info, id, on, Host.License));
                Reread(new[] { item });
            }, quiet: true);
        }
        // When another change was still running, nothing ran here and the switch still shows
        // the value the user clicked. Reading the PC back puts it where the PC actually is.
        if (result is null)
            Reread(new[] { item });
        if (result is not null && !result.Success)
            Dialogs.Error(L.F("{0} could not be changed", item.Name), result.Message);
    }

    /// <summary>
    /// Reads the PC back for the games named, rather than re-scanning all of them, then redraws.
    /// </summary>
    private void Reread(IEnumerable<GameItemViewModel> items)
    {
        var names = items.Select(i => i.ExeName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var item in Games.Where(g => names.Contains(g.ExeName)))
            foreach (var s in item.Switches)
                s.Status = _tuner.GetStatus(item.Info, s.Id);
        Main.ChangeLog.MarkStale();
        Notify();
    }

    /// <summary>Every switch that still reads as off, across every game that is here.</summary>
    private List<(GameItemViewModel Item, GameSettingId Id)> Waiting() =>
        Games
            .SelectMany(g => g.Switches
                .Where(s => GameTuner.Recommended.Contains(s.Id) && s.CanToggle && !s.IsOn)
                .Select(s => (item: g, s.Id)))
            .ToList();

    /// <summary>How many games the next "Set up all" would change.</summary>
    public int WaitingCount => Waiting().Select(w => w.Item).Distinct().Count();

    /// <summary>Turns on everything worth turning on, for every game at once.</summary>
    private async void SetUpAll()
    {
        // Set-up is Pro. Free still turns a game's settings on one switch at a time.
        if (!IsPro)
        {
            Dialogs.Info(L.T("Setting up games is part of Pro"),
                L.T("It unlocks with Pulse Pro."));
            return;
        }
        var todo = Waiting();
        if (todo.Count == 0) return;

        var games = todo.Select(t => t.Item).Distinct().ToList();
        var names = todo.Select(t => t.Id).Distinct().OrderBy(i => i)
                        .Select(i => Columns[(int)i].Title).Select(t => L.F("“{0}”", t)).ToList();
        // In Russian the earlier names are joined by commas and only the last two by "and".
        // With two names there is nothing to separate, so the plain join is used.
        var list = Pulse.Core.L.IsRussian && names.Count > 2
            ? string.Join(", ", names.SkipLast(1)) + Pulse.Core.L.T(" and ") + names[^1]
            : string.Join(L.T(" and "), names);
        var what = games.Count == 1
            ? L.F("Turns on {0} for {1}, wherever it is still off.", list, games[0].Name)
            : L.F("Turns on {0} for each of them, wherever it is still off.", list);

        if (!Dialogs.Confirm(
                games.Count == 1 ? L.T("Set up 1 game?") : L.F("Set up {0} games?", games.Count),
                what + "\n\n" + L.T("Every change is recorded and can be undone from the change log."),
                L.T("Set up")))
            return;

        var license = Host.License;
        List<(GameItemViewModel Item, OperationResult Result)>? done = null;
        await RunBusy(L.T("Setting up games"), async () =>
        {
            done = await Task.Run(() => todo.Select(t => (t.Item1, Result: _tuner.Set(t.Item1.Info, t.Item2, true, license))).ToList());
            Reread(games);
        }, quiet: true);

        if (done is null)
        {
            Reread(games);
            return;
        }
        var failed = done.Where(r => !r.Result.Success).ToList();
        if (failed.Count > 0)
            Dialogs.Error(failed.Count == 1 ? L.T("1 change failed") : L.F("{0} changes failed", failed.Count),
                string.Join("\n", failed.Select(f => "• " + f.Item.Name + ": " + f.Result.Message)));
        else
            Dialogs.Info(games.Count == 1 ? L.T("1 game set up") : L.F("{0} games set up", games.Count),
                L.T("A running game picks it up the next time it starts."));
    }

    // --- adding and removing ---------------------------------------------

    private void Add()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = L.T("Choose the game's program"),
            Filter = L.T("Programs (*.exe)") + "|*.exe",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog() != true) return;

        var path = Path.GetFullPath(dialog.FileName);
        // A program that is part of Windows is not a game, and saying "added" to one of those
        // would be a lie.
        if (path.StartsWith(@"\\", StringComparison.Ordinal) ||
            path.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\", StringComparison.OrdinalIgnoreCase))
        {
            Dialogs.Error(L.T("That is not a game"), L.T("Choose the program of a game on this PC, not a part of Windows."));
            return;
        }

        // A game that was taken off the list comes back by no longer being hidden. It is kept
        // as added too, unless the list already shows it.
        var wasHidden = Host.Settings.HiddenGames.RemoveAll(
            g => g.Equals(path, StringComparison.OrdinalIgnoreCase)) > 0;
        var somethingFoundIt = wasHidden || Games.Any(g => g.Path.Equals(path, StringComparison.OrdinalIgnoreCase));

        if (!Host.Settings.AddedGames.Contains(path, StringComparer.OrdinalIgnoreCase) &&
            !(somethingFoundIt && Games.Any(g => g.Path.Equals(path, StringComparison.OrdinalIgnoreCase))))
            Host.Settings.AddedGames.Add(path);

        Host.SaveSettings();
        Refresh();
    }

    /// <summary>
    /// Takes a game off the list. What was set for it stays, so the change log can undo it.
    /// </summary>
    private void Remove(GameItemViewModel item)
    {
        if (item.IsSetUp &&
            !Dialogs.Confirm(L.F("Take {0} off the list?", item.Name),
                L.T("What Pulse set for it stays on. The change log can undo it."), L.T("Take off")))
            return;

        Host.Settings.AddedGames.RemoveAll(g => g.Equals(item.Path, StringComparison.OrdinalIgnoreCase));
        if (!Host.Settings.HiddenGames.Contains(item.Path, StringComparer.OrdinalIgnoreCase))
            Host.Settings.HiddenGames.Add(item.Path);

        Host.SaveSettings();
        Games.Remove(item);
        Notify();
        Dialogs.Info(L.F("{0} is off the list", item.Name), L.T("“Add a game” brings it back."));
    }
}
