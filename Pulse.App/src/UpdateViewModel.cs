/*
 * Runs Pulse's self-update. Start decides once whether this copy may update itself, then waits and
 * looks on a fixed interval while Automatic is on. Look asks the updater to fetch a newer release,
 * keeps the result in _ready, and reports progress and outcome through Text. The single Command
 * looks when nothing is ready and installs when something is. InstallNow restarts into the update
 * on request, while InstallOnExit starts it quietly as Pulse closes. Notify refreshes every bound
 * property and the command state after each change to these flags.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Pulse.Core;
using Pulse.Core.Accounts;
using Pulse.Core.Updates;

namespace Pulse.App;

/// <summary>
/// Looking for a new Pulse, and putting one in when there is one.
///
/// The same manifest and the same key check on every route, so only an update signed with
/// the matching private key can be put on a machine.
/// </summary>
public sealed class UpdateViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    private readonly Updater _updater;

    /// <summary>
    /// Whatever asks this Pulse to stop. Handed to <see cref="Start"/>, and used to cancel a
    /// download that is under way.
    /// </summary>
    private CancellationToken _closing;

    /// <summary>
    /// The new version, downloaded and checked, waiting for somebody to say go.
    ///
    /// <para>Kept rather than built and thrown away, because the download is most of what takes
    /// the time. It is cleared when the installer could not be started, so the button never
    /// offers an installer that has gone.</para>
    /// </summary>
    private ReadyUpdate? _ready;

    /// <summary>
    /// True while a look runs; it stops a second look from starting and disables the Command.
    /// </summary>
    private bool _working;
    private bool _canUpdate;
    /// <summary>
    /// Set once the ready message has been shown, so later automatic looks in the same run stay
    /// quiet.
    /// </summary>
    private bool _told;
    /// <summary>
    /// Set by WindowsIsEnding; once set, InstallOnExit does nothing.
    /// </summary>
    private bool _ending;
    /// <summary>
    /// Set from what Install returned in InstallNow, so InstallOnExit does not start a second
    /// installer.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Whether the updater has given up on the ready release; both Text and the ready message read
    /// it.
    /// </summary>
    private bool _givenUp;
    /// <summary>
    /// Download fraction from 0 to 1. Zero means no progress yet, which Text shows as still
    /// looking.
    /// </summary>
    private double _progress;
    /// <summary>
    /// The result of the last look in words; it is cleared at the start of each look.
    /// </summary>
    private string _text = "";

    public UpdateViewModel(MainViewModel main)
    {
        _main = main;

        // When the assembly carries no version, 0.0.0 is passed as the running version.
        _updater = new Updater(
            PulseServer.Current,
            Path.Combine(PulsePaths.DataDir, "update"),
            typeof(UpdateViewModel).Assembly.GetName().Version ?? new Version(0, 0, 0),
            null,
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEXpJjwoxzWnD5p1KMKAj9jq6kQoxM9Gxb9QxthAv6/pt5m6OvZy3DORomHa3rbxQWKtFAHkwSXnFoS4CBbFiwhQ==");

        // One button does both jobs: it installs once a release is ready and looks otherwise, and
        // it is disabled while a look runs.
        Command = new RelayCommand(
            () => { if (_ready is not null) InstallNow(); else _ = Look(asked: true); },
            () => !_working);
    }

    public RelayCommand Command { get; }

    /// <summary>Whether this copy of Pulse can update itself: it is an installed one.</summary>
    public bool CanUpdate => _canUpdate;

    /// <summary>Whether there is a new version that has already been downloaded, so the button means what it says.</summary>
    public bool IsReady => _ready is not null;

    public string Label => L.T(IsReady ? "Update now" : "Check now");

    /// <summary>
    /// Whether Pulse looks for new versions on its own and installs them when it closes.
    /// Turning it on looks straight away, because somebody who has just turned a switch on is
    /// waiting to see it do something.
    /// </summary>
    public bool Automatic
    {
        get => _main.Host.Settings.AutoUpdate;
        set
        {
            // The setting is changed in memory first, so it stays changed for this run even when
            // saving it fails.
            _main.Host.Settings.AutoUpdate = value;
            try
            {
                _main.Host.SaveSettings();
            }
            catch (Exception ex)
            {
                Log.Warn("Settings could not be saved.", ex);
            }

            Notify();
            // Only turning the setting on starts a look; turning it off does not cancel a look
            // already running.
            if (value) _ = Look(asked: false);
        }
    }

    public string AutomaticState => L.T(Automatic ? "On" : "Off");

    /// <summary>Whether a ready update goes in as Pulse closes: Automatic is on, and Pulse has the rights the quiet setup inherits.</summary>
    private bool InstallsOnExit => Automatic && Environment.IsPrivilegedProcess;

    public string Text
    {
        get
        {
            // Checked in order: not updatable, busy, ready, last result, then the default wording
            // for the setting. A progress of 0.42 reads "Downloading the new version, 42%."
            if (!_canUpdate) return L.T("This copy of Pulse is not installed, so it does not update itself.");
            if (_working) return _progress > 0 ? L.F("Downloading the new version, {0:0%}.", _progress) : L.T("Looking for a new version.");
            if (IsReady)
            {
                return InstallsOnExit && !_givenUp
                    ? L.F("Pulse {0} is ready. It installs by itself when you close Pulse.", _ready!.Release.Version)
                    : L.F("Pulse {0} is ready. Press Update now to install it.", _ready!.Release.Version);
            }

            if (_text.Length > 0) return _text;
            return L.T(Automatic ? "Pulse downloads new versions and installs them when you close it."
                                 : "Pulse only looks for a new version when you ask.");
        }
    }

    /// <summary>
    /// Looks on a timer, rather than once at the start.
    ///
    /// <para>Somebody can have Pulse open for days, and a look only at startup would mean that
    /// nothing new ever arrives for them. Every six hours is often enough to see a new version
    /// soon after it ships.</para>
    /// </summary>
    public async void Start(CancellationToken closing)
    {
        // Kept so that Look passes the same token to Fetch.
        _closing = closing;

        // Only an installed copy updates itself; Update now asks for the rights through the consent
        // prompt, and the quiet install on exit needs them already (see InstallOnExit).
        _canUpdate = Installed.IsThisCopy();
        // _canUpdate is only set here, so before Start runs it is false, and Look and
        // InstallOnExit do nothing.
        Notify();
        if (!_canUpdate)
        {
            return;
        }

        try
        {
            // Not at startup, so the first look does not compete with everything else Pulse
            // does while its window comes up.
            await Task.Delay(First, closing);

            while (true)
            {
                // The setting is re-read, so turning Automatic updates off stops the next look
                // rather than being heard at the next start.
                if (Automatic)
                {
                    // Look returns at once if a look is already running.
                    await Look(asked: false);
                }

                // Cancelling the token during either delay throws OperationCanceledException,
                // which ends the loop quietly.
                await Task.Delay(Every, closing);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Looks for a new version and downloads it when there is one.
    /// </summary>
    /// <remarks>
    /// This never installs anything: that is done by <see cref="InstallNow"/> when somebody asks,
    /// or by <see cref="InstallOnExit"/> when Pulse closes.
    /// </remarks>
    private async Task Look(bool asked)
    {
        // Also returns when a look started by the button or the Automatic switch is already
        // running.
        if (_working || !_canUpdate) return;

        _working = true;
        _progress = 0;
        _text = "";
        Notify();

        try
        {
            // Progress reports go through Main.Dispatch, and the _working check drops any that
            // arrive after the look has ended. Starting from 0, a report of 0.004 is ignored and
            // 0.012 moves _progress to 0.012; the next report must reach 0.022.
            ReadyUpdate? found = await _updater.Fetch(p => _main.Dispatch(() =>
            {
                // The percentage on somebody's screen only moves by whole percents, so smaller
                // steps are not worth a message each.
                if (_working && p >= _progress + 0.01) { _progress = p; OnPropertyChanged(nameof(Text)); }
            }), _closing);

            // A look that finds nothing clears a release that was ready before.
            _ready = found;

            // Which of the page's words to use is the same question Install asks, so neither can
            // disagree about whether this update was one Pulse already gave up on.
            _givenUp = found is not null && _updater.HasGivenUp(found);

            if (found is null)
            {
                _text = L.F("Pulse {0} is the newest version.", _updater.Current);
            }
            else if (!_told && !asked && InstallsOnExit && !_givenUp)
            {
                // The ready message appears only for an automatic look, when the update installs on
                // exit and was not given up on, and only once per run.
                _told = true;
                _main.Dialogs.Info(L.F("Pulse {0} is ready", found.Release.Version),
                                   L.T("It installs when you close Pulse."));
            }
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Failures are always logged, but only a look someone asked for changes Text; an
            // automatic look fails without a message.
            Log.Warn("Looking for a new version failed.", ex);
            if (asked)
            {
                // An InvalidDataException selects the failed-check wording; every other failure is
                // described as not reaching the server.
                _text = L.T(ex is InvalidDataException
                    ? "The new version did not pass Pulse's check, so it was not installed."
                    : "Pulse could not reach its server. Try again later.");
            }
        }
        finally
        {
            // Always reset, so the Command is enabled again after success, failure or
            // cancellation.
            _working = false;
            Notify();
        }
    }

    /// <summary>Restarts into the new version, when there is one ready, and somebody asked for it now.</summary>
    private void InstallNow()
    {
        if (_ready is null) return;

        // A page still working is a reason not to stop Pulse.
        if (_main.Pages.Any(p => p.IsBusy))
        {
            // Nothing is installed and nothing is cleared, so pressing the button again later
            // still installs.
            _main.Dialogs.Info(L.T("One moment"), L.T("Pulse is still working on something. Update when it is done."));
            return;
        }

        try
        {
            // Somebody pressed this button, which is consent to a UAC prompt.
            _started = _updater.Install(_ready, relaunch: true, consent: true);
            // Pulse closes only once the installer started, and _started keeps that result for
            // InstallOnExit.
            if (_started) Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            Log.Error("The update could not be started.", ex);
            _ready = null; // the installer has gone, so the button must not look like there is one
            Notify();
            _main.Dialogs.Error(L.T("The update could not be started"), ex.Message);
        }
    }

    /// <summary>
    /// Called when Windows is ending the session, so that nothing is installed on the way out
    /// (see <see cref="InstallOnExit"/>).
    /// </summary>
    public void WindowsIsEnding() => _ending = true;

    /// <summary>
    /// Puts in an update that was waiting when Pulse is closing by itself, rather than by somebody
    /// choosing to update.
    ///
    /// <para>Somebody who did not ask for an update is not asked to press a button for one, so
    /// the updater is started here with no relaunch and no messages.</para>
    /// </summary>
    public void InstallOnExit()
    {
        // Nothing is installed on exit if an install was already started, Windows is ending the
        // session, this copy cannot update itself, Automatic is off, or Pulse lacks the rights the
        // quiet setup inherits.
        if (_ready is null || _started || _ending || !_canUpdate || !InstallsOnExit) return;
        // If a setup is already running, the exit install is skipped.
        if (Updater.SetupIsRunning())
        {
            return;
        }

        try
        {
            // Started with no relaunch and no consent flag; a false return is only logged.
            if (!_updater.Install(_ready, relaunch: false))
            {
                // It has failed before, so it is not run again.
                Log.Warn($"Pulse {_ready.Release.Version} failed to install before, so it was left alone.");
            }
        }
        catch (Exception ex)
        {
            // A failure here is logged and not shown.
            Log.Error("The update could not be started.", ex);
        }
    }

    private void Notify()
    {
        // An empty property name tells bindings that every property changed, and
        // InvalidateRequerySuggested makes WPF re-ask the commands' CanExecute, which reads
        // _working.
        OnPropertyChanged(string.Empty);
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// The first look comes 15 seconds after Start. Later looks are 6 hours apart, counted from
    /// when the previous look ended.
    /// </summary>
    private static readonly TimeSpan First = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan Every = TimeSpan.FromHours(6);
}
