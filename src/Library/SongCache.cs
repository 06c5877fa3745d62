using Rhythm.Core.Charts;

namespace Rhythm.Core.Library;

/// <summary>
/// The library scan's definition of a song folder: any folder that holds a chart. Shared with the
/// folder browser so "this folder has 300 songs" means what adding it does.
/// </summary>
public static class SongCache
{
    /// <summary>
    /// The given folder and every folder under it that holds a chart, yielded as they are found so
    /// a caller that stops early (a capped count) stops the walk too. Folders that can't be read are
    /// skipped.
    /// </summary>
    public static IEnumerable<string> FindSongFolders(string path)
    {
        var pending = new Stack<string>();
        pending.Push(path);
        while (pending.Count > 0)
        {
            string folder = pending.Pop();
            if (ChartLoader.FindChartFile(folder) is not null) yield return folder;
            string[] children;
            try { children = Directory.GetDirectories(folder); }
            catch (Exception) { continue; }
            // Pushed in reverse so the walk visits subfolders in name order.
            Array.Sort(children, StringComparer.OrdinalIgnoreCase);
            for (int i = children.Length - 1; i >= 0; i--) pending.Push(children[i]);
        }
    }
}
