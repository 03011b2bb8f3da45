/*
 * Backs the Settings page by reading Host.Settings, Host.Account, Host.License and the engine
 * journal. Every setter writes its setting, saves it at once, and raises change notifications for
 * the text properties that depend on it. Window-frame properties are recomputed from WindowGlass,
 * the Windows build, high contrast and whether the visual-effects tweak is held. They are
 * re-raised when the app is activated or high contrast changes, but only while this page is
 * selected. Other view models call NotifyAccount and NotifyPlan when sign-in or licensing changes,
 * and OnShown refreshes every binding each time the page appears.
 */
using Pulse.Core;
using Pulse.Core.Accounts;
using Pulse.Core.Engine;

namespace Pulse.App;

/// <summary>One row on the Settings screen: something Pro unlocks that lives on another page.</summary>
public sealed record SettingsProItem(string Name, string Kind, string Description);

/// <summary>Pulse's own settings, saved at once and remembered next time.</summary>
public sealed class SettingsViewModel : PageViewModel
{
    /// <summary>
    /// Engine id of the optimization whose active journal entry means Pulse itself has turned
    /// Windows transparency off.
    /// </summary>
    private const string VisualEffectsId = "sys.visualfx";

    /// <summary>
    /// Captured once, when the page model is built. GlassNeedsRestart compares the live value with
    /// it, because the frame only follows the next time Pulse starts.
    /// </summary>
    private readonly bool _glassAtStart = WindowGlass.IsAvailable;

    /// <summary>
    /// The empty key means following Windows. The Language getter falls back to this first entry
    /// when the stored key matches none.
    /// </summary>
    public IReadOnlyList<TabViewModel> Languages { get; } =
    [
        new("", L.T("Like Windows")),
        new("en", "English"),
        new("ru", "Русский"),
    ];

    public SettingsViewModel(MainViewModel main) : base(main)
    {
        // Built once at construction: a fixed Games entry, then every Pro optimization and every
        // Pro preset in catalog order. A plan change does not rebuild this list; only ProTitle,
        // ProState and ProNote change their wording.
        ProItems =
        [
            new(L.T("Settings for each game"), L.T("Screen"), L.T("The Games screen: graphics card, processor priority and fullscreen mode, game by game.")),
            ..Host.Optimizations.Where(t => t.IsPro).Select(t => new SettingsProItem(L.T(t.Name), L.T("Optimization"), L.T(t.Description))),
            ..Host.Presets.Where(p => p.IsPro).Select(p => new SettingsProItem(L.T(p.Name), L.T("Preset"), L.T(p.Description))),
        ];
        // Applies the saved animation choice to the global Motion switch as soon as this model
        // exists, not only when the toggle is flipped.
        Motion.Enabled = Host.Settings.Animations;

        // Returning to the app rereads the Windows-driven frame state, since transparency may have
        // changed elsewhere meanwhile. The pattern skips subscribing when no WPF application is
        // running.
        if (System.Windows.Application.Current is { } app)
            app.Activated += (_, _) => RereadWindows();
        System.Windows.SystemParameters.StaticPropertyChanged += (_, e) =>
        {
            // StaticPropertyChanged fires for every SystemParameters property, and only high
            // contrast feeds the glass properties.
            if (e.PropertyName == nameof(System.Windows.SystemParameters.HighContrast)) RereadWindows();
        };
    }

    public override string Title => L.T("Settings");

    public override string IconKey => "Icon.Settings";

