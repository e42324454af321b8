/*
 * Checks that Settings written with Save are read back by Load from settings.json in the app's
 * data folder, and that a file holding invalid JSON gives the default values.
 */
using MelriTec.Engine;

namespace MelriTec.Tests;

public sealed class SettingsTests
{
    private static string FilePath => Path.Combine(AppInfo.DataFolder, "settings.json");

    [Fact]
    public void SavedSettingsAreReadBackFromTheDataFolder()
    {
        // Every field differs from its default, so equality shows that the style was really read
        // back.
        var style = new CaptionStyle { FontFamily = "Arial", FontSize = 72, Bold = false, TextColor = new(1, 1, 0), DimPending = false };
        new Settings
        {
            Username = "ada", Onboarded = true, SmallWindowBounds = [10, 20, 460, 200], MonitorFontSize = 30,
            GlobalShortcuts = false, Style = style, RequireFace = false, ShowOffensive = true, WebcamID = "camera-2",
        }.Save();

        var read = Settings.Load();
        Assert.Equal("ada", read.Username);
        Assert.True(read.Onboarded);
        // SmallWindowBounds is nullable, so the ! is needed to compare it with the array.
        Assert.Equal([10, 20, 460, 200], read.SmallWindowBounds!);
        Assert.Equal(30, read.MonitorFontSize);
        Assert.False(read.GlobalShortcuts);
        Assert.Equal(style, read.Style);
        Assert.False(read.RequireFace);
        Assert.True(read.ShowOffensive);
        Assert.Equal("camera-2", read.WebcamID);
        // The number of lines is worked out from the size, and the session has a file of its own.
        var text = File.ReadAllText(FilePath);
        // The file is checked for names that must not be saved here.
        Assert.DoesNotContain("Lines", text);
        Assert.DoesNotContain("Token", text);
    }

    [Fact]
    public void AFileThatCantBeRead_GivesTheDefaults()
    {
        // The file is written before Load runs, so the test doesn't depend on what an earlier test
        // left behind.
        File.WriteAllText(FilePath, "{ not json");
        var read = Settings.Load();
        Assert.False(read.Onboarded);
        // The equality check holds only if the read style compares equal, field by field, to a
        // newly made one.
        Assert.Equal(new CaptionStyle(), read.Style);
        Assert.True(read.GlobalShortcuts);
    }
}
