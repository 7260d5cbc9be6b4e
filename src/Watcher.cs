using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using TagLib;
using TagLib.Mpeg4;

// Watches one folder and sets "Encoded by" = NVIDIA APP on each .mp4/.mkv clip in it, the ones
// there at Start and every one saved later. Only the metadata is rewritten: no remux, no
// re-encode, no rename. Log and Changed are raised on the worker thread.
class Watcher
{
    public const string EncodedBy = "NVIDIA APP";

    // A clip counts as finished once its size has held for SettleTime; one that never settles
    // is given up after GiveUpAfter.
    private static readonly TimeSpan SettleTime = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan GiveUpAfter = TimeSpan.FromMinutes(2);

    private readonly string folder;
    private readonly bool recursive;
    private readonly BlockingCollection<string> queue = new BlockingCollection<string>();
    // Paths waiting or in work, so a clip reported twice (listed at Start and seen by the
    // FileSystemWatcher, or created then renamed) is handled once.
    private readonly ConcurrentDictionary<string, bool> queued = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
    private readonly CancellationTokenSource stop = new CancellationTokenSource();
    private FileSystemWatcher fsw;
    private int stamped, already, failed;

    public event Action<string> Log;
    public event Action Changed;

    public Watcher(string folder, bool recursive)
    {
        this.folder = folder;
        this.recursive = recursive;
    }

    public int Stamped { get { return stamped; } }
    public int Already { get { return already; } }
    public int Failed { get { return failed; } }

