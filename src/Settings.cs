using System;
using System.IO;
using System.Xml.Serialization;

// The user's choices, kept in %APPDATA%\JalraTro\settings.xml. Public because XmlSerializer
// only handles public types.
public class Settings
{
    public string Folder = "";          // the manually selected folder
    public bool AutoFolder = true;      // true = follow OBS's save folder
    public bool AutoStart;              // watching when the app was last left
    public bool TipShown;               // the gallery tip has been logged once

    // %APPDATA%\JalraTro, which holds the licence file too.
    internal static string Dir
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), MainForm.AppName); }
    }

    private static string FilePath { get { return Path.Combine(Dir, "settings.xml"); } }

    /// <summary>
    /// A missing or unreadable file gives the defaults.
    /// </summary>
    public static Settings Load()
    {
        try
        {
            using (FileStream fs = File.OpenRead(FilePath))
                return (Settings)new XmlSerializer(typeof(Settings)).Deserialize(fs) ?? new Settings();
        }
        catch { return new Settings(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(Dir);
        using (FileStream fs = File.Create(FilePath))
            new XmlSerializer(typeof(Settings)).Serialize(fs, this);
    }
}
