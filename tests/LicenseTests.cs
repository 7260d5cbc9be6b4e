/*
 * Checks licence handling against the local server from LicenseServer.Start, which refuses every
 * key on every call. The tests cover the client, the activation and licence windows, the startup
 * check and the recheck, and what each does with a refusal or a network failure. Every test starts
 * with no server, because Sandbox points LICENSE_SERVER_URL at a closed port, and Serve swaps in a
 * live one. Store writes a licence file straight to disk, because activation can never succeed
 * here.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using System.Xml.Serialization;
using Xunit;

public class LicenseTests : Sandbox
{
    /// <summary>
    /// Refusal is the server's error for Key. Its Mask keeps the last four letters or digits, 1234,
    /// hides the other eight and leaves the dashes.
    /// </summary>
    private const string Key = "ABCD-EFGH-1234", Refusal = "License key ••••-••••-1234 was not found.";
    private HttpListener server;

    /// <summary>
    /// The file lives under the sandbox's AppData, so File.Exists sees only what this test wrote.
    /// </summary>
    private string LicenseFile { get { return Path.Combine(AppData, "JalraTro", "license.xml"); } }

    // The licence-server stand-in on a free loopback port, with the client pointed at it.
    private void Serve()
    {
        // FreePort releases the port before the server takes it. The trailing slash makes
        // activate, validate or deactivate the last URL segment, which is what the server switches
        // on.
        string url = "http://127.0.0.1:" + FreePort() + "/api/license/";
        server = LicenseServer.Start(url);
        // Overrides the closed-port URL that Sandbox set. Tests call Serve before creating the
        // client that should reach the server.
        Environment.SetEnvironmentVariable("LICENSE_SERVER_URL", url);
    }

    private void Store()
    {
        // The known LastValidated lets the startup test see whether the check rewrote the file.
        Directory.CreateDirectory(Path.GetDirectoryName(LicenseFile));
        using (FileStream fs = File.Create(LicenseFile))
            new XmlSerializer(typeof(LicenseData)).Serialize(fs, new LicenseData
            {
                Key = Key, InstanceId = "seat-1", Status = "active", Variant = "Pro",
                ExpiresAt = "2030-01-02T03:04:05Z", LastValidated = "2026-01-01T00:00:00Z"
            });
    }

    public override void Dispose()
    {
        // Closing the listener makes GetContext throw on the server thread, which ends its loop
        // and frees the port.
        if (server != null) server.Close();
        base.Dispose();
    }

    [Fact]
    public void TheServersRefusalIsPassedOnAndNothingIsStored()
    {
        Serve();
        // The refusal's error text must come through unchanged, and no licence file may appear.
        LicResult r = new LicenseClient().Activate(Key);
        Assert.False(r.Ok);
        Assert.Equal(Refusal, r.Message);
        Assert.False(File.Exists(LicenseFile));
    }

    [Fact]
    public void TheStartupCheckNeedsAStoredLicenceAndTheServersYes()
    {
        // Nothing stored: refused without a request (the URL points at a closed port).
        LicResult none = new LicenseClient().CheckOnStartup();
        Assert.False(none.Ok);
        Assert.StartsWith("No license on this PC yet.", none.Message);

        Store();
        // With a licence stored but the port still closed, the failure surfaces as a WebException
        // rather than as a refused result.
        Assert.ThrowsAny<WebException>(() => new LicenseClient().CheckOnStartup());

        Serve();
        LicResult refused = new LicenseClient().CheckOnStartup();
        Assert.False(refused.Ok);
        Assert.Equal(Refusal, refused.Message);
        // LastValidated must differ afterwards, so the file is written again even when the server
        // refuses.
        Assert.NotEqual("2026-01-01T00:00:00Z", new LicenseClient().Load().LastValidated);
    }

    [Fact]
    public void ARefusedDeactivationKeepsTheLicence()
    {
        Serve();
        // Before Store there is nothing to deactivate, and the result is still not Ok.
        Assert.False(new LicenseClient().Deactivate().Ok);
        Store();
        LicResult r = new LicenseClient().Deactivate();
        Assert.False(r.Ok);
        Assert.Equal(Refusal, r.Message);
        Assert.True(File.Exists(LicenseFile));
    }

    [Fact]
    public void DatesKeysAndStatusesAreReadStrictly()
    {
        // Null, empty and unreadable text give null instead of throwing.
        Assert.Null(LicenseClient.ParseUtc(null));
        Assert.Null(LicenseClient.ParseUtc(""));
        Assert.Null(LicenseClient.ParseUtc("next tuesday"));
        // An offset is applied: 05:04:05 at +02:00 becomes 03:04:05 UTC. Text with no offset is
        // taken as UTC as it stands.
        DateTime t = LicenseClient.ParseUtc("2030-01-02T05:04:05+02:00").Value;
        Assert.Equal(DateTimeKind.Utc, t.Kind);
        Assert.Equal(new DateTime(2030, 1, 2, 3, 4, 5), t);
        Assert.Equal(new DateTime(2030, 1, 2, 3, 4, 5), LicenseClient.ParseUtc("2030-01-02T03:04:05").Value);

        // Counting from the end, the last four letters or digits stay visible. In ab-1-2-3 those
        // are 3, 2, 1 and b, so only a is hidden. ab1 has just three and stays whole, and a
        // missing key shows as a dash.
        Assert.Equal("-", LicenseClient.MaskKey(""));
        Assert.Equal("-", LicenseClient.MaskKey(null));
        Assert.Equal("••••-••••-1234", LicenseClient.MaskKey(Key));
        Assert.Equal("ab1", LicenseClient.MaskKey("ab1"));
        Assert.Equal("•b-1-2-3", LicenseClient.MaskKey("ab-1-2-3"));

        // Case is ignored, and null counts as not locked.
        Assert.True(LicenseClient.IsLockedStatus("EXPIRED"));
        Assert.True(LicenseClient.IsLockedStatus("disabled"));
        Assert.False(LicenseClient.IsLockedStatus("active"));
        Assert.False(LicenseClient.IsLockedStatus(null));
    }

    [Fact]
    public void TheActivationWindowRefusesAnEmptyKeyAndShowsTheServersAnswer()
    {
        using (ActivateForm f = new ActivateForm(new LicenseClient(), null))
        {
            f.Show();
            Label status = Get<Label>(f, "lblStatus");
            TextBox key = Get<TextBox>(f, "txtKey");
            // Spaces and a line break count as an empty key. The window answers at once and is
            // left idle and editable.
            key.Text = "  \r\n";
            Call(f, "DoActivate");
            Assert.Equal("Please paste your license key.", status.Text);
            Assert.False(Get<bool>(f, "busy"));
            Assert.True(key.Enabled);

            Serve();
            key.Text = Key;
            Call(f, "DoActivate");
            // The answer arrives through the message loop, so Pump runs the loop until the label
            // shows the refusal.
            Assert.True(Pump(() => status.Text == Refusal));
            Assert.Equal(Theme.Red, status.ForeColor);
            Assert.False(f.Success);
        }
    }

    private static string[] Values(LicenseForm f)
    {
        // The licence details are the texts of the controls inside the window's only Card.
        return f.Controls.OfType<Card>().Single().Controls.Cast<Control>().Select(c => c.Text).ToArray();
    }

    [Fact]
    public void TheLicenseWindowShowsTheStoredLicence()
    {
        using (LicenseForm f = new LicenseForm(new LicenseClient()))
        {
            Assert.Contains("Not activated", Values(f));
            Assert.False(Get<FlatBtn>(f, "btnDeactivate").Enabled);
        }
        Store();
        using (LicenseForm f = new LicenseForm(new LicenseClient()))
        {
            string[] v = Values(f);
            Assert.Contains("Pro", v);
            Assert.Contains("ACTIVE", v);
            Assert.Contains("••••-••••-1234", v);
            Assert.True(Get<FlatBtn>(f, "btnDeactivate").Enabled);
        }
    }

    [Fact]
    public void WithoutAValidLicenceTheStartOpensOnlyTheActivationWindow()
    {
        Store();
        Serve();
        string shown = null;
        WhenOpen<ActivateForm>(d => shown = Get<Label>(d, "lblStatus").Text);
        // Main is called through reflection. After a refusal, only the activation window opens,
        // showing the server's error, and no main window exists.
        Call(typeof(Program), "Main", new object[] { new[] { "--tray" } });
        Assert.Equal(Refusal, shown);
        Assert.Empty(Application.OpenForms.OfType<MainForm>());

        // With the port closed, the network failure reaches the user as a message beginning with
        // License check failed.
        Environment.SetEnvironmentVariable("LICENSE_SERVER_URL", ClosedUrl());
        WhenOpen<ActivateForm>(d => shown = Get<Label>(d, "lblStatus").Text);
        Call(typeof(Program), "Main", new object[] { new string[0] });
        Assert.StartsWith("License check failed: ", shown);
    }

    [Fact]
    public void TheRecheckSkipsOnNetworkErrorsAndLocksOnARefusal()
    {
        Store();
        // With this folder present and AutoStart saved, the window opens already watching, as the
        // next assert checks.
        Directory.CreateDirectory(Path.Combine(Videos, "NVIDIA", "Desktop"));
        new Settings { AutoStart = true }.Save();
        MainForm f = Open();
        Assert.NotNull(Get<Watcher>(f, "watcher"));

        // Against the closed port the recheck only logs a skip and keeps watching. A refusal
        // afterwards disposes the window, opens the activation window and stops the watcher.
        Call(f, "RevalidateLicense");
        Assert.True(Pump(() => Log(f).Contains("License check: License check skipped (")));
        Assert.NotNull(Get<Watcher>(f, "watcher"));

        Serve();
        string shown = null;
        WhenOpen<ActivateForm>(d => shown = Get<Label>(d, "lblStatus").Text);
        Call(f, "RevalidateLicense");
        Assert.True(Pump(() => f.IsDisposed));
        Assert.Equal(Refusal, shown);
        Assert.Null(Get<Watcher>(f, "watcher"));
        Assert.Contains("License problem: " + Refusal + " Stopped watching.", Log(f));
    }
}
