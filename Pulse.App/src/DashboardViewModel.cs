/*
 * Drives the dashboard page. A one-second timer samples the monitor in the background and turns
 * each sample into dial readings, a throttling flag and one headline, while drive space is read
 * once each time the page is shown. Hardware is probed once per run, and that first visit also
 * loads or captures the saved baseline snapshot that later measurements are compared against. The
 * checkup cards only mirror state the other pages already hold, and they refresh whenever one of
 * those pages stops being busy. A separate background search finds settings that were changed
 * back, and its card can reapply them or remember to leave them alone.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Threading;
using Pulse.Core;
using Pulse.Core.Engine;
using License = Pulse.Core.Engine.License;
using Pulse.Core.Hardware;
using Pulse.Core.Monitoring;
using Pulse.Core.Platform;
using Pulse.Core.Startup;

namespace Pulse.App;

/// <summary>Your PC in plain words, and what to do about it.</summary>
public sealed class DashboardViewModel : PageViewModel, IDisposable
{
    /// <summary>
    /// Runs Tick once a second while the page is visible. OnShown starts it, and OnHidden and
    /// Dispose stop it.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Created on the first showing and shared by every Tick. Dispose clears it, after which every
    /// tick returns at once.
    /// </summary>
    private MonitorService? _monitor;

    /// <summary>
    /// Null until the first hardware probe finishes. OnShown uses this to choose between probing
    /// and only preloading the other pages.
    /// </summary>
    private HardwareSnapshot? _hardware;
    /// <summary>
    /// The saved "before" snapshot. MeasureCommand can run only once this is set.
    /// </summary>
    private SystemSnapshot? _baseline;
    /// <summary>
    /// Battery health from the hardware probe, capped at 100. It is null when there is no battery
    /// or no reading.
    /// </summary>
    private int? _batteryHealth;
    /// <summary>
    /// Guards LookBack, so a call made while a search is still running starts no second one at
    /// once; _lookAgain makes it run once more when that search ends.
    /// </summary>
    private bool _isLookingBack, _lookAgain;
    /// <summary>
    /// Makes the what-is-new card appear at most once per run, however often the page is shown.
    /// </summary>
    private bool _toldUpdate;

    /// <summary>
    /// The settings that the last LookBack found changed back. SetAgain and LeaveAlone both act on
    /// this list.
    /// </summary>
    private IReadOnlyList<ChangedBack> _back = [];

    // The first samples are noisy, so the working and resting sentences use a running average.
    private double _cpuAverage = double.NaN;
    private double _gpuAverage = double.NaN;

    // Throttling is judged over a few samples, so a single reading cannot raise or lower it.
    private const int ThrottleHold = 3;
    /// <summary>
    /// More enabled startup apps than this turns the startup card into a to-do. Five apps is a
    /// to-do; four is fine.
    /// </summary>
    private const int FewStartupApps = 4;
    private bool _isThrottling, _hasMeasured, _isSampling;
    /// <summary>
    /// Counts of consecutive throttled and clear samples. Each one resets the other, so only an
    /// unbroken run counts toward ThrottleHold.
    /// </summary>
    private int _throttledFor, _clearFor;

    // Set once the pages are watched, so they are subscribed to only once.
    private bool _watching;

    /// <summary>
    /// Checkup cards, kept as fields so UpdateCheckup, LookBack and ShowUpdated can refresh them in
    /// place.
    /// </summary>
    private readonly CheckupItem _updated, _changedBack, _problems, _gaming, _games, _cleanup, _startup;

    public DashboardViewModel(MainViewModel main) : base(main)
    {
        // Every timer tick asks for a sample. Tick itself skips the tick while an earlier sample
        // is still running.
        _timer.Tick += (_, _) => Tick();
        // Comparing needs a saved baseline, which LoadHardware or ResetBaseline provides. Both
        // commands stay disabled while the page is busy.
        MeasureCommand = new RelayCommand(Measure, () => !IsBusy && _baseline is not null);
        ResetBaselineCommand = new RelayCommand(ResetBaseline, () => !IsBusy);

        // Battery is the odd one out, so it stays separate and only appears on a laptop.
        Facts = [_windows, _changes];

        // Opening the notes also hides the card, so it is seen once. The second button hides it
        // without opening them.
        _updated = new CheckupItem("Icon.Pulse", L.T("What is new"), () =>
        {
            WhatIsNew.Show(Dialogs);
            _updated.IsShown = false;
        }, L.T("Hide"), () => _updated.IsShown = false) { IsShown = false };

        // Hidden until LookBack finds something to set again.
        _changedBack = new CheckupItem("Icon.Refresh", L.T("Set again"), SetAgain, L.T("Leave it"), LeaveAlone) { IsShown = false };
        _problems = new CheckupItem("Icon.Shield", L.T("Show me"), () => main.Navigate(main.Diagnosis));
        _gaming = new CheckupItem("Icon.Bolt", L.T("Speed up games"), () => main.Navigate(main.Optimize));
        // Hidden until UpdateCheckup sees a license that allows it and a known list of games.
        _games = new CheckupItem("Icon.Gamepad", L.T("Set up games"), () => main.Navigate(main.Games)) { IsShown = false };
        _cleanup = new CheckupItem("Icon.Trash", L.T("Clean up"), () => main.Navigate(main.Cleanup));
        _startup = new CheckupItem("Icon.Startup", L.T("Choose apps"), () => main.Navigate(main.Startup));

        // The first item is shown first, so worry stays before reassurance even though
        // what is new lands first when the window opens.
        Checkup = [_updated, _changedBack, _problems, _gaming, _games, _cleanup, _startup];
    }

    public override string Title => L.T("Dashboard");
    public override string IconKey => "Icon.Dashboard";

    public MetricViewModel Cpu { get; } = new(L.T("Processor"));
    public MetricViewModel Gpu { get; } = new(L.T("Graphics@dial"));
    public MetricViewModel Memory { get; } = new(L.T("Memory"));
    public MetricViewModel Drive { get; } = new(L.T("Storage@dial"));

    public ObservableCollection<FactItem> Facts { get; }
    public ObservableCollection<CompareRow> Comparison { get; } = [];

    private readonly FactItem _battery = new("Icon.Battery", L.T("Battery"));
    private readonly FactItem _windows = new("Icon.Window", "Windows");
    private readonly FactItem _changes = new("Icon.Pulse", "Pulse");

    /// <summary>Checked now. One sentence, and the thing to do about it.</summary>
    public IReadOnlyList<CheckupItem> Checkup { get; }

    public RelayCommand MeasureCommand { get; }
    public RelayCommand ResetBaselineCommand { get; }

    private string _deviceName = L.T("This PC");
    public string DeviceName { get => _deviceName; private set => Set(ref _deviceName, value); }

    private string _headline = L.T("Looking at your PC");
    public string Headline { get => _headline; private set => Set(ref _headline, value); }

    private string _summary = L.T("This takes a few seconds.");
    public string Summary { get => _summary; private set => Set(ref _summary, value); }

    public bool IsThrottling { get => _isThrottling; private set => Set(ref _isThrottling, value); }

    public bool HasMeasured { get => _hasMeasured; private set => Set(ref _hasMeasured, value); }

    private string _compareIntro = "";
    public string CompareIntro
    {
        get => _compareIntro;
        private set
        {
            if (Set(ref _compareIntro, value))
            {
                OnPropertyChanged(nameof(CanCompare));
            }
        }
    }

    /// <summary>
    /// An empty intro means there is no baseline to compare against. The CompareIntro setter raises
    /// this property along with its own.
    /// </summary>
    public bool CanCompare => _compareIntro.Length > 0;

    public override void OnShown()
    {
        // Created only once, so showing the page again reuses the same monitor.
        _monitor ??= new MonitorService();
        _timer.Start();
        // The first sample is taken right away, so the dials fill without waiting a second for the
        // timer.
        Tick();

        // Drive space is read once per showing, not per tick. The drive dial and its warning stay
        // as they are until the page is shown again.
        ShowDrive();
        Watch();

        // Requires at least one note, so an update with nothing to say raises no card.
        if (Host.PulseUpdated && !_toldUpdate && WhatIsNew.Notes.Count > 0)
        {
            _toldUpdate = true;
            ShowUpdated();
        }

        LookBack();

        // LoadHardware ends with its own Preload, so only later showings preload directly.
        if (_hardware is null)
        {
            LoadHardware();
        }
        else
        {
            Preload();
        }
    }

    /// <summary>
    /// Only the timer stops. The subscriptions made by Watch stay, so the checkup keeps following
    /// the pages while the dashboard is hidden.
    /// </summary>
    public override void OnHidden() => _timer.Stop();

    // The pages rescan when the dashboard opens, so their state has to flow back. Subscribed
    // once, because a second subscription would double every count.
    private void Watch()
    {
        // The cards refresh on every showing, which is why this call comes before the early return
        // below.
        UpdateCheckup();
        if (_watching)
        {
            return;
        }

        _watching = true;
        foreach (PageViewModel page in new PageViewModel[]
        {
            Main.Diagnosis, Main.Optimize, Main.Games, Main.Cleanup, Main.Startup,
        })
        {
            page.PropertyChanged += (_, e) =>
            {
                // Only the busy flag changing marks a scan starting or finishing, and a failed
                // Diagnosis scan says so after it. Every other property change is ignored.
                if (e.PropertyName is not (nameof(IsBusy) or nameof(DiagnosisViewModel.ScanFailed)))
                {
                    return;
                }

                UpdateCheckup();

                // A setting changed back since Pulse set it shows up here. Diagnosis and
                // Cleanup show scans, not changes, so the dashboard looks away from them.
                if (!page.IsBusy && page != Main.Diagnosis && page != Main.Cleanup)
                {
                    LookBack();
                }
            };
        }
    }

    // Builds what each tool has already worked out, so opening it later shows a result and
    // not someone else's scanning screen. They run one at a time in the background.
    private void Preload()
    {
        Main.Diagnosis.Load();
        Main.Optimize.Load();
        Main.Games.Load();
        Main.Startup.Load();
        Main.Cleanup.Load();
    }

    /// <summary>
    /// Hardware is the slow part of opening a PC, and it never changes. It runs once per
    /// run, and the settings the other tools need wait behind it on the same task.
    /// </summary>
    private void LoadHardware()
    {
        RunBusy(L.T("Reading hardware"), async () =>
        {
            // The probe runs off the UI thread. Its result is kept in the field, so no later
            // showing probes again.
            HardwareSnapshot hardware = _hardware = await Task.Run(HardwareProbe.Collect);
            Describe(hardware);

            // A baseline saved on an earlier run is reused. Only when none can be loaded is the PC
            // measured now, and that measurement is saved as the lasting "before".
            _baseline = SystemSnapshot.Load(PulsePaths.BaselineFile);
            if (_baseline is null)
            {
                _baseline = await Capture();
                _baseline.Save(PulsePaths.BaselineFile);
            }

            // With no "now", this only sets the compare intro and clears the rows.
            Show(_baseline, now: null);

            // This is the run that earns its keep: warming everything at install would queue
            // the engine for half a minute before the person ever saw what it does.
            Preload();
        }, showContent: false);
    }

    /// <summary>
    /// Strips trademark marks and collapses doubled spaces once, so "Intel(R) Core(TM) i7" becomes
    /// "Intel Core i7".
    /// </summary>
    private static string Clean(string name) =>
        name.Replace("(R)", "").Replace("(TM)", "").Replace("  ", " ").Trim();

    private void Describe(HardwareSnapshot hw)
    {
        // Falls back to a generic name when both manufacturer and model are empty.
        string model = (hw.Manufacturer + " " + hw.Model).Trim();
        DeviceName = model.Length > 0 ? model : L.T("This PC");

        Cpu.Detail = Clean(hw.CpuName);
        // Dedicated adapters sort first because false orders before true. The first cleaned,
        // non-empty name is shown with the laptop suffix removed, and no match gives an empty
        // detail.
        Gpu.Detail = hw.Gpus.OrderBy(g => g.IsIntegrated).Select(g => Clean(g.Name).Replace(" Laptop GPU", "")).FirstOrDefault(n => n.Length > 0) ?? "";

        // Removes the vendor prefix in each form listed, leaving the rest of the OS name.
        _windows.Value = hw.OsName.Replace("Microsoft Windows ", "").Replace("Майкрософт Windows ", "").Replace("Microsoft ", "");
        // A health figure above 100 is capped, so the battery sentence never claims more than its
        // original charge.
        _batteryHealth = hw.Battery?.HealthPercent is { } health ? Math.Min(health, 100) : null;
    }

    private async Task Tick()
    {
        // Returns when the page was disposed or a sample is still running, so slow samples never
        // overlap.
        if (_monitor is null || _isSampling)
        {
            return;
        }

        _isSampling = true;
        // Copied to a local so the background call keeps its monitor even if Dispose clears the
        // field meanwhile; it is disposed here then.
        MonitorService monitor = _monitor;
        MonitorSample sample;
        try
        {
            sample = await Task.Run(monitor.Sample);
        }
        catch (Exception ex)
        {
            // A failed sample leaves the dials as they were. The finally block still clears the
            // flag, so the next tick can try again.
            Log.Warn("Monitor sample failed.", ex);
            return;
        }
        finally
        {
            _isSampling = false;
            if (_monitor != monitor) monitor.Dispose();
        }

        Show(sample);
    }

    private void Show(MonitorSample s)
    {
        // Slowed down, and taking a few quiet samples to lift.
        if (s.IsThrottling)
        {
            _throttledFor++;
            _clearFor = 0;
        }
        else
        {
            _clearFor++;
            _throttledFor = 0;
        }

        // This is hysteresis. When off, three throttled samples in a row turn it on; when on,
        // three clear ones turn it off. Throttled, throttled, clear keeps it off, because the
        // clear sample resets the count.
        IsThrottling = IsThrottling ? _clearFor < ThrottleHold : _throttledFor >= ThrottleHold;

        // A missing reading resets the average to NaN, so the next reading starts it afresh.
        _cpuAverage = Average(_cpuAverage, s.CpuPercent);
        _gpuAverage = Average(_gpuAverage, s.GpuPercent);

        Cpu.Show(s.CpuPercent);
        Cpu.IsWarning = IsThrottling;
        // The dial shows the raw sample while the word uses the smoothed average. One spike moves
        // the needle but not the verdict.
        Cpu.Verdict = s.CpuPercent is null ? L.T("No reading") : IsThrottling ? L.T("Slowed down") : Effort(_cpuAverage);
        Gpu.Show(s.GpuPercent);
        Gpu.Verdict = s.GpuPercent is null ? L.T("No reading") : Effort(_gpuAverage);

        // Skipped when the total is zero, which would divide by zero. The memory dial then keeps
        // its last reading.
        if (s.MemoryTotalBytes > 0)
        {
            double memory = 100.0 * s.MemoryUsedBytes / s.MemoryTotalBytes;
            Memory.Show(memory);
            Memory.IsWarning = memory >= 90;
            Memory.Verdict = memory >= 90 ? L.T("Almost full") : memory >= 75 ? L.T("Filling up") : L.T("Plenty left");
            // The total is rounded up after taking 0.02 off. So 15.9 GB reads as 16, and 16.01
            // also reads as 16 rather than 17.
            Memory.Detail = L.F($"{Gb(s.MemoryUsedBytes):0} of {Math.Ceiling(Gb(s.MemoryTotalBytes) - 0.02):0} GB in use");
        }

        // Plugged in, the charger shows as well, so "you are on 100%" needs saying.
        if (s.BatteryPercent is { } charge)
        {
            // Health is added only when the probe gave it. An unknown power state reads as on
            // battery in the text, but it never raises the low-charge warning below.
            _battery.Value = s.OnAcPower == true
                ? _batteryHealth is { } full ? L.F($"{charge}%, plugged in, holds {full}% of its original charge") : L.F($"{charge}%, plugged in")
                : _batteryHealth is { } hold ? L.F($"{charge}%, on battery, holds {hold}% of its original charge") : L.F($"{charge}%, on battery");
            _battery.IsWarning = charge <= 15 && s.OnAcPower == false;

            // Inserted at the top on the first sample that has a charge, so a PC without a battery
            // never shows this fact.
            if (!Facts.Contains(_battery))
            {
                Facts.Insert(0, _battery);
            }
        }

        // Missing averages count as zero, and the busier of processor and graphics decides between
        // resting and working. The branches below are checked in order: throttling beats full
        // memory, which beats a full drive, which beats plain load.
        double work = Math.Max(
            double.IsNaN(_cpuAverage) ? 0 : _cpuAverage,
            double.IsNaN(_gpuAverage) ? 0 : _gpuAverage);

        // One sentence, and the reason it matters while a game is running.
        if (IsThrottling)
        {
            Headline = L.T("Your PC is being slowed down");
            Summary = L.F($"Heat or a power limit is holding the processor to {s.CpuLimitPercent:0}% of its speed, so games run slower.");
        }
        else if (Memory.IsWarning)
        {
            Headline = L.T("Your PC is running out of memory");
            Summary = L.T("Close programs you are not using to make it faster.");
        }
        else if (Drive.IsWarning)
        {
            Headline = L.T("Your drive is almost full");
            Summary = L.T("Windows slows down without free space. Cleanup can win some back.");
        }
        else if (work >= 75)
        {
            Headline = L.T("Your PC is working hard");
            Summary = L.T("That is normal in a game. Close other programs if it feels slow.");
        }
        else if (work >= 20)
        {
            Headline = L.T("Your PC is working");
            Summary = L.T("It has power to spare.");
        }
        else
        {
            Headline = L.T("Your PC is resting");
            Summary = L.T("It is hardly doing anything right now, so it is ready for a game.");
        }
    }

    /// <summary>
    /// Exponential smoothing that keeps 65% of the old value. An average of 40 and a reading of 60
    /// give 40 × 0.65 + 60 × 0.35 = 47, and a NaN average takes the first reading as it is.
    /// </summary>
    private static double Average(double average, double? value) =>
        value is { } v ? (double.IsNaN(average) ? v : average * 0.65 + v * 0.35) : double.NaN;

    /// <summary>
    /// Uses the same 75 and 20 cut-offs as the headline, so the dial words and the headline agree.
    /// </summary>
    private static string Effort(double percent) => percent >= 75 ? L.T("Working hard") : percent >= 20 ? L.T("Working") : L.T("Resting");

    /// <summary>
    /// Divides by 1024³, so the figures are binary gigabytes.
    /// </summary>
    private static double Gb(ulong bytes) => bytes / (1024.0 * 1024 * 1024);

    private void ShowDrive()
    {
        try
        {
            // Measures the drive that holds the Windows folder, and falls back to "C:" when no
            // root can be derived.
            string root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "C:";
            DriveInfo drive = new(root);
            // Free space as a percentage, while the dial shows the used share. 40 GB free of 500
            // GB is 8%, which is not below 8, so it reads "Filling up" with no warning.
            double free = 100.0 * drive.TotalFreeSpace / drive.TotalSize;

            Drive.Show(100 - free);
            Drive.IsWarning = free < 8;
            Drive.Verdict = free < 8 ? L.T("Almost full") : free < 20 ? L.T("Filling up") : L.T("Plenty of room");
            Drive.Detail = L.F($"{Space(drive.TotalFreeSpace)} free of {Space(drive.TotalSize)}");
        }
        catch (Exception ex)
        {
            // Any failure leaves the dial empty with a no-reading verdict instead of stopping the
            // page.
            Log.Warn("Drive space could not be read.", ex);
            Drive.Show(null);
            Drive.Verdict = L.T("No reading");
        }
    }

    /// <summary>
    /// Shows GB below 1000 binary gigabytes and TB from there up, so 1500 GB shows as 1.5 TB.
    /// </summary>
    private static string Space(long bytes) => bytes / (1024.0 * 1024 * 1024) is var gb && gb < 1000 ? L.F($"{gb:0} GB") : L.F($"{gb / 1024:0.0} TB");

    /// <summary>
    /// One sentence per tool. The dashboard only reflects what the tools already know, so it
    /// never opens the registry itself, and a number appears only when it is counted for real.
    /// </summary>
    private void UpdateCheckup()
    {
        DiagnosisViewModel diagnosis = Main.Diagnosis;
        // A failed scan is checked before the not-yet-scanned case, so it is never shown as still
        // running.
        if (diagnosis.ScanFailed)
        {
            _problems.Show("todo", L.T("The check did not finish"), L.T("Open Diagnosis to try again."));
        }
        else if (!diagnosis.HasScanned)
        {
            _problems.Show("busy", L.T("Looking for problems"), L.T("Checking Windows settings and hardware. Nothing is changed."));
        }
        else if (diagnosis.ProblemCount > 0)
        {
            _problems.Show("todo", diagnosis.Headline, L.T("See what is wrong and how to fix it."));
        }
        else
        {
            _problems.Show("ok", L.T("No problems found"), diagnosis.TallyText);
        }

        OptimizeViewModel optimize = Main.Optimize;
        // When no preset has the id "gaming", the list is empty and nothing counts as missing, so
        // the card reads as set up once the tweaks load.
        IReadOnlyCollection<string> gaming =
            Host.Presets.FirstOrDefault(p => p.Id == "gaming")?.TweakIds ?? [];

        // Only preset tweaks that are fully off count. Any other state is treated as nothing to
        // do.
        int missing = optimize.Tweaks.Count(t => gaming.Contains(t.Tweak.Id) && t.State == TweakState.Inactive);
        if (optimize.Tweaks.Count == 0)
        {
            _gaming.Show("busy", L.T("Looking at game settings"), L.T("Reading which ones are already on."));
        }
        else if (missing > 0)
        {
            _gaming.Show("todo",
                missing == 1 ? L.T("1 setting could help your games") : L.F($"{missing} settings could help your games"),
                L.T("Pick the Gaming preset there. Every change can be undone."));
        }
        else
        {
            _gaming.Show("ok", L.T("Set up for games"), L.T("Everything in the Gaming preset that fits this PC is on."));
        }

        // Games, on a license that picks each one's own setup. A short go-do only when the
        // list is already known and still has someone waiting.
        GamesViewModel games = Main.Games;
        // The card text below is refreshed even while the card is hidden, so it is ready if the
        // card appears.
        _games.IsShown = games.IsPro && games.HasGames;
        int waiting = games.WaitingCount;
        if (waiting > 0)
        {
            _games.Show("todo",
                waiting == 1
                    ? L.T("1 game is not set up yet")
                    : L.F($"{waiting} games are not set up yet"),
                L.T("Windows keeps settings for each game. Pulse can set the best ones for you."));
        }
        else if (games.SetUpCount > 0)
        {
            _games.Show("ok", L.T("Your games are set up"), L.T("Pulse keeps settings of their own for them."));
        }
        else
        {
            _games.Show("ok", L.T("Your games need no setting up"),
                L.T("What Pulse would recommend is on already, or is not possible on this PC."));
        }

        // Counts journal entries that are still active, for the Pulse fact.
        int changes = Host.Engine.Journal.All.Count(s => s.IsActive);
        _changes.Value = changes switch
        {
            0 => L.T("no changes active"),
            1 => L.T("1 change active"),
            _ => L.F($"{changes} changes active"),
        };

        CleanupViewModel cleanup = Main.Cleanup;
        // Only selected items count toward the junk total, and 200 MB of them is the least that
        // earns a to-do.
        long selected = cleanup.Items.Where(i => i.IsSelected).Sum(i => i.Bytes);
        if (!cleanup.HasScanned)
        {
            _cleanup.Show("busy", L.T("Looking for junk files"), L.T("Measuring what can be deleted. Nothing is removed."));
        }
        else if (selected >= 200L * 1024 * 1024)
        {
            _cleanup.Show("todo", L.F($"{Fmt.Size(selected)} of junk files can be deleted"), L.T("Leftovers that Windows and your apps no longer need."));
        }
        else
        {
            _cleanup.Show("ok", L.T("No junk files worth deleting"), L.T("There is almost nothing to clean up."));
        }

        StartupViewModel startup = Main.Startup;
        int starting = startup.Items.Count(i => i.IsEnabled);
        // Shows as busy only while the list is empty and still loading, or while hardware is
        // unread. An empty list after that means no apps start.
        if (startup.Items.Count == 0 && (startup.IsBusy || _hardware is null))
        {
            _startup.Show("busy", L.T("Looking at what starts with Windows"), L.T("Reading the list of apps."));
        }
        else if (starting > FewStartupApps)
        {
            _startup.Show("todo", L.F($"{starting} apps start together with Windows"), L.T("Turn off the ones you do not need and Windows starts faster."));
        }
        else
        {
            // No apps at all is the goal rather than a miss.
            _startup.Show("ok", starting switch
            {
                0 => L.T("No apps start with Windows"),
                1 => L.T("Only 1 app starts with Windows"),
                _ => L.F($"Only {starting} apps start with Windows"),
            }, L.T("Nothing to turn off here."));
        }
    }

    // Kept apart from the rest, because remembering to hide it must not tell someone they
    // "have 0 more things new".
    private void ShowUpdated()
    {
        // Made visible here because the card starts hidden. A single note is shown in full, while
        // more notes are only counted.
        _updated.IsShown = true;
        _updated.Show("todo", L.F($"Pulse was updated to {WhatIsNew.Version}"),
            WhatIsNew.Notes.Count == 1 ? WhatIsNew.Notes[0] : L.F($"{WhatIsNew.Notes.Count} things are new."));
    }

    /// <summary>
    /// Asked once when the window opens and again after every change, because scanning is
    /// the slow part. The setting away from Pulse is read in the background.
    /// </summary>
    private async void LookBack()
    {
        if (_isLookingBack)
        {
            _lookAgain = true;
            return;
        }

        _isLookingBack = true;
        try
        {
            // The license and the left-alone list are read on the UI thread. The list is copied,
            // so the background search does not see later edits.
            License license = Host.License;
            List<string> left = Host.Settings.LeftAlone.ToList();
            _back = await Task.Run(() => Host.ChangedBack.Find(license, left));
        }
        catch (Exception ex)
        {
            Log.Warn("Looking for changes that were taken back failed.", ex);
            _back = [];
        }
        finally
        {
            _isLookingBack = false;
        }

        // A call made meanwhile may follow a change or a new left-alone list this search missed.
        if (_lookAgain)
        {
            _lookAgain = false;
            LookBack();
            return;
        }

        // The card follows the result even after a failure, where the empty list hides it.
        _changedBack.IsShown = _back.Count > 0;
        if (_back.Count == 0)
        {
            return;
        }

        // Names the first two settings and counts the rest, so four items read "A, B and 2 more".
        string names = string.Join(", ", _back.Take(2).Select(b => b.Name));
        if (_back.Count > 2)
        {
            names = L.F($"{names} and {_back.Count - 2} more");
        }

        _changedBack.Show("todo",
            _back.Count == 1 ? L.T("1 setting was changed back") : L.F($"{_back.Count} settings were changed back"),
            $"{names}. " + (Host.WindowsUpdated ? L.T("Windows was updated since you last used Pulse.") : L.T("Pulse had set this differently.")));
    }

    /// <summary>
    /// Takes the settings back from whatever set them away from Pulse. Confirmed and behind a
    /// safety point, because Windows may have restored some of them for a reason.
    /// </summary>
    private async void SetAgain()
    {
        // Takes the list as it is now, so a LookBack that finishes during the dialog cannot change
        // what is applied.
        IReadOnlyList<ChangedBack> items = _back;
        if (items.Count == 0)
        {
            return;
        }

        bool confirmed = Dialogs.Confirm(
            items.Count == 1 ? L.T("Set it again?") : L.F($"Set {items.Count} settings again?"),
            string.Join("\n", items.Select(i => "• " + i.Name))
                + "\n\n" + L.T("Windows, a driver, another program or you changed this after Pulse had set it."),
            confirmLabel: L.T("Set again"),
            destructive: false);
        if (!confirmed)
        {
            return;
        }

        await RunBusy(L.T("Applying changes"), async () =>
        {
            License license = Host.License;
            // The restore-point choice is read from settings on the UI thread, before the
            // background work starts.
            bool point = Host.Settings.CreateRestorePoint;
            (IReadOnlyList<(string Name, OperationResult Result)> results, RestorePointResult? restore) =
                await Task.Run(() => Host.ChangedBack.SetAgain(items, license, point));

            // When anything fails, only the failures are reported. The success message appears
            // only when every item succeeded.
            List<(string Name, OperationResult Result)> failed = results.Where(r => !r.Result.Success).ToList();
            if (failed.Count > 0)
            {
                Dialogs.Error(failed.Count == 1 ? L.T("1 change failed") : L.F($"{failed.Count} changes failed"),
                    string.Join("\n", failed.Select(f => "• " + f.Name + ": " + f.Result.Message)));
            }
            else
            {
                // A restart note wins over a sign-out note, and a restore point that was not
                // created adds its message. Empty parts are dropped before joining.
                Dialogs.Info(items.Count == 1 ? L.T("Set again") : L.F($"{items.Count} settings set again"),
                    string.Join(" ", new[]
                    {
                        results.Any(r => r.Result.TakesEffect == TakesEffect.AfterRestart) ? L.T("Some take effect after a restart.")
                            : results.Any(r => r.Result.TakesEffect == TakesEffect.AfterSignOut) ? L.T("Some take effect after you sign out.") : "",
                        restore is { Created: false } ? restore.Message : "",
                    }.Where(s => s.Length > 0)));
            }

            // Pages whose results these settings can affect are marked stale, so they rebuild.
            foreach (PageViewModel page in new PageViewModel[] { Main.Optimize, Main.Games, Main.Startup, Main.ChangeLog, Main.Diagnosis })
            {
                page.MarkStale();
            }
        });

        // Once the busy run is over, the changed-back list is searched again and the pages preload
        // afresh.
        LookBack();
        Preload();
    }

    // For a screenshot of what the card looks like, and nothing else: it changes no setting.
    internal void PreviewChangedBack()
    {
        // Fills the changed-back and what-is-new cards with fixed sample text and leaves _back
        // untouched.
        ShowUpdated();
        _changedBack.IsShown = true;
        string names = L.T("No startup delay") + ", " + L.F($"{"Steam"} starting with Windows");
        _changedBack.Show("todo", L.F($"{3} settings were changed back"), L.F($"{names} and {1} more") + ". " + L.T("Windows was updated since you last used Pulse."));
    }

    /// <summary>Remember that this one is left how it is, and stop showing it.</summary>
    private void LeaveAlone()
    {
        // Keys of the changes still active in the journal. Left-alone keys for changes that are no
        // longer active are dropped against this set.
        HashSet<string> active = Host.Engine.Journal.All.Where(c => c.IsActive).Select(ChangedBackFinder.Key).ToHashSet();

        // Keeps the surviving keys, adds the key of every setting now on the card, and removes
        // duplicates before saving.
        Host.Settings.LeftAlone = Host.Settings.LeftAlone.Where(active.Contains)
            .Concat(_back.Select(b => ChangedBackFinder.Key(b.Change)))
            .Distinct().ToList();
        Host.SaveSettings();
        // The new search is handed the updated list, and the card is rebuilt from its result.
        LookBack();
    }

    private Task<SystemSnapshot> Capture()
    {
        // Boot time comes from the hardware probe, so it is null before the probe has run.
        int? bootMs = _hardware?.LastBootMs;
        return Task.Run(() =>
        {
            using MonitorService monitor = new();
            return SystemSnapshot.Capture(
                monitor,
                Host.Startup.List().Count(e => e.Enabled),
                bootMs);
        });
    }

    private void Measure()
    {
        RunBusy(L.T("Measuring for a few seconds"), async () =>
        {
            // The command cannot run without a baseline, which is what the null-forgiving use
            // below relies on.
            SystemSnapshot? before = _baseline;
            SystemSnapshot now = await Capture();
            Show(before!, now);
        }, showContent: false);
    }

    /// <summary>Start the comparison over from how things are now, after asking.</summary>
    private void ResetBaseline()
    {
        if (!Dialogs.Confirm(
            L.T("Start the comparison over?"),
            L.T("How your PC is right now becomes the new \"before\". The old one is replaced."),
            L.T("Start over"),
            destructive: false))
        {
            return;
        }

        RunBusy(L.T("Measuring for a few seconds"), async () =>
        {
            _baseline = await Capture();
            _baseline.Save(PulsePaths.BaselineFile);
            Show(_baseline, now: null);
        }, showContent: false);
    }

    private void Show(SystemSnapshot before, SystemSnapshot? now)
    {
        // Adds a row only when both snapshots have the value, and a change smaller than least
        // counts as about the same. Memory of 4.0 GB before and 4.2 GB now differs by about 205
        // MB, which is under 300 MB, so it reads "About the same".
        void Row(string name, Func<SystemSnapshot, double?> value, Func<double, string> text, double least)
        {
            if (value(before) is not { } b || value(now!) is not { } c)
            {
                return;
            }

            bool similar = Math.Abs(c - b) < least;
            // Example: a boot of 32 s before and 28 s now differs by 4000 ms, which is over 1000.
            // Because c < b, the row reads "4 s less" and its last value is true, marking the line
            // as better.
            Comparison.Add(new CompareRow(
                name,
                text(b),
                text(c),
                similar ? L.T("About the same") : c < b ? L.F($"{text(b - c)} less") : L.F($"{text(c - b)} more"),
                similar ? null : c < b));
        }

        // Rows are rebuilt from scratch on every call.
        Comparison.Clear();
        // True only when a second snapshot was taken.
        HasMeasured = now is not null;
        CompareIntro = (before, now) switch
        {
            (null, _) => "",
            (_, null) => L.F($"Pulse remembers how your PC was on {before.CapturedAt:d MMMM}. Compare to see what has changed since."),
            _ => L.F($"Your PC on {before.CapturedAt:d MMMM}, and now. Lower is better in every line."),
        };

        if (before is null || now is null)
        {
            return;
        }

        Row(L.T("Programs running"), s => s.ProcessCount, v => $"{v:0}", 3);
        Row(L.T("Memory in use"), s => s.MemoryUsedBytes, v => Fmt.Size((long)v), 300L * 1024 * 1024);
        Row(L.T("Apps starting with Windows"), s => s.EnabledStartupApps, v => $"{v:0}", 1);
        // Processor load is rounded before comparing, so small noise does not count: 2.4 and 4.4
        // become 2 and 4, which is under the 3-point threshold.
        Row(L.T("Processor load"), s => s.IdleCpuPercent is { } l ? Math.Round(l) : null, v => $"{v:0}%", 3);
        Row(L.T("Time Windows takes to start"), s => s.BootMs, v => L.F($"{v / 1000.0:0} s"), 1000);
    }

    public void Dispose()
    {
        _timer.Stop();
        // While a sample is running, the monitor stays with the background call that still holds
        // it, and Tick disposes it when the sample ends. The field is cleared either way, which
        // stops all later ticks.
        if (!_isSampling)
        {
            _monitor?.Dispose();
        }

        _monitor = null;
    }
}
