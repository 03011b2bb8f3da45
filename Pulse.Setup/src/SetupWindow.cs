/*
 * Runs the interactive setup as one window that redraws itself for each page. Say replaces the
 * headline, text, buttons, checkbox and progress bar, and stores the button actions in _first and
 * _second. Install, update and removal all pass through WhenClosed, which waits until Pulse is no
 * longer running. They then go through Do, which runs the work on a pool thread while _working
 * keeps the window open. A failure shows a page whose Try again button re-enters the same step.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.IO;
using System.Threading.Tasks;
using Pulse.Setup;

namespace Pulse.Setup
{
    public partial class SetupWindow : Window
    {
        /// <summary>
        /// Say replaces these actions on every page, so a click always runs whatever the current
        /// page set.
        /// </summary>
        Action? _first, _second;

        /// <summary>While true, the window refuses to close.</summary>
        bool _working;

        /// <summary>
        /// The last value sent to the bar; Progress compares against it to skip tiny changes.
        /// </summary>
        double _shown;

        public SetupWindow(bool update)
        {
            InitializeComponent();

            // Head needs its own assignment because the layout gave it the Display font.
            if (Pulse.Setup.Say.IsRussian) { FontFamily = new FontFamily("Bahnschrift, Segoe UI"); Head.FontFamily = FontFamily; }

            First.Click  += (_, __) => _first?.Invoke();
            Second.Click += (_, __) => _second?.Invoke();

            // Refuses every close, whether from the title button, Alt+F4 or code, while work is
            // running.
            Closing += (_, e) => e.Cancel = _working;

            if (Work.CanInstall)
            {
                // Only file and access errors are ignored here, so the first page still appears.
                try { Work.Recover(); }
                catch (Exception failed) when (failed is IOException or UnauthorizedAccessException) { }

                if (update) Update();
                else AskToInstall();
            }
            else AskToRemove();
        }

        /// <summary>
        /// A null button label or option hides that control. line shows an empty progress bar and
        /// disables the close button.
        /// </summary>
        void Say(string head, string body, string? first = null, Action? onFirst = null, string? second = null, Action? onSecond = null, string? option = null, bool on = false, bool line = false)
        {
            Headline(head);
            Body.Text       = body;
            First.Content   = first;  First.Visibility  = first  == null ? Visibility.Collapsed : Visibility.Visible; _first  = onFirst;
            Second.Content  = second; Second.Visibility = second == null ? Visibility.Collapsed : Visibility.Visible; _second = onSecond;

            OptionText.Text = option;
            Option.IsChecked = on;
            Option.Visibility = option == null ? Visibility.Collapsed : Visibility.Visible;

            Line.Visibility = line ? Visibility.Visible : Visibility.Collapsed;
            Bar.Width = 0;
            CloseButton.IsEnabled = !line;

            if (first != null) First.Focus();
        }

        /// <summary>
        /// Sets the headline; in Russian, each "Pulse" in it keeps the display font while the rest uses the window's.
        /// </summary>
        void Headline(string text)
        {
            Head.Text = text;
            if (!Pulse.Setup.Say.IsRussian || !text.Contains("Pulse")) return;

            // For "Удалить Pulse?" the split gives "Удалить " and "?", which become three runs
            // with only Pulse in the display font; empty pieces add no run.
            Head.Inlines.Clear();
            var parts = text.Split(new[] { "Pulse" }, StringSplitOptions.None);
            for (int i = 0; i < parts.Length; i++)
            {
                if (i > 0) Head.Inlines.Add(new Run { Text = "Pulse", FontFamily = (FontFamily)FindResource("Display") });

                if (parts[i].Length > 0) Head.Inlines.Add(new Run(parts[i]));
            }
        }

        /// <summary>
        /// Moves the progress bar to <paramref name="done"/> (0 to 1), skipping steps too small to see.
        /// </summary>
        void Progress(double done)
        {
            // Called from the worker thread, so the drawing is posted to the UI thread. From
            // 0.500, a value of 0.503 is skipped but 0.505 is drawn; 1 is always drawn so the bar
            // ends full.
            if (Math.Abs(done - _shown) < 0.004 && done < 1) return;
            _shown = done;
            Dispatcher.BeginInvoke(new Action(() => Bar.Width = Math.Max(0, Math.Min(1, done)) * Line.ActualWidth));
        }

        /// <summary>Runs <paramref name="work"/> in the background behind a progress page; on failure, shows why and offers to try again.</summary>
        async Task<bool> Do(string head, Action work, string failed, Action again)
        {
            _working = true;
            Say(Pulse.Setup.Say.T(head), "", line: true);
            // _working is cleared in finally, so the failure page can be closed.
            try { await Task.Run(work); return true; }
            catch (Exception error)
            {
                Work.Note(failed + ": " + error);
                if (error is SetupException) Work.DoNotCount();

                // Messages from SetupException, file and access errors are shown as they are; any
                // other message gets a general failure line in front.
                string body = error is SetupException or IOException or UnauthorizedAccessException
                    ? error.Message
                    : Pulse.Setup.Say.T("Something went wrong:") + " " + error.Message;
                Say(Pulse.Setup.Say.T(failed), body, Pulse.Setup.Say.T("Try again"), again, Pulse.Setup.Say.T("Close"), Close);
                return false;
            }
            finally { _working = false; }
        }

        /// <summary>Runs <paramref name="then"/> once Pulse is no longer running, offering to close it first.</summary>
        void WhenClosed(Action then, Action back)
        {
            var running = Work.Running();
            // Only the count is used, so the processes are disposed at once.
            running.ForEach(p => p.Dispose());
            if (running.Count == 0) { then(); return; }

            Say(Pulse.Setup.Say.T("Pulse is open"), Pulse.Setup.Say.T("It has to be closed first."),
                Pulse.Setup.Say.T("Close Pulse"), async () => {
                    // During the forced wait of up to 20 seconds, the page has no buttons and
                    // closing is refused; Try again repeats the whole check.
                    _working = true;
                    Say(Pulse.Setup.Say.T("Closing Pulse"), "");
                    bool closed;
                    try
                    {
                        closed = await Task.Run(() => Work.WaitForClosed(TimeSpan.FromSeconds(20), force: true));
                    }
                    finally { _working = false; }

                    if (closed) then();
                    else Say(Pulse.Setup.Say.T("Pulse is still open"),
                        Pulse.Setup.Say.T("It may be busy, or open for another user of this PC. Close it there, then try again."),
                        Pulse.Setup.Say.T("Try again"), () => WhenClosed(then, back), Pulse.Setup.Say.T("Back"), back);
                }, Pulse.Setup.Say.T("Back"), back);
        }

        /// <summary>
        /// Rounds to whole mebibytes, so 52,428,800 bytes gives 50 MB.
        /// </summary>
        static string Megabytes(long bytes) => Pulse.Setup.Say.F("{0} MB", Math.Round(bytes / 1048576.0));

        void AskToInstall()
        {
            // An update passes false for the shortcut. A fresh install reads the checkbox when
            // Install is clicked, before any wait for Pulse to close.
            if (Work.IsInstalled)
                Say(Pulse.Setup.Say.T("Update Pulse"), Pulse.Setup.Say.F("Puts version {0} in place. Your settings and the change log stay.", Work.Version),
                    Pulse.Setup.Say.T("Update"), () => WhenClosed(() => Install(false), AskToInstall));
            else
                Say(Pulse.Setup.Say.T("Install Pulse"), Pulse.Setup.Say.F("Version {0}, for Windows 10 and 11. It takes {1} and changes nothing on this PC until you tell it to.", Work.Version, Megabytes(Work.Size)),
                    Pulse.Setup.Say.T("Install"), () => { var desktop = Option.IsChecked == true; WhenClosed(() => Install(desktop), AskToInstall); },
                    option: Pulse.Setup.Say.T("Put a shortcut on the desktop"), on: true);
        }

        /// <summary>The update the app hands over: waits for it to close, installs, and opens it again.</summary>
        async void Update()
        {
            // If Pulse did not exit within 30 seconds, nothing was installed, but Do still returns
            // true, so closed is checked separately.
            bool closed = false;
            if (!await Do("Updating Pulse",
                () => { closed = Work.WaitForClosed(TimeSpan.FromSeconds(30), force: false);
                        if (closed) Work.Install(false, Progress); },
                "Pulse could not be updated", Update)) return;

            if (!closed) { WhenClosed(Update, Close); return; }

            Work.Note("Installed " + Work.Version + ".");
            Program.OpenPulse();
            Close();
        }

        async void Install(bool desktop)
        {
            // Read before installing, because afterward IsInstalled would be true for a fresh
            // install too.
            bool update = Work.IsInstalled;
            if (!await Do(update ? "Updating Pulse" : "Installing Pulse",
                () => Work.Install(desktop, Progress),
                update ? "Pulse could not be updated" : "Pulse could not be installed", () => AskToInstall()))
                return;

            Work.Note("Installed " + Work.Version + ".");

            Say(Pulse.Setup.Say.T(update ? "Pulse is up to date" : "Pulse is installed"),
                Pulse.Setup.Say.T("It is in the Start menu. From now on it updates itself; Settings has the switch."),
                Pulse.Setup.Say.T("Open Pulse"), () => { Program.OpenPulse(); Close(); },
                Pulse.Setup.Say.T("Close"), Close);
        }

        /// <summary>
        /// Asks before removing; while changes Pulse made are still on, offers to open Pulse to revert them instead.
        /// </summary>
        void AskToRemove()
        {
            // One held change gets its own sentence, and other counts use F's plural forms. When
            // changes are held, the second button opens Pulse instead of keeping it; the data
            // checkbox starts unchecked.
            int held = Work.HeldChanges();
            string explain = held == 1
                ? Pulse.Setup.Say.T("1 change Pulse made to Windows is still on, and stays on without it. To take it back, open Pulse and revert it in the change log first.")
                : Pulse.Setup.Say.F("{0} changes Pulse made to Windows are still on, and stay on without it. To take them back, open Pulse and revert them in the change log first.", held);
            Say(Pulse.Setup.Say.T("Remove Pulse?"), held > 0 ? explain : Pulse.Setup.Say.T("Pulse holds no changes on this PC, so nothing is left behind."),
                Pulse.Setup.Say.T("Remove"), () => { bool data = Option.IsChecked == true; WhenClosed(() => Remove(data), AskToRemove); },
                Pulse.Setup.Say.T(held > 0 ? "Open Pulse" : "Keep it"), held > 0 ? () => { Program.OpenPulse(); Close(); } : Close,
                Pulse.Setup.Say.T("Also delete its settings, sign-in and change log"));
        }

        async void Remove(bool data)
        {
            if (!await Do("Removing Pulse",
                () => Work.Uninstall(data, Progress),
                "Pulse could not be removed", () => AskToRemove()))
                return;

            // Runs only after a successful removal, and RemoveMyself waits until the window has
            // closed.
            Closed += (_, __) => Work.RemoveMyself();
            Say(Pulse.Setup.Say.T("Pulse is removed"), Pulse.Setup.Say.T(data ? "Its settings and the change log are gone too." : "Its settings and the change log stay, in case you come back."),
                Pulse.Setup.Say.T("Close"), Close);
        }

        void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        void OnClose(object sender, RoutedEventArgs e)    => Close();
    }
}
