/*
 * Turns each recorded undo step into a short fact for a list row and a fuller detail (what, where,
 * what it was, what undoing does), and turns change titles and timestamps into the app's language.
 * Describe picks the wording by the step's type and, for registry steps, by the change kind, so a
 * StartupApproved value reads as an on/off switch rather than raw bytes. Key gives steps on the
 * same registry value, service, plan setting or display one shared lower-case key, and a partial
 * registry step shares its key with a whole one. Every text goes through L.T or L.F, and Russian
 * titles are matched as whole phrases before their names are translated.
 */
using System;
using Pulse.Core;
using Pulse.Core.Engine;
using Pulse.Core.Games;
using Pulse.Core.Platform;

namespace Pulse.App
{
    /// <summary>
    /// One row of a change, reduced to what is worth reading. A step with nothing to show can be
    /// marked quiet.
    /// </summary>
    public sealed record ChangeFact(string Name, string Was, bool IsQuiet = false)
    {
        /// <summary>
        /// Adds the trailing space only when there is a name, so a row with an empty Name starts
        /// straight with Was.
        /// </summary>
        public string NameText => Name.Length > 0 ? Name + " " : "";
    }

    /// <summary>One step of a change in readable words, here and in the description of it.</summary>
    public sealed record ChangeDetail(string What, string Where, string Was, string Undo);

    // One line of readable text for each kind of change.
    internal static class ChangeWords
    {
        /// <summary>
        /// Text values longer than this are cut to 44 characters, trimmed and given "...", so a
        /// 50-character path shows its first 44 characters only.
        /// </summary>
        private const int MaxText = 44;

        // What a step touches, as a key that two steps on the same thing share.
        public static string Key(UndoStep step) => step switch
        {
            RegistryUndo r => $"reg:{r.Hive}\\{r.Key}\\{r.Name}".ToLowerInvariant(),
            RegistryPartUndo p => $"reg:{p.Hive}\\{p.Key}\\{p.Name}".ToLowerInvariant(),
            ServiceUndo s => ("svc:" + s.Service).ToLowerInvariant(),
            ActiveSchemeUndo => "plan",
            CreatedSchemeUndo c => "new:" + c.Created,
            PowerValueUndo v => $"pv:{v.Scheme}:{v.Subgroup}:{v.Setting}",
            HibernateUndo => "hibernate",
            RefreshRateUndo z => "hz:" + z.DeviceName.ToLowerInvariant(),
            _ => step.ToString() ?? "",
        };

