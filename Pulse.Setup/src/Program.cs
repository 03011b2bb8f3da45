/*
 * Chooses between installing, updating and removing Pulse, runs that choice silently or through a
 * WPF window, and keeps two setups from running at once. Places holds every path and registry
 * location, and moves all of them to a scratch folder and a CurrentUser subkey when Test is set.
 * Main reads the switches, takes a machine-wide mutex, and then returns early, calls Quietly or
 * runs SetupApp. Its return value becomes the exit code: 0 for done, 1 for failed, 3 for busy. Say
 * translates interface text for Russian-speaking users, including plural forms, and TExtension
 * makes it available to the layout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
namespace Pulse.Setup
{
    /// <summary>
    /// Every other part reads its paths from here, so test mode redirects all of them together.
    /// </summary>
    internal static class Places
    {
        static readonly string Test = null;

        public static bool IsTest => !string.IsNullOrEmpty(Test);

        /// <summary>
        /// In test mode, creates and returns a subfolder of Test in place of the system folder, for
        /// example Test\ProgramData instead of CommonApplicationData.
        /// </summary>
        static string Folder(Environment.SpecialFolder real, string test) =>
            IsTest ? Directory.CreateDirectory(Path.Combine(Test, test)).FullName : Environment.GetFolderPath(real);

        /// <summary>
        /// Each read opens a new key: the 64-bit LocalMachine hive normally, or in test mode a
        /// Software\PulseSetupTest subkey of CurrentUser, which is created if absent.
        /// </summary>
        public static Microsoft.Win32.RegistryKey Registry => IsTest
            ? Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry64).CreateSubKey(@"Software\PulseSetupTest")
            : Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);

        const string Entry = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\getpulse.win";

        public static string RegistryEntry => Entry;

        public static string Program { get; } = Path.Combine(Folder(Environment.SpecialFolder.ProgramFiles, @"Program Files"), "Pulse for Windows");

        /// <summary>
        /// Fresh, Former and Ready are sibling folders named by adding a suffix to the install
        /// folder, for example ...\Pulse for Windows.new.
        /// </summary>
        public static string Fresh { get; } = Program + ".new";

        public static string Former { get; } = Program + ".old";

        public static string Ready { get; } = Program + ".ready";

        public static string App { get; } = Path.Combine(Program, "Pulse.exe");

        public static string Uninstaller { get; } = Path.Combine(Program, "Uninstall.exe");

        public static string Data { get; } = Path.Combine(Folder(Environment.SpecialFolder.CommonApplicationData, @"ProgramData"), "Pulse");

        public static string Journal { get; } = Path.Combine(Data, "journal.json");

        public static string StartMenu { get; } = Path.Combine(Folder(Environment.SpecialFolder.CommonPrograms, @"Start Menu"), "Pulse.lnk");

        public static string Desktop { get; } = Path.Combine(Folder(Environment.SpecialFolder.CommonDesktopDirectory, "Desktop"), "Pulse.lnk");
    }

    internal static class Program
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        static extern bool SetDllDirectory(string path);

        [DllImport("kernel32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        static extern bool SetDefaultDllDirectories(uint flags);

        [STAThread]
        static int Main(string[] args)
        {
            // Compares the whole argument while ignoring case, so /s matches /S but /Silent does
            // not.
            bool Has(string name) => args.Any(arg => arg.Equals(name, StringComparison.OrdinalIgnoreCase));

            SetDefaultDllDirectories(0x00000800);
            SetDllDirectory("");

            bool quiet = Has("/S");
            bool restart = Has("/restart");
            // An update request only counts when CanInstall is true; otherwise the run falls
            // through to the normal window or to removal.
            bool update = Has("/update") && Work.CanInstall;

            Mutex mutex = null;
            bool locked = false;
            try
            {
                // The Global prefix shares the lock across all sessions on this PC. An abandoned
                // mutex still grants ownership, so it counts as locked, while an access error
                // leaves locked false.
                mutex = new Mutex(false, @"Global\getpulse.win.setup");
                // Silent and update runs wait up to two minutes for another setup to finish; an
                // interactive run checks once and gives up straight away.
                locked = mutex.WaitOne(quiet || update ? TimeSpan.FromMinutes(2) : TimeSpan.Zero);
            }
            catch (AbandonedMutexException) { locked = true; }
            catch (UnauthorizedAccessException) { }

            // This is the only path that returns without owning the mutex, which is why the
            // finally below releases it unconditionally. With /restart, Pulse is reopened even
            // though nothing was done.
            if (!locked)
            {
                if (!quiet)
                    MessageBox.Show(Say.T("Pulse is being installed or removed at this very moment. Try again in a minute."), "Pulse", MessageBoxButton.OK, MessageBoxImage.Information);
                if (restart) Program.OpenPulse();
                return 3;
            }

            try
            {
                if (update)
                {
                    // An update is skipped with success when nothing is installed or the installed
                    // version is already at least the bundled one; installed 2.1 against bundled
                    // 2.0 returns 0 and touches no files.
                    if (!Work.IsInstalled || Work.InstalledVersion >= new Version(Work.Version)) { if (restart) Program.OpenPulse(); return 0; }
                }
                return quiet ? Program.Quietly(restart, Has("/data")) : new SetupApp(update).Run();
            }
            finally { mutex.ReleaseMutex(); }
        }

        /// <summary>
        /// Installs when CanInstall is true and removes otherwise, reporting only through Work.Note
        /// and the return value.
        /// </summary>
        static int Quietly(bool restart, bool data)
        {
            bool install = Work.CanInstall;

            try
            {
                // Without force, this waits for Pulse to exit on its own; after two minutes the
                // run fails.
                if (!Work.WaitForClosed(TimeSpan.FromMinutes(2), force: false))
                    throw new SetupException("Pulse is still open.");

                if (install)
                {
                    Work.Recover();
                    // A desktop shortcut is requested only on a fresh install, never on an update,
                    // and progress reports are discarded.
                    Work.Install(!Work.IsInstalled, _ => { });
                }
                else
                    Work.Uninstall(data, _ => { });

                Work.Note(install ? "Installed " + Work.Version + "." : "Removed.");
            }
            catch (Exception failed)
            {
                // Every exception ends in exit code 1, but DoNotCount is called only for
                // SetupException.
                if (failed is SetupException) Work.DoNotCount();
                Work.Note(((install ? "Installing " + Work.Version : "Removing") + " failed: ") + failed);
                if (restart) Program.OpenPulse();
                return 1;
            }

            // Removal ends with RemoveMyself, and only when it succeeded; a successful install
            // reopens Pulse only with /restart.
            if (!install) { Work.RemoveMyself(); }
            else if (restart) Program.OpenPulse();
            return 0;
        }

        /// <summary>
        /// Starts Pulse directly rather than through the shell, in its install folder, and only
        /// when the file exists, test mode is off and no copy is running. Failures are logged and
        /// never thrown, so error paths can call it.
        /// </summary>
        public static void OpenPulse()
        {
            try
            {
                if (File.Exists(Places.App) && !Places.IsTest && Work.Running().Count == 0)
                {
                    var psi = new ProcessStartInfo(Places.App) { UseShellExecute = false, WorkingDirectory = Places.Program };
                    Process.Start(psi)?.Dispose();
                }
            }
            catch (Exception failed)
            {
                Work.Note("Pulse could not be opened: " + failed.Message);
            }
        }
    }

    internal static class Say
    {
        /// <summary>
        /// Read once from the UI language, so Russian, Belarusian and Kazakh users all get the
        /// Russian text.
        /// </summary>
        public static readonly bool IsRussian = Speaks(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);

        static bool Speaks(string language) => language == "ru" || language == "be" || language == "kk";

        /// <summary>
        /// Looks up the exact English sentence; text with no entry, or any user who is not
        /// Russian-speaking, gets the English unchanged.
        /// </summary>
        public static string T(string english) => IsRussian && Russian.TryGetValue(english, out var text) ? text : english;

        /// <summary><c>{N|one|few|many}</c> in a translation picks a word by the number in the <paramref name="args"/> slot N.</summary>
        static readonly System.Text.RegularExpressions.Regex Forms = new System.Text.RegularExpressions.Regex(@"\{(\d+)\|([^|{}]*)\|([^|{}]*)\|([^|{}]*)\}");

        /// <summary>
        /// Plural choices are resolved first and string.Format fills the slots afterward. With 5,
        /// {0|изменение|изменения|изменений} takes group 2 + 2, the third word, and {0} becomes 5.
        /// </summary>
        public static string F(string english, params object[] args)
        {
            string template = Forms.Replace(T(english), m => m.Groups[2 + Form(args[int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)])].Value);
            return string.Format(CultureInfo.CurrentCulture, template, args);
        }

        /// <summary>
        /// Returns 0, 1 or 2 for the one, few and many words. 21 gives 0, 23 gives 1, while 12
        /// gives 2 because 11 to 14 always take the many form; 0 and 5 also give 2.
        /// </summary>
        static int Form(object number)
        {
            var value = Math.Abs(Convert.ToInt64(number, CultureInfo.InvariantCulture));
            return value % 100 is >= 11 and <= 14 ? 2 : (value % 10) switch { 1 => 0, 2 or 3 or 4 => 1, _ => 2 };
        }

        /// <summary>
        /// Keys must match the English passed to T or F character for character; otherwise the
        /// English text is shown.
        /// </summary>
        static readonly Dictionary<string, string> Russian = new()
        {
            ["Minimize"] = "Свернуть", ["Close"] = "Закрыть",
            ["Progress"] = "Ход работы", ["Something went wrong:"] = "Что-то пошло не так:", ["Try again"] = "Повторить",
            ["Pulse is open"] = "Pulse открыт", ["It has to be closed first."] = "Сначала его нужно закрыть.", ["Close Pulse"] = "Закрыть Pulse", ["Closing Pulse"] = "Pulse закрывается",
            ["Pulse is still open"] = "Pulse всё ещё открыт", ["It may be busy, or open for another user of this PC. Close it there, then try again."] = "Возможно, он занят или открыт у другого пользователя этого ПК. Закройте его там и попробуйте снова.", ["Back"] = "Назад",
            ["{0} MB"] = "{0} МБ", ["Update Pulse"] = "Обновить Pulse", ["Puts version {0} in place. Your settings and the change log stay."] = "Установит версию {0}. Ваши настройки и журнал изменений сохранятся.", ["Update"] = "Обновить",
            ["Install Pulse"] = "Установить Pulse", ["Version {0}, for Windows 10 and 11. It takes {1} and changes nothing on this PC until you tell it to."] = "Версия {0}, для Windows 10 и 11. Займёт {1} и ничего не изменит на этом ПК, пока вы сами не скажете.", ["Install"] = "Установить", ["Put a shortcut on the desktop"] = "Создать ярлык на рабочем столе",
            ["Updating Pulse"] = "Pulse обновляется", ["Pulse could not be updated"] = "Не удалось обновить Pulse",
            ["Installing Pulse"] = "Pulse устанавливается", ["Pulse could not be installed"] = "Не удалось установить Pulse",
            ["Pulse is up to date"] = "Pulse обновлён", ["Pulse is installed"] = "Pulse установлен", ["It is in the Start menu. From now on it updates itself; Settings has the switch."] = "Он в меню «Пуск». Дальше он будет обновляться сам — это можно выключить в настройках.", ["Open Pulse"] = "Открыть Pulse",

            ["1 change Pulse made to Windows is still on, and stays on without it. To take it back, open Pulse and revert it in the change log first."] = "Одно изменение, которое Pulse внёс в Windows, всё ещё действует и останется без него. Чтобы вернуть как было, сначала откройте Pulse и отмените его в журнале изменений.",
            ["{0} changes Pulse made to Windows are still on, and stay on without it. To take them back, open Pulse and revert them in the change log first."] = "{0} {0|изменение|изменения|изменений}, {0|которое|которые|которые} Pulse внёс в Windows, всё ещё {0|действует|действуют|действуют} и {0|останется|останутся|останутся} без него. Чтобы вернуть как было, сначала откройте Pulse и отмените их в журнале изменений.", ["Remove Pulse?"] = "Удалить Pulse?", ["Pulse holds no changes on this PC, so nothing is left behind."] = "Pulse не держит на этом ПК никаких изменений, так что после него ничего не останется.", ["Remove"] = "Удалить", ["Keep it"] = "Оставить", ["Also delete its settings, sign-in and change log"] = "Удалить и его настройки, вход в аккаунт и журнал изменений",
            ["Removing Pulse"] = "Pulse удаляется", ["Pulse could not be removed"] = "Не удалось удалить Pulse", ["Pulse is removed"] = "Pulse удалён", ["Its settings and the change log are gone too."] = "Его настройки и журнал изменений тоже удалены.", ["Its settings and the change log stay, in case you come back."] = "Его настройки и журнал изменений остались — на случай, если вы вернётесь.",

            ["Pulse is being installed or removed at this very moment. Try again in a minute."] = "Pulse прямо сейчас устанавливается или удаляется. Попробуйте ещё раз через минуту.", ["Pulse needs Windows 10 (version 1809 or later) or Windows 11."] = "Для Pulse нужна Windows 10 (версия 1809 или новее) или Windows 11.", ["There is already a folder called {0}, and it is not Pulse. Move it away and try again."] = "Папка {0} уже есть, и это не Pulse. Переместите её в другое место и попробуйте снова.", ["Pulse was opened again. Close it, then try again."] = "Pulse снова открыли. Закройте его и попробуйте ещё раз.", ["Some of Pulse's files are in use. Close Pulse for every user of this PC, then try again."] = "Часть файлов Pulse занята. Закройте Pulse у всех пользователей этого ПК и попробуйте снова.",
            ["Pulse, the Windows optimizer that shows its work"] = "Pulse — оптимизатор Windows, который показывает, что делает",
        };
    }

    /// <summary>Lets the layout use the same translated wording: <c>{local:T Close}</c>.</summary>
    [MarkupExtensionReturnType(typeof(string))]
    public sealed class TExtension : MarkupExtension
    {
        /// <summary>
        /// {local:T Close} in the layout passes Close here, and the text is looked up once, when
        /// the layout loads.
        /// </summary>
        public TExtension(string text) => Text = text;

        [ConstructorArgument("text")]
        public string Text { get; set; }

        public override object ProvideValue(IServiceProvider services) => Say.T(Text);
    }

    internal sealed class SetupApp : Application
    {
        readonly bool _update;

        public SetupApp(bool update) => _update = update;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // An exception that escapes a UI-thread handler is shown as a message, and the app
            // ends with code 1, which Run and then Main return.
            DispatcherUnhandledException += (_, args) =>
            {
                args.Handled = true;
                MessageBox.Show(args.Exception.Message, "Pulse", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                Shutdown(1);
            };

            var window = new SetupWindow(_update);
            MainWindow = window;
            window.Show();
            window.Activate();
        }
    }
}
