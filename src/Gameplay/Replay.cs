using System.Text;
using Rhythm.Core.Charts;

namespace Rhythm.Core.Gameplay;

/// <summary>
/// A play's input tape: which chart and part it was on, the mods and overall difficulty, and every
/// input in time order. Re-fed to a fresh engine it reproduces the play, which is how a stored
/// result is verified. Instrument and difficulty are kept as names so a tape outlives a renumbered
/// enum.
/// </summary>
public sealed class Replay
{
    // "RPLY" then a format version; a tape of an unknown version is refused rather than misread.
    private static readonly byte[] Magic = "RPLY"u8.ToArray();
    public const byte FormatVersion = 1;

    public string ChartHash { get; set; } = "";
    public string Instrument { get; set; } = "";
    public string Difficulty { get; set; } = "";
    public Mods Mods { get; set; }
    /// <summary>The chart's overall difficulty before mods.</summary>
    public double OverallDifficulty { get; set; }
    public List<PlayInput> Inputs { get; set; } = new();

    public byte[] ToBytes()
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(Magic);
            writer.Write(FormatVersion);
            writer.Write(ChartHash);
            writer.Write(Instrument);
            writer.Write(Difficulty);
            writer.Write((int)Mods);
            writer.Write(OverallDifficulty);
            writer.Write(Inputs.Count);
            foreach (var input in Inputs)
            {
                writer.Write(input.TimeMs);
                writer.Write((byte)input.Kind);
                writer.Write((byte)input.Frets);
            }
        }
        return stream.ToArray();
    }

    /// <summary>The tape in <paramref name="bytes"/>; throws InvalidDataException when they are not a
    /// whole replay of a known version.</summary>
    public static Replay FromBytes(byte[] bytes)
    {
        try
        {
            using var reader = new BinaryReader(new MemoryStream(bytes), Encoding.UTF8);
            if (!reader.ReadBytes(Magic.Length).AsSpan().SequenceEqual(Magic))
                throw new InvalidDataException("not a replay");
            byte version = reader.ReadByte();
            if (version != FormatVersion) throw new InvalidDataException($"replay format {version} is not known");
            var replay = new Replay
            {
                ChartHash = reader.ReadString(),
                Instrument = reader.ReadString(),
                Difficulty = reader.ReadString(),
                Mods = (Mods)reader.ReadInt32(),
                OverallDifficulty = reader.ReadDouble(),
            };
            int count = reader.ReadInt32();
            if (count < 0) throw new InvalidDataException("the replay's input count is negative");
            for (int i = 0; i < count; i++)
                replay.Inputs.Add(new PlayInput(reader.ReadDouble(), (PlayInputKind)reader.ReadByte(), (FretMask)reader.ReadByte()));
            if (reader.BaseStream.Position != bytes.Length) throw new InvalidDataException("the replay has bytes past its end");
            return replay;
        }
        catch (EndOfStreamException) { throw new InvalidDataException("the replay is cut short"); }
        catch (FormatException e) { throw new InvalidDataException("the replay is damaged: " + e.Message); }
    }

    /// <summary>A fresh engine for this tape on <paramref name="track"/>, at the difficulty its mods give.</summary>
    public PlayEngine CreateEngine(NoteTrack track, Chart chart) =>
        new(track, chart.HopoThresholdTicks, ModRules.EffectiveOverallDifficulty(OverallDifficulty, Mods));

    /// <summary>Feeds every input in order, then finishes the play.</summary>
    public void Play(PlayEngine engine)
    {
        foreach (var input in Inputs) engine.Input(input);
        engine.Finish();
    }
}
