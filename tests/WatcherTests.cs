/*
 * Tests the Watcher that tags .mp4 and .mkv clips with an encoded-by value of "NVIDIA APP". The
 * tests check which files it picks up and how it counts stamped, already tagged and failed clips.
 * They also check that media bytes stay the same while MP4 chunk offsets follow the moved moov
 * box, and that nothing is tagged after Stop. Watch subscribes to the log before starting, Put
 * drops in a sample ready to be handled, and Box and Size walk the MP4 box tree for the byte
 * checks. The last test drives the same work through the main form's start button and status
 * label.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

public class WatcherTests : Sandbox
{
    /// <summary>
    /// Collects every Log message; the handler adds under a lock because the watcher may raise Log
    /// off the test thread.
    /// </summary>
    private readonly List<string> log = new List<string>();

    private Watcher Watch(string folder)
    {
        Watcher w = new Watcher(folder, false);
        // Subscribing before Start is what lets the first message, the "Watching ..." line, land
        // in log[0].
        w.Log += m => { lock (log) log.Add(m); };
        w.Start();
        return w;
    }

    // Copies a sample in, dated a minute back so it counts as finished at once.
    private string Put(string sample, string folder, string name = null)
    {
        string path = Path.Combine(folder, name ?? sample);
        File.Copy(Data(sample), path);
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-1));
        return path;
    }


    // The payload of the first box on the path, e.g. "moov", "trak", "mdia", "minf", "stbl", "stco".
    private static byte[] Box(byte[] b, params string[] path)
    {
        // Each box starts with a four-byte big-endian size and a four-byte type. The walk skips
        // sibling boxes by their size until the type matches, narrows end to that box, and steps
        // past the eight-byte header into its payload, where the next name in the path is
        // searched.
        int pos = 0, end = b.Length;
        foreach (string type in path)
        {
            while (pos + 8 <= end && Encoding.ASCII.GetString(b, pos + 4, 4) != type) pos += Size(b, pos);
            end = pos + Size(b, pos);
            pos += 8;
        }
        return b.Skip(pos).Take(end - pos).ToArray();
    }

    /// <summary>
    /// Reads four bytes big-endian, so 00 00 01 00 gives 256.
    /// </summary>
    private static int Size(byte[] b, int i) { return b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3]; }

    [Fact]
    public void TagsTheClipsInTheFolderOnlyAndKeepsTheirMedia()
    {
        string folder = Path.Combine(Root, "clips");
        Directory.CreateDirectory(folder);
        foreach (string s in new[] { "obs.mp4", "faststart.mp4", "clip.mkv", "tagged.mp4" }) Put(s, folder);
        byte[] fastBefore = File.ReadAllBytes(Data("faststart.mp4"));

        Watcher w = Watch(folder);
        // Waits until all four files are handled; tagged.mp4 is the one expected to count as
        // already tagged.
        Assert.True(Pump(() => w.Stamped + w.Already == 4, 20000));
        Assert.Equal(3, w.Stamped);
        Assert.Equal(1, w.Already);
        Assert.Equal(0, w.Failed);
        Assert.Contains("Stamped faststart.mp4", log);

        byte[] value = Encoding.ASCII.GetBytes("WM/EncodedBy").Concat(new byte[] { 0, 0, 0, 1, 0, 0, 0, 28, 0, 8 })
            .Concat(Encoding.Unicode.GetBytes("NVIDIA APP\0")).ToArray();
        byte[] fast = File.ReadAllBytes(Path.Combine(folder, "faststart.mp4"));
        Assert.True(Has(fast, value));
        Assert.True(Has(fast, Encoding.Unicode.GetBytes("Gameplay")));   // the Xtra attribute it had
        Assert.True(Has(File.ReadAllBytes(Path.Combine(folder, "obs.mp4")), value));
        using (TagLib.Matroska.File mkv = new TagLib.Matroska.File(Path.Combine(folder, "clip.mkv")))
            Assert.Equal("NVIDIA APP", ((TagLib.Matroska.Tag)mkv.GetTag(TagLib.TagTypes.Matroska, false)).Get("ENCODED_BY", null, false)[0]);

        // The media is untouched, and moov sits before mdat here, so the chunk offsets must have
        // moved with it: the first one still points at the first chunk's bytes.
        Assert.Equal(Box(fastBefore, "mdat"), Box(fast, "mdat"));
        Assert.Equal(Box(File.ReadAllBytes(Data("obs.mp4")), "mdat"), Box(File.ReadAllBytes(Path.Combine(folder, "obs.mp4")), "mdat"));
        string[] stco = { "moov", "trak", "mdia", "minf", "stbl", "stco" };
        // An stco payload starts with four bytes of version and flags and four of entry count, so
        // offset 8 holds the first chunk offset.
        int oldFirst = Size(Box(fastBefore, stco), 8), newFirst = Size(Box(fast, stco), 8);
        Assert.NotEqual(oldFirst, newFirst);
        // The first 32 bytes at the old and new offsets match, so the rewritten offset still
        // points at the same chunk data.
        Assert.Equal(fastBefore.Skip(oldFirst).Take(32), fast.Skip(newFirst).Take(32));
        w.Stop();

        // Read back by a new watcher, every tagged clip is already OK.
        Watcher again = Watch(folder);
        // A fresh watcher rescans the folder, finds all four clips tagged, and stamps none.
        Assert.True(Pump(() => again.Already == 4, 20000));
        Assert.Equal(0, again.Stamped);
        again.Stop();
    }

    [Fact]
    public void NewClipsAreTaggedUntilStopAndBadOnesCountAsFailed()
    {
        // Neither a clip in a subfolder nor another file is queued at Start; the new clip, queued
        // after them, is handled last.
        string sub = Path.Combine(Root, "sub");
        Directory.CreateDirectory(sub);
        string nested = Put("obs.mp4", sub);
        File.WriteAllText(Path.Combine(Root, "notes.txt"), "not a clip");
        Watcher w = Watch(Root);
        Assert.Equal("Watching " + Root + " for new .mp4/.mkv clips.", log[0]);
        Put("obs.mp4", Root, "new.mp4");
        Assert.True(Pump(() => log.Contains("Stamped new.mp4"), 20000));
        Assert.Equal(1, w.Stamped);
        Assert.Equal(0, w.Failed);
        // The clip in the subfolder is still byte for byte the sample.
        Assert.Equal(File.ReadAllBytes(Data("obs.mp4")), File.ReadAllBytes(nested));

        // Written directly rather than through Put, this file is not a valid video, so tagging it
        // must fail.
        File.WriteAllText(Path.Combine(Root, "broken.mp4"), "this is no video");
        Assert.True(Pump(() => w.Failed == 1, 20000));
        Assert.Contains(log, l => l.StartsWith("Failed to tag broken.mp4: "));

        w.Stop();
        Assert.Equal("Stopped watching " + Root + ".", log.Last());
        string late = Put("obs.mp4", Root, "late.mp4");
        // Gives the stopped watcher time in which it would otherwise have picked up late.mp4.
        System.Threading.Thread.Sleep(3000);
        Assert.Equal(1, w.Stamped);
        Assert.Equal(File.ReadAllBytes(Data("obs.mp4")), File.ReadAllBytes(late));
    }

    [Fact]
    public void StartWatchingAndPauseDriveTheStatus()
    {
        string folder = Path.Combine(Root, "manual");
        Directory.CreateDirectory(folder);
        // Saved before Open, so the form starts with this folder and AutoFolder off.
        new Settings { AutoFolder = false, Folder = folder }.Save();

        MainForm f = Open();
        FlatBtn start = Get<FlatBtn>(f, "btnStart");
        start.PerformClick();
        Assert.Equal("Pause", start.Text);
        Put("clip.mkv", folder);
        Label status = Get<Label>(f, "lblStatus");
        Assert.True(Pump(() => status.Text.StartsWith("1 tagged")));
        Assert.Equal("WATCHING", Get<StatusPill>(f, "pill").Text);
        Assert.Contains("Stamped clip.mkv", Log(f));

        // A second click pauses, and the saved AutoStart setting reads false afterwards.
        start.PerformClick();
        Assert.Equal("Paused", status.Text);
        Assert.Equal("PAUSED", Get<StatusPill>(f, "pill").Text);
        Assert.False(Settings.Load().AutoStart);
        Exit(f);
    }
}