        // Two readable lines about a step: what was there, and where to find it. A bare
        // "HKEY_CURRENT_USER\..." path tells a user nothing; a name (or the word Default) is what
        // they can recognise.
        public static (ChangeFact Fact, ChangeDetail Detail) Describe(UndoStep step, string kind)
        {
            switch (step)
            {
                // A partial registry step is rebuilt as a whole RegistryUndo with the same hive,
                // key, name and previous value, so both kinds read the same; the recursion goes
                // one level only.
                case RegistryPartUndo p:
                    return Describe(new RegistryUndo(p.Hive, p.Key, p.Name, p.Previous), kind);
                case RegistryUndo r:
                {
                    // An empty value name is the key's default value; a name holding ":\" is a
                    // file path, so "C:\Tools\app.exe" shows as "app.exe".
                    string name = r.Name.Length == 0 ? L.T("(Default)")
                        : r.Name.Contains(":\\") ? System.IO.Path.GetFileName(r.Name) : r.Name;
                    // Any hive other than CurrentUser is written as HKEY_LOCAL_MACHINE.
                    string path = (r.Hive == RegHive.CurrentUser ? "HKEY_CURRENT_USER\\" : "HKEY_LOCAL_MACHINE\\") + r.Key;
                    // A null Previous means the value did not exist before the change, so undoing
                    // it removes the value instead of restoring one.
                    string undo = r.Previous is null ? L.T("Revert deletes it") : "";
                    // How Windows keeps an app turned off at startup: a StartupApproved value.
                    if (kind == "startup" && r.Key.Contains("StartupApproved", StringComparison.OrdinalIgnoreCase))
                    {
                        // With no earlier value, StartupFlagIsOn answers true, and the detail says
                        // there was no entry.
                        bool on = StartupFlagIsOn(r.Previous);
                        // The fact has an empty Name, so the row is only "starting with Windows"
                        // or "not starting with Windows".
                        return new(new ChangeFact("", on ? L.T("starting with Windows") : L.T("not starting with Windows"), false),
                            new ChangeDetail(L.F($"Startup switch of {name}"), L.F($"Value in {path}"),
                                r.Previous is null ? L.T("no entry, so it started") : (on ? L.T("on") : L.T("off")), undo));
                    }
                    // Without an earlier value its kind is unknown, so the place is named without
                    // a type.
                    string where = r.Previous is null ? L.F($"Value in {path}") : ValueIn(r.Previous.Kind, path);
                    return new(new ChangeFact(name, ValueText(r.Previous), false),
                        new ChangeDetail(name, where, ValueText(r.Previous), undo));
                }
                // Only the earlier start type is shown, and the undo text stays empty.
                case ServiceUndo s:
                    return new(new ChangeFact(s.Service, StartText(s.Previous), false),
                        new ChangeDetail(s.Service, L.T("Windows service, how it starts"),
                            StartText(s.Previous), ""));
                // PlanName is null for any plan outside the four known ones, so an unknown plan
                // reads as "another power plan", while the detail still shows its GUID.
                case ActiveSchemeUndo a:
                    return new(new ChangeFact("", PlanName(a.Previous) is string planName
                            ? L.F($"{planName} power plan") : L.T("another power plan"), false),
                        new ChangeDetail(L.T("Active power plan"), L.F($"Plan {a.Previous}"),
                            PlanName(a.Previous) ?? L.T("another plan"), ""));
                // Pulse created the plan, so there was nothing before it, and undoing deletes it.
                case CreatedSchemeUndo c:
                    return new(new ChangeFact(L.T("Plan added by Pulse"), L.T("did not exist"), false),
                        new ChangeDetail(L.T("Power plan added by Pulse"), L.F($"Plan {c.Created}"),
                            L.T("did not exist"), L.T("Revert deletes the plan")));
                // Only the plugged-in (AC) value is put into words; no battery value is read here.
                case PowerValueUndo v:
                {
                    // For an unknown plan the place shows the raw plan GUID.
                    string? scheme = PlanName(v.Scheme);
                    string where = scheme is not null ? L.F($"Setting {v.Setting} in the {scheme} plan")
                        : L.F($"Setting {v.Setting} in plan {v.Scheme}");
                    // Keeping cores awake reads as a share of the cores.
                    if (v.Setting == PowerGuids.CpMinCores)
                    {
                        // The earlier AC value is read as a percentage: 50 gives "at least 50% of
                        // CPU cores awake when plugged in".
                        return new(new ChangeFact("", L.F($"at least {v.PreviousAc}% of CPU cores awake when plugged in"), false),
                            new ChangeDetail(L.T("CPU cores kept awake, plugged in"), where,
                                L.F($"at least {v.PreviousAc}%"), ""));
                    }
                    // Other settings show the plain number, named by PowerName or by the generic
                    // "Power setting".
                    return new(new ChangeFact(PowerName(v.Setting), L.F($"{v.PreviousAc} when plugged in"), false),
                        new ChangeDetail(L.F($"{PowerName(v.Setting)}, plugged in"), where,
                            v.PreviousAc.ToString(), ""));
                }
                case HibernateUndo h:
                    // Only the earlier on/off state is stored, so both texts come from
                    // PreviousEnabled.
                    return new(new ChangeFact("", h.PreviousEnabled ? L.T("hibernation on") : L.T("hibernation off"), false),
                        new ChangeDetail(L.T("Hibernation"), L.T("Windows power setting"),
                            h.PreviousEnabled ? L.T("on") : L.T("off"), ""));
                case RefreshRateUndo z:
                    // The detail joins the friendly display name with the raw device name, as in
                    // "Display 1 (\\.\DISPLAY1)".
                    return new(new ChangeFact("", L.F($"{z.PreviousHz} Hz"), false),
                        new ChangeDetail(L.T("Refresh rate"), Display(z.DeviceName) + " (" + z.DeviceName + ")",
                            L.F($"{z.PreviousHz} Hz"), ""));
                // Step types not matched above still get a row, so one unknown step never hides
                // the rest.
                default:
                    return new(new ChangeFact("", L.T("recorded, but this version of Pulse cannot show it"), false),
                        new ChangeDetail(L.T("A setting from a newer version of Pulse"), "",
                            L.T("recorded"), ""));
            }
        }

