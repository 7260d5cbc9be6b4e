/*
 * Drives the main window through its buttons and tray menu, and checks what it shows and what it
 * keeps for the next start. Each test opens the window with Open, which waits for the startup
 * pass. Each ends with Exit from the tray, because closing the window only hides it. The sandbox
 * has no OBS settings, so the folder stays unknown unless a test picks one.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class MainFormTests : Sandbox
{
    [Fact]
    public void ShowsTheFolderCardButtonsAndLog()
    {
        // With no OBS settings there is no folder to show: the heading, the log and the pill all
        // report it.
        MainForm f = Open();
        Assert.Equal("Start watching", Get<FlatBtn>(f, "btnStart").Text);
        Assert.Equal("License", Get<FlatBtn>(f, "btnLicense").Text);
        Assert.Equal("Help", Get<FlatBtn>(f, "btnHelp").Text);
        Assert.Equal("Couldn't find where OBS saves clips", Get<Label>(f, "lblFolderHead").Text);
        Assert.Contains("OBS not found: ", Log(f));
        Assert.Equal("NO FOLDER", Get<StatusPill>(f, "pill").Text);
        Exit(f);
    }

    [Fact]
    public void ClosingHidesToTheTrayAndExitQuits()
    {
        MainForm f = Open();
        // Close only hides the window. The tray's Open item brings it back, and Exit, the fifth
        // item, disposes it.
        f.Close();
        Assert.False(f.IsDisposed);
        Assert.False(f.Visible);
        Menu.MenuItemCollection menu = Get<NotifyIcon>(f, "tray").ContextMenu.MenuItems;
        Assert.Equal(new[] { "Open", "Open clips folder", "License...", "-", "Exit" }, menu.Cast<MenuItem>().Select(m => m.Text));
        menu[0].PerformClick();
        Assert.True(f.Visible);
        Exit(f);
        Assert.True(f.IsDisposed);
    }

    [Fact]
    public void HelpOpensTheHelpText()
    {
        MainForm f = Open();
        string title = null;
        // WhenOpen<Form> catches the help dialog because it skips MainForm.
        WhenOpen<Form>(d => title = d.Text);
        Get<FlatBtn>(f, "btnHelp").PerformClick();
        Assert.Equal("JalraTro - Help", title);
        Exit(f);
    }

    [Fact]
    public void OpenClipsFolderHandsTheFolderToExplorer()
    {
        // An explorer.exe on PATH that notes what it was asked to open.
        string bin = Path.Combine(Root, "bin"), seen = Path.Combine(Root, "seen.txt");
        Directory.CreateDirectory(bin);
        // The script writes its first argument to seen.txt, and chmod makes it executable. PATH is
        // restored in finally because the whole process shares it.
        File.WriteAllText(Path.Combine(bin, "explorer.exe"), "#!/bin/sh\nprintf '%s' \"$1\" > '" + seen + "'\n");
        System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(bin, "explorer.exe")).WaitForExit();
        string path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        try
        {
            MainForm f = Open();
            Get<FlatBtn>(f, "btnOpen").PerformClick();
            Assert.True(Pump(() => File.Exists(seen) && File.ReadAllText(seen).Length > 0));
            // With no OBS folder known, the folder handed over is Videos.
            Assert.Equal(Videos, File.ReadAllText(seen));
            Exit(f);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public void TheGuideCreatesTheSuggestedFolder()
    {
        // The guide is given the folder OBS saves to now and suggests Paths.SuggestedClips. Its
        // button creates that folder and then disables itself.
        using (HowToForm f = new HowToForm(Videos))
        {
            FlatBtn create = f.Controls.OfType<FlatBtn>().Single(b => b.Text == "Create that folder");
            f.Show();
            Assert.True(create.Visible);
            Assert.Contains(f.Controls.OfType<Label>(), l => l.Text == "Right now OBS saves to: " + Videos);
            Assert.Contains(f.Controls.OfType<FieldBox>(), b => b.Box.Text == Paths.SuggestedClips);
            create.PerformClick();
            Assert.True(Directory.Exists(Paths.SuggestedClips));
            Assert.Equal("Folder created", create.Text);
            Assert.False(create.Enabled);
        }
    }

    [Fact]
    public void TheLogPutsNewestFirstKeeps500AndColoursByMeaning()
    {
        using (ActivityList log = new ActivityList())
        {
            for (int i = 1; i <= 501; i++) log.Add("line " + i);
            Assert.Equal(ActivityList.MaxItems, log.Items.Count);
            Assert.EndsWith("  line 501", log.Items[0].ToString());
            Assert.EndsWith("  line 2", log.Items[499].ToString());

            string[] lines = { "Stamped a.mp4", "Failed to tag b.mp4: bad", "Stopped watching x.", "OBS not found: no folder" };
            Color[] dots = { Theme.Accent, Theme.Red, Theme.Amber, Theme.Red };
            foreach (string l in lines) log.Add(l);
            // The four lines come back in reverse, so lines[i] sits at index 3 - i. Each dot
            // colour follows what its line reports.
            for (int i = 0; i < lines.Length; i++) Assert.Equal(dots[i], ((LogEntry)log.Items[lines.Length - 1 - i]).Dot);
        }
    }

    [Fact]
    public void TheModeFolderAndWatchingStateCarryOverToTheNextStart()
    {
        string folder = Path.Combine(Root, "mine");
        Directory.CreateDirectory(folder);
        MainForm first = Open();
        // Choosing a folder selects manual mode, and starting logs the NVIDIA tip. The next start
        // restores the mode, the folder and watching, and does not repeat the tip.
        Call(first, "SetFolder", folder);
        Get<FlatBtn>(first, "btnStart").PerformClick();
        Assert.Contains("Tip: in the NVIDIA app keep the Gallery location", Log(first));
        Exit(first);

        MainForm next = Open();
        Assert.Equal(1, Get<Segmented>(next, "modeToggle").Selected);
        Assert.Equal("Folder: " + folder, Get<Label>(next, "lblFolderHead").Text);
        Assert.NotNull(Get<Watcher>(next, "watcher"));
        Assert.Equal("Pause", Get<FlatBtn>(next, "btnStart").Text);
        Assert.DoesNotContain("Tip: in the NVIDIA app", Log(next));
        Exit(next);
    }
}