    public void Start()
    {
        Say("Watching " + folder + " for new .mp4/.mkv clips.");
        Thread worker = new Thread(Work);
        worker.IsBackground = true;
        worker.Start();
        fsw = new FileSystemWatcher(folder);
        fsw.IncludeSubdirectories = recursive;
        fsw.Created += (s, e) => Enqueue(e.FullPath);
        fsw.Renamed += (s, e) => Enqueue(e.FullPath);
        fsw.EnableRaisingEvents = true;
        // The FileSystemWatcher is on before the folder is listed, so a clip saved in between is
        // not missed.
        foreach (string f in Directory.GetFiles(folder, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
            Enqueue(f);
    }

    /// <summary>
    /// Returns at once: the worker ends at its next wait, after the clip it may be writing.
    /// </summary>
    public void Stop()
    {
        if (fsw != null) { fsw.EnableRaisingEvents = false; fsw.Dispose(); fsw = null; }
        stop.Cancel();
        Say("Stopped watching " + folder + ".");
    }

    private void Enqueue(string path)
    {
        string ext = Path.GetExtension(path);
        if (!ext.Equals(".mp4", StringComparison.OrdinalIgnoreCase) && !ext.Equals(".mkv", StringComparison.OrdinalIgnoreCase)) return;
        if (queued.TryAdd(path, true)) queue.Add(path);
    }

    private void Work()
    {
        try
        {
            foreach (string path in queue.GetConsumingEnumerable(stop.Token))
            {
                Handle(path);
                bool b;
                queued.TryRemove(path, out b);
            }
        }
        catch (OperationCanceledException) { }
    }

    private void Handle(string path)
    {
        string name = Path.GetFileName(path);
        try
        {
            if (!Settle(path)) return;
            if (Tag(path)) { stamped++; Say("Stamped " + name); }
            else already++;
        }
        // A clip deleted before or during its turn is skipped silently.
        catch (FileNotFoundException) { return; }
        catch (Exception ex) { failed++; Say("Failed to tag " + name + ": " + ex.Message); }
        Action h = Changed;
        if (h != null) h();
    }

    // Waits until the clip has kept its size for SettleTime and opens for exclusive use, since
    // OBS holds a clip open while it writes it. False when the file is gone or the watcher stops.
    private bool Settle(string path)
    {
        DateTime giveUp = DateTime.UtcNow + GiveUpAfter;
        FileInfo fi = new FileInfo(path);
        long size = -1;
        DateTime since = DateTime.MinValue;
        while (true)
        {
            fi.Refresh();
            if (!fi.Exists) return false;
            DateTime now = DateTime.UtcNow;
            if (fi.Length != size)
            {
                // On the first look a clip last written earlier (one already there at Start)
                // counts as unchanged since then.
                since = size < 0 && fi.LastWriteTimeUtc < now ? fi.LastWriteTimeUtc : now;
                size = fi.Length;
            }
            if (now - since >= SettleTime && OpensExclusively(path)) return true;
            if (now > giveUp) throw new TimeoutException("it was still being written after 2 minutes.");
            if (stop.Token.WaitHandle.WaitOne(250)) return false;
        }
    }

    private static bool OpensExclusively(string path)
    {
        try { using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) return true; }
        catch (IOException) { return false; }
    }

    // Writes the tag; false when the clip already has it.
    private static bool Tag(string path)
    {
        if (Path.GetExtension(path).Equals(".mkv", StringComparison.OrdinalIgnoreCase))
        {
            using (TagLib.Matroska.File f = new TagLib.Matroska.File(path, ReadStyle.None))
            {
                TagLib.Matroska.Tag t = (TagLib.Matroska.Tag)f.GetTag(TagTypes.Matroska, true);
                string[] v = t.Get("ENCODED_BY", null, false);
                if (v != null && v.Length > 0 && IsOurs(v[0])) return false;
                t.Set("ENCODED_BY", null, EncodedBy);
                f.Save();
            }
            return true;
        }
        using (Mp4Clip f = new Mp4Clip(path))
        {
            if (IsOurs(f.EncodedBy)) return false;
            f.EncodedBy = EncodedBy;
            f.Save();
        }
        return true;
    }

    private static bool IsOurs(string v) { return string.Equals(v, EncodedBy, StringComparison.OrdinalIgnoreCase); }

    private void Say(string m)
    {
        Action<string> h = Log;
        if (h != null) h(m);
    }

    // An MP4 whose "Encoded by" is read and written the way Windows keeps it: the attribute
    // WM/EncodedBy in Microsoft's Xtra box inside moov/udta.
    private sealed class Mp4Clip : TagLib.Mpeg4.File
    {
        private const string Attribute = "WM/EncodedBy";
        private static readonly ByteVector XtraType = "Xtra", MoovType = "moov";
        private readonly IsoUserDataBox udta;

        public Mp4Clip(string path) : base(path, ReadStyle.None)
        {
            // A udta's ParentTree ends with the udta itself, so moov/udta has two entries. Only
            // that one is left in the list, so Save rewrites it alone; with none, Save appends
            // the new one to the end of moov.
            udta = UdtaBoxes.Find(b => b.ParentTree != null && b.ParentTree.Length == 2 && b.ParentTree[0].BoxType == MoovType)
                   ?? new IsoUserDataBox();
            UdtaBoxes.Clear();
            UdtaBoxes.Add(udta);
            if (udta.ParentTree == null) return;

            // TagLib 2.3 reads an unknown box's data from the wrong offset (past the header it
            // has just read), so the payloads of udta's unknown children, Xtra among them, are
            // read again here, in the order they stand. Save writes them back as they were.
            BoxHeader h = udta.ParentTree[1];
            byte[] raw;
            Mode = AccessMode.Read;
            try { Seek(h.Position + h.HeaderSize); raw = ReadBlock((int)h.DataSize).Data; }
            finally { Mode = AccessMode.Closed; }
            int pos = 0;
            foreach (Box child in udta.Children)
            {
                long size = pos + 8 <= raw.Length ? U32(raw, pos) : 0;
                if (size < 8 || pos + size > raw.Length) break;
                if (child is UnknownBox) child.Data = raw.Skip(pos + 8).Take((int)size - 8).ToArray();
                pos += (int)size;
            }
        }

        public string EncodedBy
        {
            get
            {
                byte[] d = Xtra;
                foreach (var e in Entries(d))
                {
                    if (e.name != Attribute) continue;
                    // After the name: the value count, then each value's size, type and data.
                    int end = e.start + e.size, v = e.start + 8 + Encoding.ASCII.GetByteCount(e.name);
                    if (v + 10 > end || U32(d, v) == 0) return null;
                    long size = U32(d, v + 4);
                    if (U16(d, v + 8) != 8 || size < 6 || v + 4 + size > end) return null;
                    return Encoding.Unicode.GetString(d, v + 10, (int)size - 6).TrimEnd('\0');
                }
                return null;
            }
            set
            {
                // The other attributes are kept as they are; WM/EncodedBy goes last.
                byte[] d = Xtra;
                MemoryStream m = new MemoryStream();
                foreach (var e in Entries(d))
                    if (e.name != Attribute) m.Write(d, e.start, e.size);
                byte[] name = Encoding.ASCII.GetBytes(Attribute);
                byte[] text = Encoding.Unicode.GetBytes(value + "\0");
                Put32(m, 4 + 4 + name.Length + 4 + 6 + text.Length);
                Put32(m, name.Length);
                m.Write(name, 0, name.Length);
                Put32(m, 1);
                Put32(m, 6 + text.Length);
                m.WriteByte(0);
                m.WriteByte(8);             // type 8: a UTF-16LE string
                m.Write(text, 0, text.Length);
                udta.RemoveChild(XtraType);
                udta.AddChild(new XtraBox(m.ToArray()));
            }
        }

        // The payload of udta's Xtra box, empty when there is none.
        private byte[] Xtra
        {
            get
            {
                Box xtra = udta.GetChild(XtraType);
                return xtra == null || xtra.Data == null ? new byte[0] : xtra.Data.Data;
            }
        }

        // Each whole entry of an Xtra payload: entry size, name length, name, values, every
        // number big-endian. A damaged tail ends the run.
        private static IEnumerable<(int start, int size, string name)> Entries(byte[] d)
        {
            int pos = 0;
            while (pos + 8 <= d.Length)
            {
                long size = U32(d, pos), nameLen = U32(d, pos + 4);
                if (size < 8 + nameLen || pos + size > d.Length) yield break;
                yield return (pos, (int)size, Encoding.ASCII.GetString(d, pos + 8, (int)nameLen));
                pos += (int)size;
            }
        }

        private static uint U32(byte[] d, int i) { return (uint)(d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3]); }
        private static int U16(byte[] d, int i) { return d[i] << 8 | d[i + 1]; }

        private static void Put32(Stream s, int v)
        {
            s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
        }
    }

    private sealed class XtraBox : Box
    {
        private ByteVector data;

        public XtraBox(byte[] payload) : base((ByteVector)"Xtra") { data = payload; }

        public override ByteVector Data { get { return data; } set { data = value; } }
    }
}
