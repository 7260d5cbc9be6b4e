using System;
using System.IO;
using System.Text;

// The "Run at Windows startup" shortcut: JalraTro.lnk in the user's Startup folder, starting the
// exe with --tray. The .lnk is written directly in the documented Shell Link format (MS-SHLLINK)
// rather than through COM.
static class StartupLink
{
    private const int HasLinkInfo = 0x02, HasWorkingDir = 0x10, HasArguments = 0x20, IsUnicode = 0x80;

    // %APPDATA%\Microsoft\Windows\Start Menu\Programs\Startup, where Windows keeps it.
    private static string LinkPath
    {
        get
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft", "Windows", "Start Menu", "Programs", "Startup", MainForm.AppName + ".lnk");
        }
    }

    public static bool Exists { get { return File.Exists(LinkPath); } }

    public static void Create(string exePath)
    {
        string exe = Path.GetFullPath(exePath);
        Directory.CreateDirectory(Path.GetDirectoryName(LinkPath));
        using (BinaryWriter w = new BinaryWriter(File.Create(LinkPath)))
        {
            // ShellLinkHeader, 0x4C bytes; BinaryWriter writes little-endian as the format wants.
            w.Write(0x4C);
            w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
            w.Write(HasLinkInfo | HasWorkingDir | HasArguments | IsUnicode);
            w.Write(new byte[4 + 3 * 8 + 4 + 4]);   // attributes, three file times, size, icon index
            w.Write(1);                             // show command: SW_SHOWNORMAL
            w.Write(new byte[2 + 2 + 4 + 4]);       // hot key and reserved fields

            // LinkInfo: a header, a VolumeID for a fixed drive with an empty label, the local
            // base path (the exe) and an empty common path suffix.
            const int header = 0x1C, volume = 0x11;
            byte[] basePath = Encoding.Default.GetBytes(exe + "\0");
            w.Write(header + volume + basePath.Length + 1);
            w.Write(header);
            w.Write(1);                             // VolumeIDAndLocalBasePath
            w.Write(header);                        // VolumeID offset
            w.Write(header + volume);               // LocalBasePath offset
            w.Write(0);                             // no network location
            w.Write(header + volume + basePath.Length);
            w.Write(volume);
            w.Write(3);                             // DRIVE_FIXED
            w.Write(0);                             // serial number
            w.Write(0x10);                          // volume label offset
            w.Write((byte)0);
            w.Write(basePath);
            w.Write((byte)0);

            // StringData, in the format's order, then the terminal block.
            WriteString(w, Path.GetDirectoryName(exe));
            WriteString(w, "--tray");
            w.Write(0);
        }
    }

    public static void Remove()
    {
        if (File.Exists(LinkPath)) File.Delete(LinkPath);
    }

    private static void WriteString(BinaryWriter w, string s)
    {
        w.Write((ushort)s.Length);
        w.Write(Encoding.Unicode.GetBytes(s));
    }
}
