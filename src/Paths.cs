using System;
using System.IO;

// The folders the NVIDIA gallery reads: Videos\NVIDIA holds one folder per game, Desktop among
// them, which is where OBS is best pointed.
static class Paths
{
    public static string Videos { get { return Environment.GetFolderPath(Environment.SpecialFolder.MyVideos); } }
    public static string NvidiaRoot { get { return Path.Combine(Videos, "NVIDIA"); } }
    public static string SuggestedClips { get { return Path.Combine(NvidiaRoot, "Desktop"); } }

    public static bool IsNvidiaRoot(string p) { return ObsConfig.SamePath(p, NvidiaRoot); }

    /// <summary>
    /// True for Videos\NVIDIA itself and any folder below it; an empty or invalid path is neither.
    /// </summary>
    public static bool IsInNvidia(string p)
    {
        try
        {
            for (DirectoryInfo d = new DirectoryInfo(p); d != null; d = d.Parent)
                if (IsNvidiaRoot(d.FullName)) return true;
        }
        catch { }
        return false;
    }
}
