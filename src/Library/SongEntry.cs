using System;
using System.Collections.Generic;
using System.IO;
using Rhythm.Core.Charts;

namespace Rhythm.Core.Library
{
    /// <summary>
    /// One song: where it lives, the metadata shown in the list (song name, artist, album,
    /// genre, year, charter, length), and the ratings per instrument-difficulty.
    /// </summary>
    public sealed class SongEntry
    {
        public string Folder;        // full path of the song folder
        public string ChartFile;     // notes.chart / notes.mid / notes.midi
        public long ChartWriteTicks; // last-write time of ChartFile (UTC ticks) + size: the cache is keyed
        public long ChartSize;       //   on both, so a replaced file recomputes while an untouched one is free
        public long IniWriteTicks;   // last-write time of song.ini (UTC ticks), 0 when there is none: the
                                     //   timing offsets scoring reads live THERE, not in the chart, so an
                                     //   ini edit must revalidate the ratings exactly as a chart edit does
        public string RatingVersion;
        public string ChartHash;
        public string Name;
        public string Artist;
        public string Album;
        public string Genre;
        public string Charter;
        public string Year;
        public double LengthMs;
        public string AlbumArt;      // full path ("" if none)
        public string Background;    // full path ("" if none)
        public double PreviewStartMs = -1;   // song.ini preview_start_time, -1 = unset
        public string Error;                 // non-null if the folder couldn't be read
        public List<PartRating> Parts = new List<PartRating>();

        /// <summary>
        /// With no artist, only the name shows, without a dangling " - ".
        /// </summary>
        public string Display => string.IsNullOrEmpty(Artist) ? Name : Artist + " - " + Name;
        /// <summary>
        /// A null ChartFile gives "" rather than throwing; the extension is lower-cased, so
        /// "notes.MID" reads "mid".
        /// </summary>
        public string Format => Path.GetExtension(ChartFile ?? "").TrimStart('.').ToLowerInvariant();

        // One part, when this instrument-difficulty is in the chart.
        public bool TryGetPart(Instrument instrument, Difficulty difficulty, out PartRating part)
        {
            // A linear scan: a song has only a handful of parts. The first match wins if a pair
            // were listed twice.
            foreach (var p in Parts)
                if (p.Instrument == instrument && p.Difficulty == difficulty) { part = p; return true; }
            part = default;
            return false;
        }
    }
}