    public override void OnShown()
    {
        base.OnShown();
        // An empty property name tells WPF that every property changed, so account, plan and
        // held-change values are all reread each time the page shows.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>Windows decides every one of these, and the windows follow.</summary>
    private void RereadWindows()
    {
        // Skips the work while another page is showing, because OnShown refreshes everything on
        // return.
        if (!ReferenceEquals(Main.Selected, this)) return;

        foreach (var name in
            new[] { nameof(GlassAvailable), nameof(GlassState), nameof(GlassText), nameof(GlassWhere),
                nameof(GlassByPulse), nameof(GlassNeedsRestart) })
        {
            OnPropertyChanged(name);
        }
    }

    public bool HasAccount => Host.Account.Email is not null;

    public string AccountText => Host.Account.Email ?? L.T("No account");

    public string AccountDetail => L.T(HasAccount
        ? "You are signed in to Pulse on this PC."
        : "You are using Pulse without an account.");

    public string AccountLabel => L.T(HasAccount ? "Sign out" : "Sign in");

    private RelayCommand? _accountCommand;
    /// <summary>
    /// The same button signs out when signed in and opens the welcome flow otherwise; AccountLabel
    /// supplies the matching word.
    /// </summary>
    public RelayCommand AccountCommand => _accountCommand ??= new(() =>
    {
        if (HasAccount) Main.Welcome.SignOut();
        else Main.Welcome.Open();
    });

    private RelayCommand? _manageCommand;
    public RelayCommand ManageCommand => _manageCommand ??= new(() =>
    {
        // A failure is only logged, so the command never throws into the UI.
        try { Browser.Open(PulseServer.Page(Host.Account.Server, "account").AbsoluteUri); }
        catch (Exception ex) { Log.Warn("Opening the account page failed.", ex); }
    });

    public void NotifyAccount()
    {
        // Raises every property derived from HasAccount, including InviteLabel, which switches
        // between copying a link and signing in.
        foreach (var name in new[] { nameof(HasAccount), nameof(InviteLabel), nameof(AccountText), nameof(AccountDetail), nameof(AccountLabel) }) OnPropertyChanged(name);
    }

    public string InviteLabel => L.T(HasAccount ? "Copy my link" : "Sign in");

    private RelayCommand? _inviteCommand;
    /// <summary>
    /// Without an account this behaves like Sign in. A null link from Invite shows the connection
    /// error and copies nothing.
    /// </summary>
    public RelayCommand InviteCommand => _inviteCommand ??= new(async () =>
    {
        if (!HasAccount) { Main.Welcome.Open(); return; }

        var link = await Host.Account.Invite();
        if (link is null)
        {
            Dialogs.Error(L.T("There is no link just now"), L.T("Pulse could not reach its server. Check your connection and try again."));
            return;
        }

        // The copy runs as a callback inside ToClipboard, and the confirmation appears only when
        // that call reports success.
        if (ShareDialog.ToClipboard(() => System.Windows.Clipboard.SetText(link.Url)))
            Dialogs.Info(L.T("The link is copied"), L.T("Send it to a friend."));
    });

    private RelayCommand? _discordCommand;
    public RelayCommand DiscordCommand => _discordCommand ??= new(() =>
    {
        // Resolves the relative "discord" against the server base URI, so under standard Uri rules
        // a base without a trailing slash loses its last segment.
        try { Browser.Open(new Uri(Host.Account.Server, "discord").AbsoluteUri); }
        catch (Exception ex) { Log.Warn("Opening Discord failed.", ex); }
    });

    public TabViewModel? Language
    {
        // An unknown or missing key shows "Like Windows", so the picker is never empty.
        get => Languages.FirstOrDefault(l => l.Key == Host.Settings.Language) ?? Languages[0];
        set
        {
            // A null selection is ignored, so the stored language is not wiped.
            if (value is null) return;
            Host.Settings.Language = value.Key;
            Host.SaveSettings();
            OnPropertyChanged(nameof(Language));
            // Saving does not switch the running language; LanguageNeedsRestart compares the pick
            // with the language in use.
            OnPropertyChanged(nameof(LanguageNeedsRestart));
        }
    }

    /// <summary>Whether the picked language differs from the one in use, which takes a restart.</summary>
    public bool LanguageNeedsRestart => L.Pick(Host.Settings.Language, System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName) != L.Language;

    private RelayCommand? _restartCommand;
    public RelayCommand RestartCommand => _restartCommand ??= new(() =>
    {
        try
        {
            // Relaunches the same executable with "--again". If Start throws, Shutdown is never
            // reached and the error dialog shows instead.
            var start = new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!, "--again")
            {
                UseShellExecute = false,
            };
            // Dispose only releases this process's handle to the child. The null-conditional
            // covers Start returning no process object.
            System.Diagnostics.Process.Start(start)?.Dispose();
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            Log.Error("Pulse could not start itself again.", ex);
            Dialogs.Error(L.T("Pulse could not start itself again"), ex.Message);
        }
    });

