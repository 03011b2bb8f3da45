/*
 * Builds a script of steps from the options, then plays it back tick by tick on the UI thread,
 * saving PNG pictures of screens and logging whatever has not settled. Start queues everything
 * into one list of functions; each returns true when it is done or false to be asked again on the
 * next tick, which is how waits and idle checks run without blocking the dispatcher. The page pass
 * comes first, then the optional demo, stress and welcome passes, and last a step that logs the
 * picture count and shuts the application down. Shoot numbers pictures from a shared counter, and
 * CheckRest walks the visual tree for leftover transforms, fades or blur.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Pulse.Core;

namespace Pulse.App;

/// <summary>Runs the whole program through on its own and takes a picture of every screen, so the look can
/// be checked without anyone clicking through by hand.</summary>
public sealed class Smoke
{
    private readonly Window _window;
    private readonly MainViewModel _main;
    private readonly SmokeOptions _options;
    /// <summary>
    /// The script, played in the order it was added; an entry that returns false stays current and
    /// is called again on the next tick.
    /// </summary>
    private readonly List<Func<bool>> _steps = new();
    private readonly string _dir;
    /// <summary>
    /// Picture counter; it goes up even when a picture fails, so numbers in the folder can skip.
    /// </summary>
    private int _shot;

    public Smoke(Window window, MainViewModel main, SmokeOptions options)
    {
        _window = window;
        _main = main;
        _options = options;
        // CreateDirectory leaves an existing folder alone; the full path is kept so the final log
        // can name it.
        _dir = Directory.CreateDirectory(options.OutDir ?? Path.Combine(PulsePaths.DataDir, "smoke")).FullName;
    }

    public static IReadOnlyList<PageViewModel> PagesFor(MainViewModel main, SmokeOptions options)
    {
        // With no page list, every page is used, in the order the main view model gives.
        if (options.Pages == null) return main.Pages.ToList();
        var wanted = options.Pages.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        // A page is chosen when its title starts with a wanted name as given or with what L.T
        // returns for it, so "dash, opt" picks titles beginning with "Dash" or "Opt".
        var chosen = main.Pages.Where(p => wanted.Any(w => TitleStartsWith(p.Title, w) || TitleStartsWith(p.Title, L.T(w)))).ToList();
        // If no name matches anything, all pages are used, so a mistyped list still runs a full
        // pass.
        return chosen.Count > 0 ? chosen : main.Pages.ToList();
    }

    /// <summary>
    /// Spaces are dropped on both sides before a case-insensitive prefix test, so "dash board"
    /// matches "Dashboard"; an empty name would match every title, which RemoveEmptyEntries keeps
    /// from happening in PagesFor.
    /// </summary>
    internal static bool TitleStartsWith(string title, string name) =>
        title.Replace(" ", "").StartsWith(name.Replace(" ", ""), StringComparison.OrdinalIgnoreCase);

    public void Start()
    {
        // Only a two-part value such as "1280x720" matches the list pattern; "1280" or "1x2x3" is
        // ignored, and a non-number part makes double.Parse throw when the step runs, ending the
        // run with code 3.
        if (_options.Size is { } size && size.Split('x') is [var w, var h])
            Step(() => { _window.Width = double.Parse(w); _window.Height = double.Parse(h); });

        foreach (var page in PagesFor(_main, _options))
        {
            Step(() => _main.Selected = page);
            // The key is matched case-insensitively; a page without that tab keeps the tab it
            // already shows.
            if (_options.Tab is { } tabKey) Step(() => page.SelectedTab =
                page.Tabs.FirstOrDefault(t => t.Key.Equals(tabKey, StringComparison.OrdinalIgnoreCase)) ?? page.SelectedTab);
            // With Frames on, five pictures are taken one tick apart before the page settles,
            // catching the switch while it is still animating.
            for (var frame = 0; _options.Frames && frame < 5; frame++)
            {
                var n = frame;
                // Wait(1) always lasts exactly one tick: its deadline is set on the first call,
                // which returns false, and any later tick is past it.
                Step(() => Shoot($"{page.Title} frame {n}", false));
                Wait(1);
            }
            WaitIdle(page);
            // full also saves the whole content of the tallest scroller on the page.
            Step(() => Shoot(page.Title, full: true));
        }

        if (_options.Demo) AddDemo();
        if (_options.Stress) AddStress();
        if (_options.Welcome) AddWelcome();

        // Queued after every optional pass, so shutdown is always the last step.
        Step(() =>
        {
            Log.Info($"Smoke test: finished, {_shot} picture(s) in {_dir}.");
            Application.Current.Shutdown();
        });

        // The 20 ms tick in stress mode lets the short random waits mean something; with 150 ms
        // any wait shorter than a tick lasts one tick.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(_options.Stress ? 20 : 150) };
        var index = 0;
        var started = DateTime.UtcNow;
        timer.Tick += (_, _) =>
        {
            try
            {
                while (index < _steps.Count && _steps[index]()) index++;
                if (index >= _steps.Count) timer.Stop();
                else if (DateTime.UtcNow - started > TimeSpan.FromMinutes(3))
                {
                    Log.Error("Smoke test: gave up after three minutes.");
                    timer.Stop();
                    Application.Current.Shutdown(2);
                }
            }
            catch (Exception ex)
            {
                // Any exception from a step stops the run with exit code 3; Shoot catches its own
                // errors, so a failed picture only logs a warning.
                Log.Error("Smoke test: a step failed.", ex);
                timer.Stop();
                Application.Current.Shutdown(3);
            }
        };
        timer.Start();
    }

    // ---- scripting ----------------------------------------------------------------------------

    private void Step(Action action) => _steps.Add(() => { action(); return true; });

    private void Wait(int ms)
    {
        DateTime? until = null;
        // The deadline is fixed the first time the check runs, not while scripting, so the wait
        // counts from when playback reaches it; the closure keeps that deadline for later ticks.
        _steps.Add(() => (until ??= DateTime.UtcNow.AddMilliseconds(ms)) is var deadline && DateTime.UtcNow >= deadline);
    }

    /// <summary>Lets the page finish what it is busy with before looking, and looks again a while later
    /// so slower work has had time to land.</summary>
    private void WaitIdle(PageViewModel page)
    {
        Wait(400);
        // This check has no time limit of its own; only the three-minute cap in Start ends it.
        _steps.Add(() => !page.IsBusy);
        Wait(1_300);
        _steps.Add(() => !page.IsBusy);
        Wait(300);
    }

    // ---- what they look at ---------------------------------------------------------------------

    /// <summary>A pass through what the pages do, so their pictures show them in use: a measurement,
    /// a preset picked, details opened, a search, and every dialog drawn.</summary>
    private void AddDemo()
    {
        Step(() => _main.Selected = _main.Dashboard);
        WaitIdle(_main.Dashboard);
        // Followed by WaitIdle, so the picture is taken only after the dashboard stops reporting
        // busy.
        Step(() => _main.Dashboard.MeasureCommand.Execute(null));
        WaitIdle(_main.Dashboard);
        Step(() => Shoot("Demo comparison", full: true));

        var optimize = _main.Optimize;
        Step(() => _main.Selected = optimize);
        WaitIdle(optimize);
        // Pick a preset, so the screen shows changes waiting to be applied.
        Step(() => optimize.Presets.FirstOrDefault(p => p.Preset.Id == "gaming")?.PickCommand.Execute(null));
        Wait(900);
        Step(() => Shoot("Demo pending changes"));
        // Opens the first and the last tweak; an empty list throws here and ends the run with code
        // 3.
        Step(() => optimize.Tweaks[0].IsOpen = optimize.Tweaks[^1].IsOpen = true);
        Wait(1_200);
        Step(() => Shoot("Demo details", full: true));
        Step(() => optimize.SearchText = "game");
        Wait(600);
        Step(() => Shoot("Demo search"));
        // A search with no results, to draw the empty state.
        Step(() => optimize.SearchText = "qwerty");
        Wait(600);
        Step(() => Shoot("Demo search empty"));
        // Cleared so later visits to this page start unfiltered.
        Step(() => optimize.SearchText = "");

        Step(() => _main.Selected = _main.Dashboard);
        Wait(1_500);
        // Passed as a method group, so it runs when playback reaches it.
        Step(_main.Dashboard.PreviewChangedBack);
        Wait(900);
        Step(() => Shoot("Demo changed back", full: true));

        Step(() => { _main.Selected = _main.Connection; _main.Connection.Preview(); });
        Wait(900);
        Step(() => Shoot("Demo connection", full: true));

        var diagnosis = _main.Diagnosis;
        Step(() => _main.Selected = diagnosis);
        WaitIdle(diagnosis);

        Dialog(() => _main.Overlay.Open(new ShareDialog(new ShareFacts(diagnosis.Passed.Count, diagnosis.Tally, 3, 12), signedIn: false)), "Demo share");
        Dialog(() =>
        {
            var share = new ShareDialog(new ShareFacts(diagnosis.Passed.Count, diagnosis.Tally, 3, 12), signedIn: true);
            // The share dialog gets a ready, completed task, so the link state draws without
            // waiting on anything.
            share.Find(() => Task.FromResult(new Pulse.Core.Accounts.Invitation("https://invite.example/i/k7m2p9xa", 0)));
            _main.Overlay.Open(share);
        }, "Demo share link");
        Dialog(() => WhatIsNew.Show(_main.Dialogs), "Demo what is new");
        Dialog(() => _main.Dialogs.Confirm("Apply 4 changes?",
            "4 to turn on.\n\nEvery change is recorded and can be undone from the change log.", "Apply", false), "Demo confirm");
        Dialog(() => _main.Dialogs.Confirm("Revert everything?",
            "Undo all 6 active changes, newest first, and put this PC back the way it was before Pulse.", "Revert everything", true), "Demo destructive");
        Dialog(() => _main.Dialogs.KeepChange("Keep this refresh rate?", "The display now runs at 144 Hz. Does the picture look right?", 15), "Demo countdown");
        Dialog(() => _main.Dialogs.Error("High performance power plan", "Access is denied. Nothing was changed."), "Demo error");

        Step(() =>
        {
            // Both notes go up in the same tick so the picture shows them stacked; the second has
            // an empty body.
            _main.Dialogs.Info("Applied 4 changes", "One takes effect after you sign out.");
            _main.Dialogs.Info("My preset saved", "");
        });
        Wait(900);
        Step(() => Shoot("Demo toast"));
    }

    /// <summary>The first screen in every state the pictures could draw, and the check that leaving it
    /// leaves everything at rest.</summary>
    private void AddWelcome()
    {
        (string Name, Action Draw)[] frames =
        [
            ("Welcome", () => _main.Welcome.Preview("signin", "", "", "")),
            ("Welcome error", () => _main.Welcome.Preview("signin", "name@", "Enter your email address, like name@example.com.", "")),
            ("Welcome create", () => _main.Welcome.Preview("create", "name@example.com", "", "")),
            ("Welcome code", () => _main.Welcome.Preview("code", "name@example.com", "", "Test server: the code is 123456.")),
            ("Welcome code error", () => _main.Welcome.Preview("code", "name@example.com", "That code is not right.", "")),
            ("Welcome google", () => _main.Welcome.Preview("google", "", "", "")),
            ("Welcome forgot", () => _main.Welcome.Preview("forgot", "name@example.com", "", "")),
            ("Welcome sent", () => _main.Welcome.Preview("sent", "name@example.com", "", "")),
        ];
        foreach (var (name, draw) in frames)
        {
            // Each state is drawn, given 1.5 seconds to settle, then photographed.
            Step(draw);
            Wait(1_500);
            Step(() => Shoot(name));
        }
        // Leave, take a picture while it is leaving, and look again once the exit has run.
        Step(_main.Welcome.EndPreview);
        // Only 60 ms, so the picture lands while the exit is still running.
        Wait(60);
        Step(() => Shoot("Welcome leaving"));
        Wait(700);
        Step(() => CheckRest("After the first screen"));
    }

    /// <summary>Pages and tabs are switched quickly at random intervals while the frame times are measured,
    /// notes and questions are fired in between, and the window is shrunk and restored: afterwards
    /// nothing may be left on screen or out of place.</summary>
    private void AddStress()
    {
        // A fixed seed gives the same sequence of random waits on every run, so results can be
        // compared.
        var random = new Random(7);

        TimeSpan? last = null;
        var frames = 0;
        var slow = 0;
        var slowest = 0.0;
        // RenderingTime can repeat within a frame, which the now > previous test skips; for times
        // 100, 116 and 180 ms it counts 2 frames, 1 slow, slowest 64 ms.
        void Measure(object? sender, EventArgs e)
        {
            var now = ((RenderingEventArgs)e).RenderingTime;
            if (last is { } previous && now > previous)
            {
                var milliseconds = (now - previous).TotalMilliseconds;
                frames++;
                if (milliseconds > 50) slow++;
                slowest = Math.Max(slowest, milliseconds);
            }
            last = now;
        }
        // Subscribing as a step starts measuring only when playback reaches the switching.
        Step(() => CompositionTarget.Rendering += Measure);

        for (var round = 0; round < 4; round++)
        foreach (var page in _main.Pages)
        {
            Step(() => _main.Selected = page);
            Wait(random.Next(15, 260));
            // Each page's tabs are visited forward and then backward; the list is copied while
            // scripting.
            foreach (var tab in page.Tabs.ToList().Concat(page.Tabs.Reverse()))
            {
                // The tab is looked up again by key when the step runs, keeping the current tab if
                // none matches.
                Step(() => page.SelectedTab = page.Tabs.FirstOrDefault(t => t.Key == tab.Key) ?? page.SelectedTab);
                Wait(random.Next(10, 140));
            }
        }

        Step(() =>
        {
            // Measure is removed before the log so the figures cover only the switching rounds.
            CompositionTarget.Rendering -= Measure;
            Log.Info($"Smoke test: {frames} frames, {slow} slower than 50 ms, the slowest {slowest:0} ms.");
        });

        // A question opens and closes faster than it reads, and a note follows it.
        for (var i = 0; i < 6; i++)
        {
            // A for loop has one variable for the whole loop, so without this copy every note
            // would read "Note 6".
            var number = i;
            // Queued through the dispatcher rather than called inline, so the step returns at once
            // whatever Confirm does.
            Step(() => _window.Dispatcher.BeginInvoke(() => _main.Dialogs.Confirm("Question", "Opened and closed quickly.", "Yes", false)));
            Wait(random.Next(30, 320));
            // Closes whatever is open at that moment, if anything; the random wait may fall before
            // or after the queued question appears.
            Step(() => _main.Overlay.Current?.Close(false));
            Wait(random.Next(20, 200));
            Step(() => _main.Dialogs.Info($"Note {number}", "Several at once."));
        }

        // Shrink the window step by step, so the page reflows while things may still be moving.
        // Read when playback gets here, after the size step, so these are the size the run asked for.
        double width = 0, height = 0;
        Step(() => (width, height) = (_window.Width, _window.Height));
        for (var step = 0; step < 12; step++)
        {
            var n = step;
            Step(() =>
            {
                // With a width of 1200, step 11 asks for 1200 - 198 = 1002; Math.Max keeps it from
                // going below MinWidth.
                _window.Width = Math.Max(_window.MinWidth, width - 18 * n);
                _window.Height = Math.Max(_window.MinHeight, height - 9 * n);
            });
            Wait(30);
        }

        Step(() =>
        {
            // Restores the size read before shrinking.
            _window.Width = width;
            _window.Height = height;
        });

        foreach (var page in _main.Pages)
        {
            Step(() => _main.Selected = page);
            WaitIdle(page);
            // Checked after WaitIdle, so only what is still off after the page has gone quiet is
            // logged.
            Step(() => CheckRest(page.Title));
            // Skip(1) leaves out the first tab, and each of the rest gets 1.1 seconds before its
            // check.
            foreach (var tab in page.Tabs.Skip(1).ToList())
            {
                Step(() => page.SelectedTab = tab);
                Wait(1_100);
                Step(() => CheckRest($"{page.Title}, {tab.Title}"));
            }
        }
        // Give the notes time to leave before the last look.
        Wait(5_500);
        Step(() =>
        {
            // Checked after the long wait, so a note still shown has outlived its time on screen.
            if (_main.Overlay.Toasts.Count > 0) Log.Warn($"Smoke test: {_main.Overlay.Toasts.Count} note(s) never left.");
            if (_main.Overlay.IsOpen) Log.Warn("Smoke test: a dialog never left.");
            CheckRest("The end");
            Shoot("After stress");
        });
    }

    /// <summary>Every moving part must be back where it rests: nothing scaled or shifted, nothing that
    /// fades in left faded, the window not blurred and no list highlight out of place.</summary>
    private void CheckRest(string where)
    {
        // Builds a log label from the element's type, name and the type of its data context.
        static string Name(FrameworkElement e) => e.GetType().Name + " " + e.Name + " (" + e.DataContext?.GetType().Name + ")";
        var looked = 0;
        // Every node's children are visited, but only visible framework elements are checked and
        // counted.
        void Visit(DependencyObject node)
        {
            if (node is FrameworkElement element && element.IsVisible)
            {
                looked++;
                // Only a group of exactly two transforms, a scale then a translate, is recognised;
                // scale may be off by 0.001 and the shift by 0.1 pixels before it is reported.
                if (element.RenderTransform is TransformGroup { Children.Count: 2 } group
                    && group.Children[0] is ScaleTransform scale
                    && group.Children[1] is TranslateTransform slide
                    && (Math.Abs(scale.ScaleX - 1) > 0.001 || Math.Abs(scale.ScaleY - 1) > 0.001
                        || Math.Abs(slide.X) > 0.1 || Math.Abs(slide.Y) > 0.1))
                {
                    Log.Warn($"Smoke test: {where}: {Name(element)} rests out of place ({scale.ScaleX:0.00}, {slide.X:0.0}, {slide.Y:0.0}).");
                }

                // Elements marked with Motion's enter flag must end fully opaque; below 0.99
                // counts as left faded.
                if (Motion.GetEnter(element) && element.Opacity < 0.99)
                {
                    Log.Warn($"Smoke test: {where}: {Name(element)} rests at opacity {element.Opacity:0.00}.");
                }

                // These three are checked by name whether or not they carry the enter flag.
                if (element.Name is "PageHost" or "Bar" or "TitleText" && element.Opacity < 0.99)
                {
                    Log.Warn($"Smoke test: {where}: {element.Name} rests at opacity {element.Opacity:0.00}.");
                }

                if (element.Name == "Shell" && element.Effect != null)
                {
                    Log.Warn($"Smoke test: {where}: the window is still blurred.");
                }

                // Misplaced holds a description when the highlight is wrong and is null otherwise.
                if (element is PillListBox { Misplaced: { } trouble })
                    Log.Warn($"Smoke test: {where}: the highlight of {Name(element)} {trouble}.");
            }
            for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(node); i++) Visit(System.Windows.Media.VisualTreeHelper.GetChild(node, i));
        }
        Visit(_window);
        // Logged after the walk, whether or not any warnings came before it.
        Log.Info($"Smoke test: {where} is at rest ({looked} elements looked at).");
    }

    /// <summary>Opens a dialog the way it would come about, over an idle screen, and takes its picture.</summary>
    private void Dialog(Action open, string name)
    {
        // Queued so the step returns at once; 1.1 seconds lets the dialog finish opening before
        // its picture.
        Step(() => _window.Dispatcher.BeginInvoke(open));
        Wait(1_100);
        Step(() => Shoot(name));
        // Closed with false, then 500 ms so the close has run before the next dialog.
        Step(() => _main.Overlay.Current?.Close(false));
        Wait(500);
    }

    // ---- pictures -----------------------------------------------------------------------------

    private void Shoot(string name, bool full = false)
    {
        // The third picture named "Demo search" becomes "02-Demo-search"; the count pads to two
        // digits and grows past 99.
        var file = $"{_shot++:00}-{name.Replace(' ', '-')}";
        try
        {
            // Screen takes the pixels shown on screen; otherwise the window's content is rendered
            // off screen at its current size.
            if (_options.Screen) Save(ScreenCapture.Window(_window), file);
            else if (_window.Content is FrameworkElement root) Save(Render(root, root.ActualWidth, root.ActualHeight, null), file);

            // full also renders the tallest scroller's content at its whole height, margins
            // included, over the window brush or black.
            if (full && LongestScroller() is { Content: FrameworkElement content } host)
            {
                var width = content.ActualWidth + content.Margin.Left + content.Margin.Right;
                var height = content.ActualHeight + content.Margin.Top + content.Margin.Bottom;
                var background = _window.TryFindResource("Brush.Window") as Brush ?? Brushes.Black;
                Save(Render(content, width, height, background), file + "-full");
            }
            Log.Info($"Smoke test: {name}.");
        }
        catch (Exception ex)
        {
            Log.Warn($"Smoke test: no picture of {name}.", ex);
        }
    }

    /// <summary>The visible scroller with the tallest content that can actually scroll.</summary>
    private ScrollViewer? LongestScroller()
    {
        ScrollViewer? best = null;
        void Visit(DependencyObject node)
        {
            // ScrollableHeight above 8 skips scrollers that overflow only a few pixels; the taller
            // extent wins and the first found keeps a tie.
            if (node is ScrollViewer viewer && viewer.IsVisible && viewer.ScrollableHeight > 8
                && (best is null || viewer.ExtentHeight > best.ExtentHeight))
                best = viewer;
            for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(node); i++)
                Visit(System.Windows.Media.VisualTreeHelper.GetChild(node, i));
        }
        Visit(_window);
        return best;
    }

    private static System.Windows.Media.Imaging.BitmapSource Render(System.Windows.Media.Visual visual, double width, double height, System.Windows.Media.Brush? background)
    {
        // The visual's DPI sets the pixel size, so 1000 by 600 at a scale of 1.5 becomes 1500 by
        // 900, rounded up when fractional.
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(visual);
        var drawing = new System.Windows.Media.DrawingVisual();
        using (var ctx = drawing.RenderOpen())
        {
            var bounds = new Rect(0, 0, width, height);
            // Without a background, anything the visual leaves unpainted stays transparent in the
            // Pbgra32 bitmap.
            if (background != null) ctx.DrawRectangle(background, null, bounds);
            // Stretch None with an absolute Viewbox from the top left draws the visual one to one
            // at its own coordinates, cut at the given width and height.
            ctx.DrawRectangle(new System.Windows.Media.VisualBrush(visual)
            {
                Stretch = System.Windows.Media.Stretch.None,
                AlignmentX = System.Windows.Media.AlignmentX.Left,
                AlignmentY = System.Windows.Media.AlignmentY.Top,
                ViewboxUnits = System.Windows.Media.BrushMappingMode.Absolute,
                Viewbox = bounds
            }, null, bounds);
        }
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)Math.Ceiling(width * dpi.DpiScaleX), (int)Math.Ceiling(height * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(drawing);
        return bitmap;
    }

    private void Save(System.Windows.Media.Imaging.BitmapSource image, string name)
    {
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
        // File.Create replaces a picture of the same name from an earlier run.
        using var stream = File.Create(Path.Combine(_dir, name + ".png"));
        encoder.Save(stream);
    }
}
