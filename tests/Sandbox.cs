using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// Windows Forms under Mono is not safe across threads, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Every test gets a new profile in a temp folder: %APPDATA% is Mono's XDG_CONFIG_HOME, and the
// user-dirs.dirs there sets the Videos folder. The real profile is never touched.
public abstract class Sandbox : IDisposable
{
    protected readonly string Root, AppData, Videos;

    protected Sandbox()
    {
        Root = Path.Combine(Path.GetTempPath(), "jalratro-tests", Guid.NewGuid().ToString("N"));
        AppData = Path.Combine(Root, "config");
        Videos = Path.Combine(Root, "Videos");
        Directory.CreateDirectory(AppData);
        Directory.CreateDirectory(Videos);
        File.WriteAllText(Path.Combine(AppData, "user-dirs.dirs"), "XDG_VIDEOS_DIR=\"" + Videos + "\"\n");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
        Environment.SetEnvironmentVariable("LICENSE_SERVER_URL", ClosedUrl());
    }

    public virtual void Dispose()
    {
        try { Directory.Delete(Root, true); } catch { }
    }

    protected static string Data(string name) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name); }

    protected static bool Has(byte[] file, byte[] part)
    {
        for (int i = 0; i + part.Length <= file.Length; i++)
            if (file.Skip(i).Take(part.Length).SequenceEqual(part)) return true;
        return false;
    }

    // A loopback URL on a port that nothing listens on.
    protected static string ClosedUrl() { return "http://127.0.0.1:" + FreePort() + "/"; }

    protected static int FreePort()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // Writes an OBS profile "Clips" whose basic.ini holds the given lines.
    protected void Obs(params string[] basicIni)
    {
        string obs = Path.Combine(AppData, "obs-studio");
        Directory.CreateDirectory(Path.Combine(obs, "basic", "profiles", "Clips"));
        File.WriteAllText(Path.Combine(obs, "user.ini"), "[Basic]\nProfile=Clips\nProfileDir=Clips\n");
        File.WriteAllText(Path.Combine(obs, "basic", "profiles", "Clips", "basic.ini"), string.Join("\n", basicIni) + "\n");
    }

    // Runs the message loop until the condition holds; false after the time-out.
    protected static bool Pump(Func<bool> until, int ms = 15000)
    {
        DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
        while (!until())
        {
            if (DateTime.UtcNow > end) return false;
            Application.DoEvents();
            System.Threading.Thread.Sleep(20);
        }
        return true;
    }

    // Closes the next dialog of type T that opens (a main window is never one), handing it to
    // look first.
    protected static void WhenOpen<T>(Action<T> look) where T : Form
    {
        Timer t = new Timer();
        t.Interval = 100;
        t.Tick += delegate
        {
            foreach (Form f in Application.OpenForms)
                if (f is T && !(f is MainForm)) { t.Stop(); t.Dispose(); look((T)f); f.Close(); return; }
        };
        t.Start();
    }

    protected static T Get<T>(object o, string field)
    {
        return (T)o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
    }

    protected static object Call(object o, string method, params object[] args)
    {
        BindingFlags any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
        Type t = o as Type ?? o.GetType();
        return t.GetMethod(method, any).Invoke(o is Type ? null : o, args);
    }

    // A main window shown as the app shows it, its startup pass done.
    internal static MainForm Open(bool startHidden = false)
    {
        MainForm f = new MainForm(startHidden);
        f.Show();
        Assert.True(Pump(() => Get<bool>(f, "detectReady")));
        return f;
    }

    // Tray menu > Exit: stops the watcher and closes for real.
    internal static void Exit(MainForm f)
    {
        Get<NotifyIcon>(f, "tray").ContextMenu.MenuItems[4].PerformClick();
        Pump(() => f.IsDisposed, 3000);
    }

    internal static string Log(MainForm f)
    {
        ListBox log = Get<ListBox>(f, "activityList");
        string[] lines = new string[log.Items.Count];
        for (int i = 0; i < lines.Length; i++) lines[i] = log.Items[i].ToString();
        return string.Join("\n", lines);
    }
}