    /// <summary>
    /// Shared wording for the On/Off state shown beside each toggle.
    /// </summary>
    private static string OnOff(bool on) => L.T(on ? "On" : "Off");

    public bool CreateRestorePoint
    {
        get => Host.Settings.CreateRestorePoint;
        set
        {
            Host.Settings.CreateRestorePoint = value;
            Host.SaveSettings();
            OnPropertyChanged(nameof(CreateRestorePoint));
            OnPropertyChanged(nameof(RestorePointState));
            // The Optimize page also reflects the restore-point choice, so it is told to refresh.
            Main.Optimize.NotifyRestorePoint();
        }
    }

    public string RestorePointState => OnOff(CreateRestorePoint);

    /// <summary>
    /// True when the journal holds an active tweak entry for the visual-effects id.
    /// </summary>
    private bool VisualEffectsHeld => Host.Engine.Journal.ActiveFor("tweak", VisualEffectsId) is not null;

    private string VisualEffectsName => L.T(VisualEffectsEnglish);

    /// <summary>
    /// When the engine has no such optimization, a fixed English name is used, and it still passes
    /// through L.T for translation.
    /// </summary>
    private string VisualEffectsEnglish => Host.Engine.Find(VisualEffectsId)?.Name ?? "Reduce animations and transparency";

    /// <summary>
    /// A build gate that is checked before the contrast theme and transparency state.
    /// </summary>
    private static bool GlassSupported => Environment.OSVersion.Version.Build >= 22621;

    /// <summary>What belongs to Pulse regardless of Windows's setting, because it is Pulse's own appearance rather than Windows's.</summary>
    private static string GlassInside => L.T("Floating bars, toasts and the blur behind a dialog are Pulse's own glass and stay on.");

    public bool GlassAvailable => WindowGlass.IsAvailable;

    public string GlassState => L.T(GlassAvailable ? "See-through" : "Solid");

    public string GlassText
    {
        get
        {
            // The checks run in order: available, then unsupported build, then contrast theme,
            // then transparency off. For example, an older build with a contrast theme on reports
            // only the unsupported build.
            var why = GlassAvailable
                ? L.T("Windows shows the desktop through the window frame, blurred.")
                : !GlassSupported
                    ? L.T("This version of Windows cannot make the window frame see-through, so it is solid.")
                    : System.Windows.SystemParameters.HighContrast
                        ? L.T("A contrast theme is on in Windows, so the window frame is solid.")
                        : L.T("Transparency effects are off in Windows, so the window frame is solid.");
            return why + " " + GlassInside;
        }
    }

    /// <summary>
    /// Pulse is named as the cause only when nothing else explains the solid frame: a supported
    /// build, no contrast theme, and the visual-effects tweak held.
    /// </summary>
    public bool GlassByPulse => !GlassAvailable && GlassSupported && !System.Windows.SystemParameters.HighContrast && VisualEffectsHeld;

    /// <summary>
    /// True whether the frame became available or unavailable since start.
    /// </summary>
    public bool GlassNeedsRestart => GlassAvailable != _glassAtStart;

    public string GlassWhere
    {
        get
        {
            // The restart note outranks every other reason. The remaining checks follow
            // GlassText's order, with the Pulse-held case added before the plain Windows setting.
            if (GlassNeedsRestart)
            {
                return L.T("Windows changed this while Pulse was open. The frame follows the next time Pulse starts.");
            }
            if (!GlassSupported)
            {
                return L.T("A see-through frame needs Windows 11, version 22H2 or later.");
            }
            if (System.Windows.SystemParameters.HighContrast)
            {
                return L.T("Windows Settings, Accessibility, Contrast themes.");
            }
            if (GlassByPulse)
            {
                return L.F($"Set by Pulse: “{VisualEffectsName}” is applied. Revert it from the change log to get the see-through frame back.");
            }

            return L.T(GlassAvailable ? "Follows Windows Settings, Personalization, Colors, Transparency effects." : "Turn it on in Windows Settings, Personalization, Colors, Transparency effects.");
        }
    }

