using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml.Serialization;

// The stored licence, %APPDATA%\JalraTro\license.xml; dates are ISO-8601 UTC strings. Public
// because XmlSerializer only handles public types.
public class LicenseData
{
    public string Key;
    public string InstanceId;           // this PC's seat, given by the server at activation
    public string Status;
    public string Variant;
    public string ExpiresAt;
    public string LastValidated;
}

class LicResult
{
    public readonly bool Ok;
    public readonly string Message;

    public LicResult(bool ok, string message)
    {
        Ok = ok;
        Message = message;
    }
}

// Talks to the shop's licence server: form-encoded POSTs, JSON answers. There is no offline
// pass: only the server's answer counts, never the stored file alone.
class LicenseClient
{
    private const string DefaultServer = "https://clipstore.example/api/license/";
    private const int TimeoutMs = 10 * 1000;

    private static string FilePath { get { return Path.Combine(Settings.Dir, "license.xml"); } }

    // LICENSE_SERVER_URL points the client at another server.
    private static string Server
    {
        get
        {
            string s = Environment.GetEnvironmentVariable("LICENSE_SERVER_URL");
            if (string.IsNullOrEmpty(s)) s = DefaultServer;
            return s.EndsWith("/") ? s : s + "/";
        }
    }

    /// <summary>
    /// The stored licence, or null when there is none or it cannot be read.
    /// </summary>
    public LicenseData Load()
    {
        try
        {
            using (FileStream fs = File.OpenRead(FilePath))
                return (LicenseData)new XmlSerializer(typeof(LicenseData)).Deserialize(fs);
        }
        catch { return null; }
    }

    public LicResult Activate(string key)
    {
        Dictionary<string, object> r = Post("activate", "license_key", key, "instance_name", Environment.MachineName);
        if (!IsTrue(r, "activated")) return new LicResult(false, Text(r, "error") ?? "The license could not be activated.");
        LicenseData d = new LicenseData();
        d.Key = key;
        d.InstanceId = Text(Child(r, "instance"), "id");
        Update(d, r);
        return new LicResult(true, "License activated.");
    }

    public LicResult Deactivate()
    {
        LicenseData d = Load();
        if (d == null) return new LicResult(false, "No license is stored on this PC.");
        Dictionary<string, object> r = Post("deactivate", "license_key", d.Key, "instance_id", d.InstanceId);
        if (!IsTrue(r, "deactivated")) return new LicResult(false, Text(r, "error") ?? "This PC could not be deactivated.");
        File.Delete(FilePath);
        return new LicResult(true, "This PC has been deactivated.");
    }

    /// <summary>
    /// Validates the stored licence online. A network error throws.
    /// </summary>
    public LicResult CheckOnStartup()
    {
        LicenseData d = Load();
        if (d == null) return new LicResult(false, "No license on this PC yet. Paste the key from your purchase email to activate.");
        Dictionary<string, object> r = Post("validate", "license_key", d.Key, "instance_id", d.InstanceId);
        Update(d, r);
        if (!IsTrue(r, "valid")) return new LicResult(false, Text(r, "error") ?? "The license is not valid.");
        if (IsLockedStatus(d.Status)) return new LicResult(false, "The license is " + d.Status.ToLowerInvariant() + ".");
        DateTime? exp = ParseUtc(d.ExpiresAt);
        if (exp.HasValue && exp.Value < DateTime.UtcNow)
            return new LicResult(false, "The license expired on " + exp.Value.ToLocalTime().ToString("d") + ".");
        return new LicResult(true, (string.IsNullOrEmpty(d.Variant) ? "License" : d.Variant) + " is " + d.Status
            + (exp.HasValue ? ", valid until " + exp.Value.ToLocalTime().ToString("d") : "") + ".");
    }

    public static DateTime? ParseUtc(string s)
    {
        DateTime t;
        if (string.IsNullOrEmpty(s) || !DateTime.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t)) return null;
        return t;
    }

    /// <summary>
    /// "ABCD-EFGH-1234" gives "••••-••••-1234": every letter and digit but the last four hidden.
    /// </summary>
    public static string MaskKey(string key)
    {
        if (string.IsNullOrEmpty(key)) return "-";
        char[] c = key.ToCharArray();
        int shown = 0;
        for (int i = c.Length - 1; i >= 0; i--)
        {
            if (!char.IsLetterOrDigit(c[i])) continue;
            if (shown < 4) shown++; else c[i] = '•';
        }
        return new string(c);
    }

    public static bool IsLockedStatus(string s)
    {
        return string.Equals(s, "expired", StringComparison.OrdinalIgnoreCase) || string.Equals(s, "disabled", StringComparison.OrdinalIgnoreCase);
    }

    // Takes what the server said of the key and stores the licence, checked online now.
    private static void Update(LicenseData d, Dictionary<string, object> r)
    {
        Dictionary<string, object> key = Child(r, "license_key"), meta = Child(r, "meta");
        if (key != null) { d.Status = Text(key, "status"); d.ExpiresAt = Text(key, "expires_at"); }
        if (meta != null) d.Variant = Text(meta, "variant_name");
        d.LastValidated = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        Directory.CreateDirectory(Settings.Dir);
        using (FileStream fs = File.Create(FilePath))
            new XmlSerializer(typeof(LicenseData)).Serialize(fs, d);
    }

    // fields: name, value, name, value ...
    private static Dictionary<string, object> Post(string call, params string[] fields)
    {
        StringBuilder body = new StringBuilder();
        for (int i = 0; i < fields.Length; i += 2)
            body.Append(i == 0 ? "" : "&").Append(Uri.EscapeDataString(fields[i])).Append('=').Append(Uri.EscapeDataString(fields[i + 1] ?? ""));
        byte[] data = Encoding.UTF8.GetBytes(body.ToString());

        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Server + call);
        req.Method = "POST";
        req.ContentType = "application/x-www-form-urlencoded";
        req.Accept = "application/json";
        req.Timeout = TimeoutMs;
        req.ReadWriteTimeout = TimeoutMs;
        using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);

        HttpWebResponse resp;
        try { resp = (HttpWebResponse)req.GetResponse(); }
        // A refusal comes with an error status and still carries its JSON answer.
        catch (WebException ex) when (ex.Response != null) { resp = (HttpWebResponse)ex.Response; }
        using (resp)
        using (StreamReader rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(rd.ReadToEnd()) ?? new Dictionary<string, object>();
    }

    private static Dictionary<string, object> Child(Dictionary<string, object> r, string name)
    {
        object o;
        return r != null && r.TryGetValue(name, out o) ? o as Dictionary<string, object> : null;
    }

    private static string Text(Dictionary<string, object> r, string name)
    {
        object o;
        return r != null && r.TryGetValue(name, out o) && o != null ? Convert.ToString(o, CultureInfo.InvariantCulture) : null;
    }

    private static bool IsTrue(Dictionary<string, object> r, string name)
    {
        object o;
        return r.TryGetValue(name, out o) && o is bool && (bool)o;
    }
}
