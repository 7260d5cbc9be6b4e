/*
 * Checks that settings round-trip through the sandbox's settings.xml, with defaults when the file
 * is missing or unreadable. It also checks which paths count as the NVIDIA folder under Videos.
 */
using System.IO;
using Xunit;

public class SettingsTests : Sandbox
{
    [Fact]
    public void SavedSettingsComeBackAndBadFilesGiveTheDefaults()
    {
        Settings s = Settings.Load();
        Assert.Equal("", s.Folder);
        Assert.True(s.AutoFolder);
        Assert.False(s.AutoStart);
        Assert.False(s.TipShown);

        s.Folder = Videos;
        s.AutoFolder = false;
        s.AutoStart = true;
        s.TipShown = true;
        s.Save();
        Settings back = Settings.Load();
        Assert.Equal(Videos, back.Folder);
        Assert.False(back.AutoFolder);
        Assert.True(back.AutoStart);
        Assert.True(back.TipShown);

        // A truncated file loads as the defaults, so AutoFolder is true again.
        File.WriteAllText(Path.Combine(AppData, "JalraTro", "settings.xml"), "<Settings><AutoFolder>maybe");
        Assert.True(Settings.Load().AutoFolder);
    }

    [Fact]
    public void OnlyVideosNvidiaAndTheFoldersBelowItCount()
    {
        string root = Path.Combine(Videos, "NVIDIA");
        Assert.Equal(root, Paths.NvidiaRoot);
        Assert.Equal(Path.Combine(root, "Desktop"), Paths.SuggestedClips);

        // Only the root itself is the root, with or without a trailing separator.
        Assert.True(Paths.IsNvidiaRoot(root));
        Assert.True(Paths.IsNvidiaRoot(root + Path.DirectorySeparatorChar));
        Assert.False(Paths.IsNvidiaRoot(Paths.SuggestedClips));

        Assert.True(Paths.IsInNvidia(root));
        Assert.True(Paths.IsInNvidia(Path.Combine(root, "Desktop", "Game") + Path.DirectorySeparatorChar));
        // Whole folder names are compared, so NVIDIA2 and its subfolders are outside, as are
        // Videos itself and an empty path.
        Assert.False(Paths.IsInNvidia(Path.Combine(Videos, "NVIDIA2")));
        Assert.False(Paths.IsInNvidia(Path.Combine(Videos, "NVIDIA2", "Desktop")));
        Assert.False(Paths.IsInNvidia(Videos));
        Assert.False(Paths.IsInNvidia(""));
    }
}