    public bool MotionEnabled
    {
        get => Host.Settings.Animations;
        set
        {
            Host.Settings.Animations = value;
            Host.SaveSettings();
            // Motion updates live, so animations stop or resume without a restart, unlike the
            // language.
            Motion.Enabled = value;
            foreach (var name in new[] { nameof(MotionEnabled), nameof(MotionState), nameof(MotionText) }) OnPropertyChanged(name);
        }
    }

    public string MotionState => OnOff(MotionEnabled);

    public string MotionText => L.T(MotionEnabled ? "Things move to show what changed, and only then." : "Every change in this window is instant.");

    public bool DeveloperPro
    {
        get => Host.Settings.DeveloperPro;
        set
        {
            Host.Settings.DeveloperPro = value;
            Host.SaveSettings();
            OnPropertyChanged(nameof(DeveloperPro));
            OnPropertyChanged(nameof(DeveloperState));
            // Lets the main view model re-evaluate licensing, so plan-dependent pages follow the
            // developer switch.
            Main.LicenseChanged();
        }
    }

    // --- Pro -----------------------------------------------------------------------------

    public void NotifyPlan()
    {
        // Raises every plan-derived property after the license or the account plan changes.
        foreach (var name in new[] { nameof(IsPro), nameof(PlanText), nameof(PlanDetail), nameof(PlanNote), nameof(HasPlanNote), nameof(UnlockedText), nameof(ProTitle), nameof(ProState), nameof(ProNote) }) OnPropertyChanged(name);
    }

    public string DeveloperState => OnOff(DeveloperPro);

    public bool ShowDeveloper => false;

    /// <summary>Which plan is in effect.</summary>
    public bool IsPro => Host.License.IsPro;

    /// <summary>The current plan as one line of text.</summary>
    public string PlanText => IsPro ? "Pulse Pro" : L.T("Free plan");

    /// <summary>Every optimization Pulse has.</summary>
    private int TotalOptimizations => Host.Optimizations.Count;

    /// <summary>The optimizations in the free plan.</summary>
    private int FreeOptimizations => Host.Optimizations.Count(t => !t.IsPro);

    /// <summary>What is locked on the free plan and would be unlocked by Pro.</summary>
    public string PlanDetail
    {
        get
        {
            // The Pro preset names are gathered before the IsPro check, although only the
            // free-plan text uses them.
            var locked = Host.Presets.Where(p => p.IsPro).Select(p => L.T(p.Name)).ToList();
            if (IsPro) return L.F($"Everything is unlocked: all {TotalOptimizations} optimizations and every preset.");

            // Names are joined with the translated " and ", so presets A, B and C read "A and B
            // and C".
            var names = string.Join(L.T(" and "), locked);
            // With no Pro presets, the sentence drops its "except" clause.
            if (locked.Count <= 0) return L.T("Monitoring, diagnosis, startup apps, cleanup and the change log are complete on this plan, and so is every preset.");
            return L.F($"Monitoring, diagnosis, startup apps, cleanup and the change log are complete on this plan, and so is every preset except {names}.");
        }
    }

    /// <summary>Why Pro is unlocked on a plan the account holder does not have, or <c>""</c> when there is nothing to say.</summary>
    public string PlanNote
    {
        get
        {
            // When the license says Pro but the account does not, the note credits the developer
            // switch.
            if (IsPro && !Host.Account.IsPro) return L.T("Unlocked by the developer switch below, not by your account.");

            // Returns an empty string when there is nothing to say, which HasPlanNote detects by
            // length.
            return IsPro || !Host.Account.IsProUnconfirmed
                ? ""
                : L.T("Pulse has to confirm your Pro plan. Connect to the internet and start Pulse again.");
        }
    }

    /// <summary>Whether <see cref="PlanNote"/> has anything to say.</summary>
    public bool HasPlanNote => PlanNote.Length > 0;

