/*
 * Runs a side-by-side ping test of the router and the internet, streams each sample into Samples
 * as it arrives, and turns the finished run into a verdict, a headline and a table of rows. A run
 * taken with the line quiet is kept in _quiet, and a run taken during a download is kept in _busy;
 * the table compares the two column by column. _test is set for as long as a test runs, and Notify
 * announces the flags that are computed from it, from the runs and from the rows. The file also
 * holds small view models for a metric, a fact, a checkup point and a comparison line.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;

using Pulse.Core;
using Pulse.Core.Network;

namespace Pulse.App;

/// <summary>The test against your connection</summary>
public sealed class ConnectionViewModel : PageViewModel
{
    /// <summary>
    /// The number of samples a test asks for; ProgressText counts down from it.
    /// </summary>
    public const int Pairs = 120;

    /// <summary>The two taps, paced together.</summary>
    public ObservableCollection<PingSample> Samples { get; } = [];

    /// <summary>What the test found, set by <see cref="Show"/>.</summary>
    public ObservableCollection<ConnectionRow> Rows { get; } = [];

    public ObservableCollection<StepItem> Steps { get; } = [];

    /// <summary>The test with the line as far as you left it.</summary>
    private ConnectionRun? _quiet;

    /// <summary>The test while something was downloading, if there was one.</summary>
    private ConnectionRun? _busy;

    /// <summary>
    /// Set only while a test runs, which is what IsTesting reads; Test sets it back to null in its
    /// finally block.
    /// </summary>
    private CancellationTokenSource? _test;

    private string _headline = Core.L.T("Where does your lag come from?"), _linkText = "", _busyNote = "";

    private string _summary = Core.L.T("Pulse pings your router and the internet side by side for half a minute. Whichever is slow first is where the delay starts.");

    /// <summary>True if this is the test of someone starting a download.</summary>
    private bool _forDownload;

    public ConnectionViewModel(MainViewModel main) : base(main)
    {
        // One button both starts a quiet test and stops a running one by cancelling its token.
        TestCommand = new RelayCommand(() =>
        {
            if (IsTesting) _test?.Cancel();
            else _ = Test(false);
        });
        BusyTestCommand = new RelayCommand(() => _ = Test(true), () => !IsTesting);
    }

    public override string Title => L.T("Connection");
    public override string IconKey => "Icon.Network";

    public RelayCommand TestCommand { get; }

    public RelayCommand BusyTestCommand { get; }

    public string Headline { get => _headline; private set => Set(ref _headline, value); }

    public string Summary { get => _summary; private set => Set(ref _summary, value); }

    /// <summary>How the line is running.</summary>
    public string LinkText { get => _linkText; private set => Set(ref _linkText, value); }

    /// <summary>
    /// HasBusyNote is computed from the note, so it is announced only when Set reports that the
    /// note changed.
    /// </summary>
    public string BusyNote { get => _busyNote; private set { if (Set(ref _busyNote, value)) OnPropertyChanged(nameof(HasBusyNote)); } }

    public bool HasBusyNote => _busyNote.Length > 0;

    public bool IsTesting => _test != null;
    /// <summary>
    /// False when there is no quiet run, because a lifted comparison with null is false, and also
    /// when the internet never answered.
    /// </summary>
    public bool CanTestBusy => _quiet?.Internet?.Answered > 0;
    public bool HasBusyColumn => _busy != null;
    public bool HasRows => Rows.Count > 0;

    public string TestLabel => IsTesting ? L.T("Stop") : _quiet != null ? L.T("Test again") : L.T("Start the test");
    public string ProgressText
    {
        get
        {
            if (!IsTesting) return "";
            // The samples still to come, divided by four and rounded up, never below 1: with 120
            // to come it reads 30, with 5 it reads 2, and at the end it reads 1.
            var left = Math.Max(1, (Pairs - Samples.Count + 3) / 4);
            return left != 1 ? L.F($"{left} seconds left") : L.T("1 second left");
        }
    }

    private void Notify()
    {
        // These properties are computed from _test, the runs, Samples and Rows, so none of them
        // raises its own notice; WPF is also asked to check again whether the commands can run.
        foreach (var n in new[] { nameof(IsTesting), nameof(TestLabel), nameof(ProgressText), nameof(CanTestBusy), nameof(HasBusyColumn), nameof(HasRows) })
            OnPropertyChanged(n);
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    private async Task Test(bool download)
    {
        // A second call while a test is running does nothing.
        if (IsTesting) return;
        // The finally block clears _test before the using declaration disposes the source at the
        // end of the method.
        using var test = _test = new CancellationTokenSource();

        // What was there before, so that stopping it does not wipe it out.
        var before = Samples.ToList();
        Samples.Clear();
        BusyNote = "";
        _forDownload = download;
        Notify();

        var done = false;
        try
        {
            // The report goes to the view as it arrives.
            IProgress<PingSample> progress = new Progress<PingSample>(s =>
            {
                // Reports can be posted after this test ended or after another one began; those no
                // longer match _test and are dropped, so they never land in a newer chart.
                if (_test != test) return;
                Samples.Add(s);
                OnPropertyChanged(nameof(ProgressText));
            });
            var run = await new Core.Network.ConnectionTest().Run(Pairs, progress.Report, test.Token);
            // The last tap arrived a moment before it is counted in the result.
            await Task.Delay(100);

            // done is true only when Show accepts the run; a cancel, an error or a rejected
            // download test leaves it false.
            done = Show(run);
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            Log.Error("The connection test failed.", e);
            Dialogs.Error(L.T("The test did not finish"), e.Message);
        }
        finally
        {
            _test = null;
            // Puts the previous chart back, so a stopped, failed or rejected test leaves the page
            // as it was.
            if (!done)
            {
                Samples.Clear();
                foreach (var s in before) Samples.Add(s);
            }
            Notify();
        }
    }

    /// <summary>Writes <paramref name="run"/>. Returns true if the test finished, whether it said that something was downloading or not.</summary>
    private bool Show(ConnectionRun? run)
    {
        // A null run is treated as no network: both stored runs and the rows are dropped, and the
        // result counts as finished.
        if (run == null)
        {
            _quiet = _busy = null;
            Rows.Clear();
            LinkText = "";
            Say(ConnectionVerdict.NoNetwork);
            return true;
        }

        // A download test that saw under 5 Mbit/s coming in is rejected. Only the note changes,
        // and returning false makes Test restore the earlier chart; 3.24 Mbit/s is written as
        // "3.2".
        if (_forDownload && run.DownMbit < 5)
        {
            BusyNote = L.F($"Hardly anything came in during that test ({run.DownMbit:0.#} Mbit/s). Start a download first, then test again.");
            return false;
        }

        LinkText = run.Link.Text;
        // A new quiet run also clears the download run, so the busy column disappears until
        // another download test is run.
        if (_forDownload) _busy = run;
        else { _quiet = run; _busy = null; }

        Say(ConnectionVerdict.Of(_quiet, _busy));
        // When the quiet run itself saw 5 Mbit/s or more coming in, the hint is appended to the
        // summary, unless the verdict already says that something is downloading.
        if (_quiet.DownMbit >= 5 && Headline != L.T("Something is downloading"))
            Summary += " " + L.F($"Something was already downloading during the first test ({_quiet.DownMbit:0} Mbit/s), so the line may be better than it looks. Stop it and press Test again.");
        Rows.Clear();
        // With no internet answers in the quiet run, the table stays empty.
        if (_quiet.Internet.Answered == 0) return true;

        // Each row reads one statistic from the router and internet sides of the quiet run and,
        // when there is one, from the internet side of the download run. A router with no answers
        // shows "unknown", and a download run with no answers shows "none" on every row except the
        // loss row, which still gets a figure.
        void Fact(string name, Func<PingStats, string> read)
            => Rows.Add(new ConnectionRow(L.T(name), _quiet.Router is { Answered: > 0 } r ? read(r) : L.T("unknown"), read(_quiet.Internet),
                _busy is null ? "" : _busy.Internet.Answered == 0 && !name.StartsWith("Lost") ? L.T("none") : read(_busy.Internet)));
        Fact("A ping, as a rule", s => Ms(s.Typical));
        Fact("In slow moments", s => Ms(s.Slow));
        Fact("Change from ping to ping", s => Ms(s.Jitter));
        Fact("Lost on the way", s => $"{s.LossPercent:0.#}%");
        return true;
    }

    private void Say(ConnectionVerdict verdict)
    {
        Headline = verdict.Title;
        Summary = verdict.Detail;
        Steps.Clear();
        // Steps are numbered from 1, and the last argument is true only when there is more than
        // one step.
        foreach (var (text, i) in verdict.Steps.Select((s, i) => (s, i)))
            Steps.Add(new StepItem(i + 1, text, verdict.Steps.Count > 1));
    }

    /// <summary>Shows what the page looks like with a result, for the screenshots.</summary>
    internal void Preview()
    {
        // The fixed seed gives the same preview every time.
        var random = new Random(4);
        var link = new ConnectionLink("", true, false, 866_000_000, System.Net.IPAddress.Loopback, new WifiInfo(82, "5 GHz"));
        _forDownload = false;
        // The quiet run is shown first, so the download run has something to be set against.
        Show(ConnectionRun.Of(link, Run(0), 0));

        _forDownload = true;
        var busy = Run(110);
        Samples.Clear();
        foreach (var s in busy) Samples.Add(s);
        Show(ConnectionRun.Of(link, busy, 92));
        Notify();

        // Builds Pairs samples. The second value is 1 to 3 and the third is 18 to 21; the download
        // run adds a sine-shaped extra plus noise of up to 17, and gives samples 47 and 48 a null
        // third value.
        List<PingSample> Run(double extra) => [.. Enumerable.Range(0, Pairs).Select(i => new PingSample(i, 1 + random.Next(0, 3), (i == 47 || i == 48) && extra > 0 ? null : 18 + random.Next(0, 4) + (extra > 0 ? extra * (0.5 + 0.5 * Math.Sin(i / 7.0)) + random.Next(0, 18) : 0)))];
    }

    /// <summary>A number of milliseconds; under 1 ms (Windows gives such a reply as 0) said so.</summary>
    internal static string Ms(double ms) => ms >= 1 ? L.F($"{ms:0} ms") : L.T("under 1 ms");
}

/// <summary>One measurement, a number and a jar for it.</summary>
public sealed class MetricViewModel : ObservableObject
{
    public MetricViewModel(string label) { Label = label; _number = "–"; _verdict = _detail = ""; }

    public string Label { get; }

    public string Number { get => _number; private set => Set(ref _number, value); }

    public double Percent { get => _percent; private set => Set(ref _percent, value); }

    public string Verdict { get => _verdict; set => Set(ref _verdict, value); }

    public string Detail { get => _detail; set => Set(ref _detail, value); }

    public bool IsWarning { get => _isWarning; set => Set(ref _isWarning, value); }

    public bool HasReading { get => _hasReading; private set => Set(ref _hasReading, value); }

    public void Show(double? percent)
    {
        HasReading = percent != null;
        // Example: 42.6 shows "43"; null shows a dash, a zero percent and no reading.
        Number = percent is { } p ? $"{p:0}" : "–";
        Percent = percent ?? 0;
    }

    private string _number, _verdict, _detail;
    private double _percent;
    private bool _isWarning, _hasReading;
}

/// <summary>A value of the machine, for example the path of a file.</summary>
public sealed class FactItem(string iconKey, string title) : ObservableObject
{
    public string IconKey { get; } = iconKey;
    public string Title { get; } = title;
    public string Value { get => _value; set => Set(ref _value, value); }
    public bool IsWarning { get => _isWarning; set => Set(ref _isWarning, value); }

    private string _value = "";
    private bool _isWarning;
}

/// <summary>A point Pulse has to leave Pulse for, lit when it has nothing to say.</summary>
public sealed class CheckupItem : ObservableObject
{
    public CheckupItem(string iconKey, string buttonLabel, Action open, string? otherLabel = null, Action? other = null)
    {
        _iconKey = iconKey;
        ButtonLabel = buttonLabel;
        OpenCommand = new(open);
        OtherLabel = otherLabel;
        // A missing second action still yields a command, one that does nothing, so the binding
        // always has a command to call.
        OtherCommand = new(() => other?.Invoke());
    }

    public bool IsShown { get => _isShown; set => Set(ref _isShown, value); }

    public string Title { get => _title; private set => Set(ref _title, value); }

    public string Detail { get => _detail; private set => Set(ref _detail, value); }

    public string ButtonLabel { get; }

    public RelayCommand OpenCommand { get; }

    public string? OtherLabel { get; }

    public RelayCommand OtherCommand { get; }

    public bool HasOther => IsTodo && OtherLabel != null;

    public string State => _state;

    public bool IsTodo => _state == "todo";

    /// <summary>Comes from the state, so that a point that is "ok" shows a check.</summary>
    public string IconKey => _state == "ok" ? "Icon.Check" : _iconKey;

    public void Show(string state, string title, string detail)
    {
        Title = title;
        Detail = detail;
        // Title and detail are always replaced, but the properties derived from the state are
        // announced only when the state actually changes.
        if (_state == state) return;
        _state = state;
        OnPropertyChanged(nameof(State));
        OnPropertyChanged(nameof(IsTodo));
        OnPropertyChanged(nameof(HasOther));
        OnPropertyChanged(nameof(IconKey));
    }

    private string _iconKey, _title = "", _detail = "", _state = "busy";
    private bool _isShown = true;
}

/// <summary>A line of the comparison.</summary>
public sealed record CompareRow(string Name, string Before, string Now, string Change, bool? IsBetter);
