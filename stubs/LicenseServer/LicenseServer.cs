using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

// Stand-in for the shop's licence server, which can't be had here. It answers the three calls
// the app makes (activate, validate, deactivate) on a loopback prefix, and it always refuses:
// every key is unknown to it, so no licence can be activated or kept with it.
static class LicenseServer
{
    static void Main(string[] args)
    {
        string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8765/";
        Start(prefix);
        Console.WriteLine("License server stand-in on " + prefix + " (refuses every key). Ctrl+C to stop.");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>
    /// Listens on the prefix and answers on a background thread until the listener is stopped.
    /// </summary>
    public static HttpListener Start(string prefix)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        Thread t = new Thread(delegate ()
        {
            try { while (true) Answer(listener.GetContext()); }
            catch (Exception) { }   // the listener was stopped
        });
        t.IsBackground = true;
        t.Start();
        return listener;
    }

    private static void Answer(HttpListenerContext c)
    {
        string body;
        using (StreamReader r = new StreamReader(c.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
        string key = Field(body, "license_key");
        string error = "License key " + Mask(key) + " was not found.";
        string call = c.Request.Url.Segments[c.Request.Url.Segments.Length - 1].Trim('/');

        Dictionary<string, object> answer = new Dictionary<string, object>();
        if (call == "activate" || call == "validate")
        {
            answer[call == "activate" ? "activated" : "valid"] = false;
            answer["error"] = error;
            answer["license_key"] = null;
            answer["meta"] = null;
            if (call == "activate") answer["instance"] = null;
        }
        else if (call == "deactivate")
        {
            answer["deactivated"] = false;
            answer["error"] = error;
        }
        else answer["error"] = "Unknown call: " + call;

        byte[] json = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(answer));
        c.Response.StatusCode = 404;
        c.Response.ContentType = "application/json; charset=utf-8";
        c.Response.ContentLength64 = json.Length;
        c.Response.OutputStream.Write(json, 0, json.Length);
        c.Response.Close();
    }

    // One field of a form-encoded body, "" when absent.
    private static string Field(string body, string name)
    {
        foreach (string pair in body.Split('&'))
        {
            int eq = pair.IndexOf('=');
            if (eq > 0 && Uri.UnescapeDataString(pair.Substring(0, eq)) == name)
                return Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
        }
        return "";
    }

    // Every letter and digit but the last four hidden, as the app shows keys.
    private static string Mask(string key)
    {
        char[] c = key.ToCharArray();
        for (int i = c.Length - 1, shown = 0; i >= 0; i--)
            if (char.IsLetterOrDigit(c[i]) && shown++ >= 4) c[i] = '•';
        return new string(c);
    }
}