    /// <summary>The optimizations unlocked on this PC, as "N of M".</summary>
    public string UnlockedText => L.F($"{(IsPro ? TotalOptimizations : FreeOptimizations)} of {TotalOptimizations}");

    public IReadOnlyList<SettingsProItem> ProItems { get; }

    /// <summary>Whether there is anything for <see cref="ProItems"/> at all, for hiding the group header.</summary>
    public bool HasProItems => ProItems.Count > 0;

    /// <summary>For the group header: Pro unlocks these on the purchased plan. On the free plan the same words read better as what Pro adds.</summary>
    public string ProTitle => L.T(IsPro ? "Included in Pro" : "Pro adds");

    /// <summary>A word that says at once if everything is unlocked, the same on both lists.</summary>
    public string ProState => L.T(IsPro ? "Unlocked" : "Locked");

    public string ProNote
    {
        get
        {
            if (IsPro) return L.T("Find them on the Games and Optimize screens, marked Pro.");

            // An unconfirmed Pro account gets the confirmation wording; any other free plan gets
            // the not-on-sale wording.
            return L.T(Host.Account.IsProUnconfirmed
                ? "They unlock again once your plan is confirmed."
                : "Pro is not on sale yet, so these stay locked for now. They are listed on the Optimize screen with what they do.");
        }
    }

    /// <summary>
    /// These commands need no instance state, so static lambdas in initializers are enough.
    /// </summary>
    public RelayCommand OpenDataFolderCommand { get; } = new(() => OpenFolder(PulsePaths.DataDir));

    public RelayCommand OpenLogsCommand { get; } = new(() => OpenFolder(PulsePaths.LogDir));

    public UpdateViewModel Update => Main.Update;

    public string DataFolder => PulsePaths.DataDir;

    public string Version => WhatIsNew.Version;

    private RelayCommand? _newsCommand;
    public RelayCommand NewsCommand => _newsCommand ??= new(() => WhatIsNew.Show(Dialogs));

    /// <summary>Whether there are notes at all, for showing the button.</summary>
    public bool HasNews => WhatIsNew.Notes.Count > 0;
    /// <summary>
    /// An empty version hides the version line, and VersionText then returns an empty string.
    /// </summary>
    public bool HasVersion => Version.Length > 0;

    public string VersionText => HasVersion ? L.F($"Version {Version}") : "";

    /// <summary>How many change sets Pulse is holding on this PC.</summary>
    public int HeldCount => Host.Engine.Journal.All.Count(c => c.IsActive);

    public bool HoldsChanges => HeldCount > 0;

    /// <summary>The held-changes sentence cut around the count, so the count can be styled on its own.</summary>
    private (string Before, string Text, string After) Held
    {
        get
        {
            // The count is read once, so the sentence and its styled part use the same number.
            var count = HeldCount;
            if (count == 0) return (L.T("Holding nothing on this PC."), "", "");

            var changes = count == 1 ? L.T("1 change") : L.F($"{count} changes");
            var sentence = L.F($"Holding {changes} on this PC.");
            // Locates the count phrase inside the translated sentence, so "Holding 3 changes on
            // this PC." splits into "Holding ", "3 changes" and " on this PC.". If a translation
            // rewords the phrase so it is not found, the whole sentence goes into Before and the
            // styled part stays empty.
            var at = sentence.IndexOf(changes, StringComparison.Ordinal);
            return at >= 0
                ? (sentence[..at], changes, sentence[(at + changes.Length)..])
                : (sentence, "", "");
        }
    }

    /// <summary>
    /// Each of these three properties recomputes Held, so the journal is counted once per binding.
    /// </summary>
    public string HeldBefore => Held.Before;

    public string HeldText => Held.Text;

    public string HeldAfter => Held.After;

    private static void OpenFolder(string path)
    {
        try
        {
            // Creates the folder first so opening works on a fresh install; CreateDirectory leaves
            // an existing folder as it is.
            System.IO.Directory.CreateDirectory(path);
            Browser.Open(path);
        }
        catch (Exception ex)
        {
            Log.Warn("Opening a folder failed.", ex);
        }
    }
}