        // A change's title in words. The titles join a fixed phrase and a name ("Windows default: X",
        // "Turned off: <game> <setting>"); translating them in pieces is not how a Russian sentence
        // is built, so the whole phrase is looked up instead, the known ones first.
        public static string Title(ChangeSet change)
        {
            string title = change.Title;
            // In English the title is kept and only display device names are rewritten, in lower
            // case: "Refresh rate 144 Hz on \\.\DISPLAY1" becomes "Refresh rate 144 Hz on display
            // 1".
            if (!L.IsRussian)
            {
                return Display(title, false);
            }
            if (change.Kind == "tweak")
            {
                // Tweak titles are whole phrases, so each is looked up as it stands.
                return L.T(title);
            }
            // Prefixes are tried in a fixed order, and the first to match decides the wording.
            if (After(title, "Windows default: ") is { } setting)
            {
                return L.F($"Windows default: {L.T(setting)}");
            }
            if (After(title, "Turned off: ") is { } game)
            {
                return L.F($"Turned off: {GameTitle(game)}");
            }
            // App names after the startup prefixes are passed through untranslated.
            if (After(title, "Startup on: ") is { } name)
            {
                return L.F($"Startup on: {name}");
            }
            if (After(title, "Startup off: ") is { } off)
            {
                return L.F($"Startup off: {off}");
            }
            var refresh = RefreshTitle.Match(title);
            if (refresh.Success)
            {
                // Group 1 is the rate in Hz and group 2 the display, rewritten in lower case.
                return L.F($"Refresh rate {refresh.Groups[1].Value} Hz on {Display(refresh.Groups[2].Value, false)}");
            }
            // A game change's title is "<Game>: <setting>"; the game names are the engine's and are
            // not translated, but the setting is.
            return change.Kind == "game" ? GameTitle(title) : Display(title, false);
        }

        /// <summary>
        /// Matches ordinally and returns the rest after the prefix, or null when the title does not
        /// start with it.
        /// </summary>
        private static string? After(string title, string start)
            => title.StartsWith(start, StringComparison.Ordinal) ? title[start.Length..] : null;

        // "<Game>: <setting>" rendered with the setting translated.
        private static string GameTitle(string title)
        {
            // Each game setting is tried in enum order, and the first whose lower-cased name ends
            // the title wins.
            foreach (GameSettingId setting in Enum.GetValues<GameSettingId>())
            {
                string name = GameTuner.Name(setting);
                string tail = ": " + name.ToLower(System.Globalization.CultureInfo.InvariantCulture);
                if (title.EndsWith(tail, StringComparison.Ordinal))
                {
                    string translated = L.T(name);
                    // The game part before ": " is kept, and the translated setting name is put in
                    // with its first letter lower-cased to match the title's style.
                    return title[..^tail.Length] + ": " + char.ToLowerInvariant(translated[0]) + translated[1..];
                }
            }
            // Titles ending in no known setting come back unchanged.
            return title;
        }

