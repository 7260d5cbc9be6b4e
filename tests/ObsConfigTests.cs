/*
 * Checks how OBS's saved settings are read. It covers which folder and replay-buffer state come
 * from Simple and Advanced output modes, and what note explains each missing piece. It also checks
 * how path comparison treats case, separators and bad input. The last two tests run the main
 * window while the settings change, to see its folder card, log and watcher follow OBS. Obs writes
 * a profile named Clips, selects it in user.ini and replaces the previous files each time.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

public class ObsConfigTests : Sandbox
{
    [Fact]
    public void SimpleModeGivesItsFolderAndReplayState()
    {
        // UTF-8 with a BOM, as OBS writes it; the key changes when the replay buffer is turned off.
        Obs("\uFEFF[Output]", "Mode=Simple", "[SimpleOutput]", "FilePath=" + Videos, "RecRB=true", "; a comment");
        ObsInfo a = ObsConfig.Detect();
        Assert.True(a.Found);
        Assert.Equal(Videos, a.Folder);
        Assert.Equal("Clips", a.Profile);
        Assert.True(a.ReplayAvailable);
        Assert.True(a.ReplayOn);
        // When everything is found the note is empty.
        Assert.Equal("", a.Note);

        Obs("[Output]", "Mode=Simple", "[SimpleOutput]", "FilePath=" + Videos, "RecRB=false");
        ObsInfo off = ObsConfig.Detect();
        Assert.False(off.ReplayOn);
        // Key changes when only the replay state changes.
        Assert.NotEqual(a.Key, off.Key);
    }

    [Fact]
    public void AdvancedModeReadsTheRecordingTypesOwnPath()
    {
        // With RecType=FFmpeg the folder comes from FFFilePath, and the replay buffer counts as
        // unavailable even though RecRB is true.
        Obs("[Output]", "Mode=Advanced", "[AdvOut]", "RecType=FFmpeg", "RecFilePath=/not/this", "FFFilePath=" + Videos, "RecRB=true");
        ObsInfo ff = ObsConfig.Detect();
        Assert.True(ff.Found);
        Assert.Equal(Videos, ff.Folder);
        Assert.False(ff.ReplayAvailable);
        Assert.False(ff.ReplayOn);

        // Without RecType, RecFilePath is used and RecRB applies.
        Obs("[Output]", "Mode=Advanced", "[AdvOut]", "RecFilePath=" + Videos, "FFFilePath=/not/this", "RecRB=true");
        ObsInfo std = ObsConfig.Detect();
        Assert.Equal(Videos, std.Folder);
        Assert.True(std.ReplayOn);
    }

    [Fact]
    public void MissingSettingsSayWhyAndAnUnsetPathMeansVideos()
    {
        // Each missing level gives its own note: first no obs-studio folder, then no profile, then
        // a profile with no basic.ini.
        ObsInfo none = ObsConfig.Detect();
        Assert.False(none.Found);
        Assert.Contains("settings folder was not found", none.Note);

        Directory.CreateDirectory(Path.Combine(AppData, "obs-studio"));
        Assert.Contains("No OBS profile", ObsConfig.Detect().Note);

        // A profile that sets no FilePath is still found, and it falls back to Videos with a note
        // saying so.
        Obs("[Output]", "Mode=Simple");
        ObsInfo unset = ObsConfig.Detect();
        Assert.True(unset.Found);
        Assert.Equal(Videos, unset.Folder);
        Assert.Contains("Videos folder", unset.Note);

        File.Delete(Path.Combine(AppData, "obs-studio", "basic", "profiles", "Clips", "basic.ini"));
        ObsInfo gone = ObsConfig.Detect();
        Assert.False(gone.Found);
        Assert.Contains("has no basic.ini", gone.Note);
    }

    [Fact]
    public void SamePathIgnoresCaseAndTrailingSeparators()
    {
        string sep = Path.DirectorySeparatorChar.ToString();
        // Videos in upper case with a trailing separator matches, and a path through x and back up
        // matches. Null equals empty, and a path with a NUL character gives false instead of
        // throwing.
        Assert.True(ObsConfig.SamePath(Videos, Videos.ToUpperInvariant() + sep));
        Assert.True(ObsConfig.SamePath(Path.Combine(Videos, "x", ".."), Videos));
        Assert.False(ObsConfig.SamePath(Videos, Path.Combine(Videos, "x")));
        Assert.True(ObsConfig.SamePath(null, ""));
        Assert.False(ObsConfig.SamePath(Videos, null));
        Assert.False(ObsConfig.SamePath(Videos, "bad\0path"));
    }

    [Fact]
    public void AutoDetectShowsOneLoggedFolderLineAndFollowsOBS()
    {
        string clips = Path.Combine(Videos, "NVIDIA", "Desktop"), other = Path.Combine(Videos, "NVIDIA", "Game");
        Directory.CreateDirectory(clips);
        Directory.CreateDirectory(other);
        Obs("[Output]", "Mode=Simple", "[SimpleOutput]", "FilePath=" + clips, "RecRB=true");
        new Settings { AutoStart = true }.Save();

        MainForm f = Open();
        Assert.Equal("OBS saves clips to: " + clips, Get<Label>(f, "lblFolderHead").Text);
        Assert.Equal(StatusIcon.Kind.Ok, Get<StatusIcon>(f, "folderIcon").State);
        Assert.Equal(clips, Get<string>(f, "watchFolder"));
        Call(f, "Detect", false);
        // A second pass with nothing changed adds no second folder line.
        Assert.Single(Log(f).Split('\n'), l => l.Contains("OBS saves clips to: " + clips));

        // OBS now saves elsewhere: the next pass relabels and moves the watcher.
        Obs("[Output]", "Mode=Simple", "[SimpleOutput]", "FilePath=" + other, "RecRB=false");
        // When OBS's folder moves, the next pass relabels the card, moves the watcher and warns
        // that the replay buffer is off.
        Call(f, "Detect", false);
        Assert.Contains("OBS save folder changed - now watching " + other, Log(f));
        Assert.Equal(other, Get<string>(f, "watchFolder"));
        Assert.StartsWith("Replay buffer is off", Get<Label>(f, "lblFolderSub").Text);

        // Outside Videos\NVIDIA it warns and offers the guide; a missing folder is an error.
        Obs("[Output]", "Mode=Simple", "[SimpleOutput]", "FilePath=" + Videos);
        // Videos itself lies outside Videos/NVIDIA, so the icon warns and the guide button
        // appears.
        Call(f, "Detect", false);
        Assert.Equal(StatusIcon.Kind.Warn, Get<StatusIcon>(f, "folderIcon").State);
        Assert.True(Get<Control>(f, "btnHow").Visible);
        Obs("[Output]", "Mode=Simple", "[SimpleOutput]", "FilePath=" + Path.Combine(Videos, "gone"));
        Call(f, "Detect", false);
        Assert.Equal("OBS saves clips to a folder that doesn't exist", Get<Label>(f, "lblFolderHead").Text);
        // Watching is not paused by the move: it resumes once the folder appears, now or next start.
        Assert.Null(Get<Watcher>(f, "watcher"));
        Assert.True(Settings.Load().AutoStart);
        Directory.CreateDirectory(Path.Combine(Videos, "gone"));
        // Once the folder exists, the next pass watches it.
        Call(f, "Detect", false);
        Assert.Equal(Path.Combine(Videos, "gone"), Get<string>(f, "watchFolder"));
        Exit(f);
    }

    [Fact]
    public void SwitchingToManualKeepsTheWatchedFolder()
    {
        string clips = Path.Combine(Videos, "NVIDIA", "Desktop");
        Directory.CreateDirectory(clips);
        Obs("[Output]", "Mode=Simple", "[SimpleOutput]", "FilePath=" + clips);
        new Settings { AutoStart = true }.Save();

        MainForm f = Open();
        Watcher before = Get<Watcher>(f, "watcher");
        // SetMode(false) switches to manual mode, saves the detected folder as the manual one and
        // keeps the same watcher object.
        Call(f, "SetMode", false);
        Settings saved = Settings.Load();
        Assert.False(saved.AutoFolder);
        Assert.Equal(clips, saved.Folder);
        Assert.Same(before, Get<Watcher>(f, "watcher"));
        Assert.Contains("Select manually: watching " + clips + ".", Log(f));
        Assert.Equal(1, Get<Segmented>(f, "modeToggle").Selected);
        Exit(f);
    }
}
