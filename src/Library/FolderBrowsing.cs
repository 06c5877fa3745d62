using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Rhythm.Core.Charts;

namespace Rhythm.Core.Library
{
    /// <summary>
    /// Navigating the filesystem to pick a song folder, for the songs-folder dialog: the Windows
    /// build gets a real native picker, but the console build has no window and no dialog, and the
    /// theme's own text entry can only echo back a path it already knows -- it can't browse it. So
    /// this is the console build's "folder browser", kept here so it can be understood (and
    /// tested) on its own.
    ///
    /// Pure inspection, never writes: listing subfolders, finding the folders that hold a chart,
    /// and counting how many a path would read as a song folder. Roughly one I/O per folder
    /// visited, so safe on a read-only filesystem and fast even over a large card.
    /// </summary>
    public static class FolderBrowsing
    {
        /// <summary>One row of the picker: a folder's full path, its display name, and whether it
        /// holds a chart (a song, not just a folder you can go look inside).</summary>
        public sealed class Folder
        {
            public string Path;
            public string Name;
            public bool IsSong;
        }

        /// <summary>
        /// The places worth offering as a starting point: the user's home folder, then on Windows
        /// every ready drive, and elsewhere the file system root plus the usual mount points
        /// (/media, /mnt, /Volumes, /run/media) that exist.
        /// </summary>
        public static List<Folder> Roots()
        {
            var roots = new List<Folder>();
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(home) && Directory.Exists(home))
                roots.Add(new Folder { Path = home, Name = "Home (" + home + ")" });
            // A backslash separator is used to mean a Windows-style drive list; everything else
            // gets "/" and the mount points.
            if (Path.DirectorySeparatorChar == '\\')
            {
                foreach (var d in DriveInfo.GetDrives())
                    try { if (d.IsReady) roots.Add(new Folder { Path = d.RootDirectory.FullName, Name = (d.Name + " " + Label(d)).Trim() }); }
                    catch (IOException) { /* drive vanished between the list and the stat */ }
            }
            else
            {
                roots.Add(new Folder { Path = "/", Name = "/ (file system)" });
                foreach (string mount in new[] { "/media", "/mnt", "/Volumes", "/run/media" })
                    if (Directory.Exists(mount)) roots.Add(new Folder { Path = mount, Name = mount });
            }
            return roots;
        }

        static string Label(DriveInfo d)
        {
            try { return string.IsNullOrEmpty(d.VolumeLabel) ? "" : "(" + d.VolumeLabel + ")"; }
            catch (Exception) { return ""; }
        }

        /// <summary>The immediate, non-hidden, non-system subfolders of <paramref name="path"/>,
        /// alphabetized, each flagged with whether it itself holds a chart. Folders that can't be
        /// read are skipped rather than failing the whole listing (one locked folder must not blank
        /// out the rest), and a system/hidden folder never shows (dot-folders, and hidden ones).</summary>
        public static List<Folder> Children(string path)
        {
            var result = new List<Folder>();
            string[] dirs;
            try { dirs = Directory.GetDirectories(path); }
            catch (Exception) { return result; }   // unreadable / gone: an empty listing, not a crash
            foreach (string d in dirs)
            {
                string name = Path.GetFileName(d);
                // Dot-folders are skipped by name before the attribute read, which covers hidden
                // folders on systems without a Hidden attribute.
                if (string.IsNullOrEmpty(name) || name.StartsWith(".")) continue;
                try { if ((File.GetAttributes(d) & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue; }
                catch (Exception) { continue; }
                // IsSong costs one chart lookup per listed child, which is the per-folder I/O of
                // this listing.
                result.Add(new Folder { Path = d, Name = name, IsSong = ChartLoader.FindChartFile(d) != null });
            }
            result.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            return result;
        }

        /// <summary>The parent of <paramref name="path"/>, or null at a filesystem root.</summary>
        public static string Parent(string path)
        {
            // Trailing separators are stripped first, because GetParent of "a/b/" returns "a/b"
            // itself rather than "a". A root has no parent and gives null.
            try { return Directory.GetParent(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))?.FullName; }
            catch (Exception) { return null; }
        }

        /// <summary>How many song folders live under <paramref name="path"/> -- the same definition
        /// the library scan uses (<see cref="SongCache.FindSongFolders"/>), so "this folder has 300
        /// songs" means what adding it actually does. Capped (<paramref name="cap"/>): counting a
        /// whole 2TB card is not a question anyone asks, and the picker only needs "is this a songs
        /// folder, and roughly how big". Returns (count, capped).</summary>
        public static (int count, bool capped) CountSongs(string path, int cap = 10000, CancellationToken cancel = default)
        {
            int n = 0;
            // Enumeration stops early on cap or cancel, so a large tree is only walked as far as
            // needed.
            foreach (string _ in SongCache.FindSongFolders(path))
            {
                if (cancel.IsCancellationRequested) break;
                // At the cap the count equals cap and capped is true; a folder with exactly cap
                // songs also reports capped.
                if (++n >= cap) return (n, true);
            }
            return (n, false);
        }

        /// <summary>The usual Clone Hero songs folders under the documents and home folders, only
        /// those that exist, each once.</summary>
        public static List<string> SuggestedSongFolders(string home = null, string documents = null)
        {
            home = home ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            documents = documents ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            var candidates = new List<string>();
            if (!string.IsNullOrEmpty(documents))
                candidates.Add(Path.Combine(documents, "Clone Hero", "Songs"));
            if (!string.IsNullOrEmpty(home))
            {
                candidates.Add(Path.Combine(home, ".clonehero", "Songs"));
                candidates.Add(Path.Combine(home, "Clone Hero", "Songs"));
                candidates.Add(Path.Combine(home, "Documents", "Clone Hero", "Songs"));
            }
            // Existence is checked before dedupe; the dedupe ignores case, so home/Documents and
            // the documents folder collapse into one entry.
            return candidates.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
    }
}
