using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

// What ObsConfig.Detect found in OBS's settings.
class ObsInfo
{
    public bool Found;                  // a save folder was determined
    public string Folder = "";
    public string Profile = "";
    public bool ReplayAvailable;        // false for Custom Output (FFmpeg)
    public bool ReplayOn;
    public string Note = "";            // why OBS was not found, or a remark on what was

    /// <summary>
    /// The whole detected state in one string, so a change in any part of it can be seen.
    /// </summary>
    public string Key
    {
        get { return Found + "|" + Folder + "|" + Profile + "|" + ReplayAvailable + "|" + ReplayOn + "|" + Note; }
    }
}

// Reads where OBS Studio saves recordings and replay-buffer clips. OBS's files are only read,
// never written.
static class ObsConfig
{
    public static ObsInfo Detect()
    {
        ObsInfo info = new ObsInfo();
        try { Read(info); }
        catch (Exception ex) { info.Found = false; info.Note = "Could not read OBS's settings: " + ex.Message; }
        return info;
    }

    private static void Read(ObsInfo info)
    {
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "obs-studio");
        if (!Directory.Exists(root)) { info.Note = "OBS Studio's settings folder was not found (" + root + ")."; return; }

        // OBS 31 and later keep the current profile in user.ini, older versions in global.ini.
        string name = null, dir = null;
        foreach (string file in new[] { "user.ini", "global.ini" })
        {
            string path = Path.Combine(root, file);
            if (!File.Exists(path)) continue;
            Dictionary<string, string> ini = ReadIni(path);
            name = Get(ini, "Basic", "Profile");
            dir = Get(ini, "Basic", "ProfileDir") ?? name;
            if (dir != null) break;
        }
        if (dir == null) { info.Note = "No OBS profile is selected in " + root + "."; return; }

        string basic = Path.Combine(root, "basic", "profiles", dir, "basic.ini");
        if (!File.Exists(basic)) { info.Note = "The OBS profile \"" + (name ?? dir) + "\" has no basic.ini."; return; }
        Dictionary<string, string> p = ReadIni(basic);

        string folder;
        if (string.Equals(Get(p, "Output", "Mode"), "Advanced", StringComparison.OrdinalIgnoreCase))
        {
            if (string.Equals(Get(p, "AdvOut", "RecType"), "FFmpeg", StringComparison.OrdinalIgnoreCase))
            {
                // Custom Output (FFmpeg) writes its own files and has no replay buffer.
                folder = Get(p, "AdvOut", "FFFilePath");
            }
            else
            {
                folder = Get(p, "AdvOut", "RecFilePath");
                info.ReplayAvailable = true;
                info.ReplayOn = IsTrue(Get(p, "AdvOut", "RecRB"));
            }
        }
        else
        {
            folder = Get(p, "SimpleOutput", "FilePath");
            info.ReplayAvailable = true;
            info.ReplayOn = IsTrue(Get(p, "SimpleOutput", "RecRB"));
        }

        if (string.IsNullOrEmpty(folder))
        {
            folder = Paths.Videos;
            info.Note = "(No recording path is set in this profile, so OBS uses its default, the Videos folder.)";
        }
        info.Found = true;
        info.Folder = folder;
        info.Profile = name ?? dir;
    }

    private static bool IsTrue(string v) { return string.Equals(v, "true", StringComparison.OrdinalIgnoreCase); }

    private static string Get(Dictionary<string, string> ini, string section, string key)
    {
        string v;
        return ini.TryGetValue(section + "\n" + key, out v) ? v : null;
    }

    // OBS's INI files are UTF-8, perhaps with a BOM (the reader drops it): [Section] headers and
    // key=value lines; anything else is skipped.
    private static Dictionary<string, string> ReadIni(string path)
    {
        Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string section = "";
        foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
        {
            string line = raw.Trim();
            if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
            int eq = line.IndexOf('=');
            if (eq > 0) d[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
        }
        return d;
    }

    /// <summary>
    /// True when a and b name the same folder: full paths compared without case and without a
    /// trailing separator. Two empty paths are the same; an invalid one matches nothing.
    /// </summary>
    public static bool SamePath(string a, string b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return string.IsNullOrEmpty(a) && string.IsNullOrEmpty(b);
        try { return string.Equals(Full(a), Full(b), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    private static string Full(string p)
    {
        return Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }
}
