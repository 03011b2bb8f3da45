/*
 * Checks PulseSettings saving to and loading from a JSON file, and its fallback to defaults on
 * damaged or partial input. Also checks RunRecord, which compares the Pulse and Windows versions
 * it is given with those saved from the previous record in the same file. Each test instance works
 * in its own temp folder, which Dispose deletes.
 */
using Pulse.Core.Settings;

namespace Pulse.Core.Tests;

public sealed class SettingsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("pulse-settings-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void SettingsComeBackAsTheyWereSaved()
    {
        string file = Path.Combine(_dir, "settings.json");
        // A file that does not exist yet loads as defaults, with Animations on.
        var settings = PulseSettings.Load(file);
        Assert.True(settings.Animations);
        settings.Animations = false;
        settings.AutoUpdate = settings.WelcomeDone = true;
        settings.Language = "ru";
        settings.AddedGames.Add(@"C:\Games\a.exe");
        settings.CustomPreset = ["sys.visualfx"];
        settings.Save(file);

        var read = PulseSettings.Load(file);
        Assert.False(read.Animations);
        // DeveloperPro was never set, so it comes back false.
        Assert.True(read.AutoUpdate && read.WelcomeDone && !read.DeveloperPro);
        Assert.Equal("ru", read.Language);
        Assert.Equal([@"C:\Games\a.exe"], read.AddedGames);
        Assert.Equal(["sys.visualfx"], read.CustomPreset);
    }

    [Fact]
    public void ADamagedFileGivesTheDefaults()
    {
        string file = Path.Combine(_dir, "settings.json");
        // Truncated JSON gives the full defaults instead of throwing.
        File.WriteAllText(file, "{\"Animations\": fal");
        var damaged = PulseSettings.Load(file);
        Assert.True(damaged.Animations);
        Assert.Empty(damaged.HiddenGames);

        // A null list becomes empty, and an unknown language code becomes the empty string.
        File.WriteAllText(file, "{\"LeftAlone\": null, \"Language\": \"xx\"}");
        var holes = PulseSettings.Load(file);
        Assert.Empty(holes.LeftAlone);
        Assert.Equal("", holes.Language);
    }

    [Fact]
    public void ASecondRunTellsWhetherPulseOrWindowsChanged()
    {
        string file = Path.Combine(_dir, "lastrun.json");
        // The first record has nothing saved to compare with, so neither flag is set. Each later
        // record compares with the one before it through the same file, which makes the order of
        // these four matter.
        var first = new RunRecord("1.2.0.0", "26100.4061", file);
        Assert.False(first.PulseUpdated || first.WindowsUpdated);

        var same = new RunRecord("1.2.0.0", "26100.4061", file);
        Assert.False(same.PulseUpdated || same.WindowsUpdated);

        var pulse = new RunRecord("1.3.0.0", "26100.4061", file);
        Assert.True(pulse.PulseUpdated);
        Assert.False(pulse.WindowsUpdated);

        // Only the Windows build differs from the previous record, so Pulse no longer counts as
        // updated.
        var windows = new RunRecord("1.3.0.0", "26100.4202", file);
        Assert.False(windows.PulseUpdated);
        Assert.True(windows.WindowsUpdated);
    }
}