        // Windows names a display \\.\DISPLAY1; Display shows it as "Display 1".
        private static readonly System.Text.RegularExpressions.Regex RefreshTitle = new(
            @"^Refresh rate (\d+) Hz on (.+)$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches the device name anywhere in a text, in any case, and captures its number.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex DisplayName = new(
            @"\\\\\.\\DISPLAY(\d+)", System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        // Dates follow the app's language (the OS sets CultureInfo.CurrentCulture by locale).
        public static System.Globalization.CultureInfo Dates => L.IsRussian
            ? System.Globalization.CultureInfo.GetCultureInfo("ru-RU") : System.Globalization.CultureInfo.CurrentCulture;

        /// <summary>
        /// In Russian the full month name comes from ru-RU; otherwise the current culture's short
        /// month is used, so 5 March at 14:07 reads "5 Mar, 14:07".
        /// </summary>
        public static string Stamp(DateTime at)
            => L.IsRussian ? at.ToString("d MMMM, HH:mm", Dates) : at.ToString("d MMM, HH:mm");

        /// <summary>
        /// Describe uses the capitalised form, and titles pass false so the name reads
        /// mid-sentence.
        /// </summary>
        public static string Display(string text, bool capital = true)
            => DisplayName.Replace(text, m => capital ? L.F($"Display {m.Groups[1].Value}") : L.F($"display {m.Groups[1].Value}"));

        /// <summary>
        /// Numbers are shown as stored, binary values and lists by their size, and text in full up
        /// to MaxText.
        /// </summary>
        private static string ValueText(RegValue? value)
        {
            if (value is null)
            {
                return L.T("not set");
            }
            try
            {
                return value.Kind switch
                {
                    RegKind.Dword or RegKind.Qword => value.Data,
                    RegKind.Binary => value.AsBinary().Length switch
                    {
                        1 => L.T("1 byte of binary data"),
                        int bytes => L.F($"{bytes} bytes of binary data"),
                    },
                    RegKind.MultiText => value.AsMulti().Length switch
                    {
                        0 => L.T("an empty list"),
                        1 => L.T("a list of 1 line"),
                        int lines => L.F($"a list of {lines} lines"),
                    },
                    _ => value.Data.Length == 0 ? L.T("empty text")
                        : value.Data.Length > MaxText ? value.Data[..MaxText].TrimEnd() + "..." : value.Data,
                };
            }
            catch (Exception ex) when (ex is FormatException or System.Text.Json.JsonException)
            {
                // A snapshot the engine cannot read. One bad value must not stop the Changes page
                // from showing the rows around it.
                return L.T("a value Pulse cannot show");
            }
        }

        // Where a value lives, named by its kind.
        private static string ValueIn(RegKind kind, string path) => kind switch
        {
            RegKind.Dword => L.F($"DWORD value in {path}"),
            RegKind.Qword => L.F($"QWORD value in {path}"),
            RegKind.Binary => L.F($"Binary value in {path}"),
            RegKind.MultiText => L.F($"Multi-line text value in {path}"),
            RegKind.ExpandText => L.F($"Expandable text value in {path}"),
            _ => L.F($"Text value in {path}"),
        };

        // An odd first byte of a StartupApproved value means the app is switched off.
        private static bool StartupFlagIsOn(RegValue? value)
        {
            // A missing, non-binary, empty or unreadable value counts as on, matching the "no
            // entry, so it started" wording.
            if (value is null || value.Kind != RegKind.Binary)
            {
                return true;
            }
            try
            {
                byte[] bytes = value.AsBinary();
                // Only the lowest bit of the first byte is tested: 0x02 reads as on, 0x03 as off.
                return bytes.Length == 0 || (bytes[0] & 1) == 0;
            }
            catch (FormatException)
            {
                return true;
            }
        }

        /// <summary>
        /// Start values outside the listed ones read the same as System.
        /// </summary>
        private static string StartText(ServiceStart start) => start switch
        {
            ServiceStart.Boot => L.T("started at boot"),
            ServiceStart.System => L.T("started by the system"),
            ServiceStart.Automatic => L.T("started automatically"),
            ServiceStart.AutomaticDelayed => L.T("started automatically, delayed"),
            ServiceStart.Demand => L.T("started on demand"),
            ServiceStart.Disabled => L.T("disabled"),
            _ => L.T("started by the system"),
        };

        /// <summary>
        /// Only four settings have their own names; every other GUID shares one generic label.
        /// </summary>
        private static string PowerName(Guid setting) =>
            setting == PowerGuids.EnergyPreference ? L.T("CPU energy preference")
            : setting == PowerGuids.EnergyPreferenceFastCores ? L.T("CPU energy preference, fast cores")
            : setting == PowerGuids.LinkPowerSaving ? L.T("PCI Express link power saving")
            : setting == PowerGuids.UsbSelectiveSuspend ? L.T("USB selective suspend")
            : L.T("Power setting");

        /// <summary>
        /// Returns null for any other plan, so each caller supplies its own fallback wording.
        /// </summary>
        private static string? PlanName(Guid plan) =>
            plan == PowerGuids.Ultimate ? L.T("Ultimate Performance")
            : plan == PowerGuids.HighPerformance ? L.T("High performance")
            : plan == PowerGuids.Balanced ? L.T("Balanced")
            : plan == PowerGuids.PowerSaver ? L.T("Power saver")
            : null;
    }
}
