/*
 * Tests the startup shortcut. StartupLink writes a shell link file into the Startup folder under
 * the sandbox's AppData, and its Remove deletes it. The form's startup toggle adds or removes that
 * file and logs each outcome. A form opened as if from the shortcut stays hidden, with only its
 * tray icon shown.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

public class StartupLinkTests : Sandbox
{
    /// <summary>
    /// The path where StartupLink is expected to write, so the tests can inspect the file directly.
    /// </summary>
    private string LinkFile
    {
        get { return Path.Combine(AppData, "Microsoft", "Windows", "Start Menu", "Programs", "Startup", "JalraTro.lnk"); }
    }


    [Fact]
    public void CreateWritesAShellLinkWithTrayArgumentAndRemoveDeletesIt()
    {
        string exe = Path.Combine(Root, "JalraTro.exe");
        Assert.False(StartupLink.Exists);
        StartupLink.Create(exe);
        Assert.True(StartupLink.Exists);

        byte[] lnk = File.ReadAllBytes(LinkFile);
        // A shell link begins with its header size, 0x4C, followed by the sixteen-byte link class
        // id that the next assertion checks.
        Assert.Equal(0x4C, BitConverter.ToInt32(lnk, 0));
        Assert.Equal(new Guid("00021401-0000-0000-C000-000000000046"), new Guid(lnk.Skip(4).Take(16).ToArray()));
        Assert.True(Has(lnk, Encoding.Default.GetBytes(exe + "\0")));
        Assert.True(Has(lnk, Encoding.Unicode.GetBytes(Root)));
        // The arguments string is stored as a two-byte character count, here 6 for "--tray",
        // followed by the UTF-16 text.
        Assert.True(Has(lnk, new byte[] { 6, 0 }.Concat(Encoding.Unicode.GetBytes("--tray")).ToArray()));
        // A shell link ends with a four-byte zero terminal block.
        Assert.Equal(new byte[4], lnk.Skip(lnk.Length - 4));

        StartupLink.Remove();
        Assert.False(StartupLink.Exists);
        // Removing when no link exists must not throw.
        StartupLink.Remove();
    }

    [Fact]
    public void TheToggleAddsAndRemovesTheShortcut()
    {
        MainForm f = Open();
        Toggle toggle = Get<Toggle>(f, "chkStartup");
        Assert.False(toggle.Checked);
        toggle.Checked = true;
        Assert.True(File.Exists(LinkFile));
        Assert.Contains("Startup shortcut added", Log(f));
        toggle.Checked = false;
        Assert.False(File.Exists(LinkFile));
        Assert.Contains("Startup shortcut removed.", Log(f));

        // A shortcut that can't be written is logged and the toggle goes back.
        Directory.Delete(Path.GetDirectoryName(LinkFile));
        // A plain file at the folder's path makes the shortcut write fail.
        File.WriteAllText(Path.GetDirectoryName(LinkFile), "a file where the folder goes");
        toggle.Checked = true;
        Assert.Contains("Startup change failed: ", Log(f));
        Assert.False(toggle.Checked);
        Exit(f);
    }

    [Fact]
    public void StartedFromTheShortcutItStaysInTheTray()
    {
        Directory.CreateDirectory(Path.Combine(Videos, "NVIDIA", "Desktop"));
        MainForm f = Open(true);
        Assert.True(f.IsHandleCreated);
        Assert.False(f.Visible);
        NotifyIcon tray = Get<NotifyIcon>(f, "tray");
        Assert.True(tray.Visible);
        Assert.NotNull(tray.Icon);
        Exit(f);
    }
}
