using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Rhythm.Core.Charts;
using Rhythm.Core.Gameplay;
using Rhythm.Core.Library;

namespace Rhythm.Core.Storage;

/// <summary>One finished (or abandoned) play as the player history stores it.</summary>
public sealed class PlayRecord
{
    public long Id;
    public DateTime PlayedAtUtc;
    public string? ChartHash;
    public string? SongName, SongArtist;
    public Instrument Instrument;
    public Difficulty Difficulty;
    public PpPool Pool;
    public Mods Mods;
    public bool Completed;
    public double PlayedMs;
    public long Score;
    public double Accuracy;
    public int Great, Ok, Meh, Miss, Overstrums, Pauses, MaxCombo, NoteCount;
    /// <summary>The chart's overall difficulty before mods.</summary>
    public double OverallDifficulty;
    public double Stars, Technique, Speed, Flow;
    public string? StarVersion;
    public double? Pp;
    public string? PpVersion, GameVersion;
    public double CalibrationOffsetMs;
    /// <summary>Where the play came from (the game, an import, autoplay).</summary>
    public string? Source;
    public long? ReplayId;
    /// <summary><see cref="ComputeChecksum"/> at recording time; null for plays without a replay.</summary>
    public string? Checksum;

    /// <summary>
    /// SHA-256 (hex) over the play's result -- chart, part, mods, score and every counter the replay
    /// check compares -- and the replay's bytes, so editing either after the play is caught.
    /// </summary>
    public string ComputeChecksum(byte[] replayBytes)
    {
        string result = string.Join("|", ChartHash, Instrument, Difficulty, (int)Mods,
            Score.ToString(CultureInfo.InvariantCulture), Great, Ok, Meh, Miss, MaxCombo, Overstrums) + "\n";
        using var sha = SHA256.Create();
        byte[] head = Encoding.UTF8.GetBytes(result);
        sha.TransformBlock(head, 0, head.Length, null, 0);
        sha.TransformFinalBlock(replayBytes, 0, replayBytes.Length);
        return Convert.ToHexStringLower(sha.Hash!);
    }
}
