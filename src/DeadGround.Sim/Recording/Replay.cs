using System.Buffers.Binary;
using DeadGround.Content;
using DeadGround.Core;
using DeadGround.Run;

namespace DeadGround.Recording;

/// <summary>
/// A run's input stream, run-length encoded: a held input shows up as one entry with a tick count. The
/// simulation's only input is the per-tick control frame, so this plus the seed is the whole run; the
/// drawing is rebuilt from it on playback rather than stored.
/// </summary>
public readonly record struct InputRun(InputFrame Frame, int Ticks);

/// <summary>A state hash taken at a given tick, to verify a playback against.</summary>
public readonly record struct Checkpoint(int Tick, ulong Hash);

/// <summary>
/// A recorded run: the seed, the content it ran against, the weapon and arena, the inputs, the upgrade
/// choices, and occasional state hashes to verify a playback against.
///
/// The weapon and the arena are part of the replay, because changing either changes the run from its very
/// first tick; a recording that ignored either would drift everywhere.
/// </summary>
public sealed class Replay(
    ulong seed,
    ulong contentHash,
    IReadOnlyList<InputRun> inputs,
    IReadOnlyList<int> choices,
    IReadOnlyList<Checkpoint> checkpoints,
    int weapon = 0,
    int arena = -1)
{
    public ulong Seed { get; } = seed;
    public ulong ContentHash { get; } = contentHash;

    /// <summary>The weapon index the run was played with.</summary>
    public int Weapon { get; } = weapon;

    /// <summary>The arena index the run was played on; -1 is the content's default arena.</summary>
    public int Arena { get; } = arena;

    public IReadOnlyList<InputRun> Inputs { get; } = inputs;
    public IReadOnlyList<int> Choices { get; } = choices;
    public IReadOnlyList<Checkpoint> Checkpoints { get; } = checkpoints;

    /// <summary>
    /// Sum of every run's tick count: runs of 3, 1 and 5 ticks make a 9-tick recording.
    /// </summary>
    public int Ticks
    {
        get
        {
            var total = 0;
            for (var i = 0; i < Inputs.Count; i++) total += Inputs[i].Ticks;
            return total;
        }
    }
}

/// <summary>
/// Reads and writes a replay file.
///
/// Binary rather than JSON because it holds tens of thousands of entries.
/// </summary>
public static class ReplayCodec
{
    /// <summary>
    /// Read first on decode, so a file of another kind is refused before any of its counts are
    /// used.
    /// </summary>
    private const uint Magic = 0x52504C32;

    /// <summary>
    /// Layout, in order: magic, seed, content hash, weapon, arena, then each list as an Int32 count
    /// followed by its entries. Decode reads the same fields in the same order, so changing one
    /// side alone misreads everything after the change.
    /// </summary>
    public static byte[] Encode(Replay replay)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);

        writer.Write(Magic);
        writer.Write(replay.Seed);
        writer.Write(replay.ContentHash);
        writer.Write(replay.Weapon);
        writer.Write(replay.Arena);

        writer.Write(replay.Inputs.Count);
        foreach (var run in replay.Inputs)
        {
            // Each input run takes 25 bytes: four floats for move and aim, one button byte, the
            // aim range and the tick count.
            writer.Write(run.Frame.Move.X);
            writer.Write(run.Frame.Move.Y);
            writer.Write(run.Frame.Aim.X);
            writer.Write(run.Frame.Aim.Y);
            // Bit 0 is fire and bit 1 is dodge, so holding both writes 3.
            writer.Write((byte)((run.Frame.Fire ? 1 : 0) | (run.Frame.Dodge ? 2 : 0)));
            writer.Write(run.Frame.AimRange);
            writer.Write(run.Ticks);
        }

        writer.Write(replay.Choices.Count);
        foreach (var choice in replay.Choices) writer.Write(choice);

        writer.Write(replay.Checkpoints.Count);
        foreach (var checkpoint in replay.Checkpoints)
        {
            writer.Write(checkpoint.Tick);
            writer.Write(checkpoint.Hash);
        }

        // Pushes anything the writer still buffers into the stream before its bytes are copied
        // out.
        writer.Flush();
        return stream.ToArray();
    }

    public static Replay Decode(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes, writable: false);
        using var reader = new BinaryReader(stream);

        var magic = reader.ReadUInt32();
        if (magic != Magic) throw new ContentException("This is not a replay file.");

        var seed = reader.ReadUInt64();
        var contentHash = reader.ReadUInt64();
        var weapon = reader.ReadInt32();
        var arena = reader.ReadInt32();

        // Every count is taken from the file as it stands. A negative one makes the array
        // allocation throw, and a file that ends early throws from the reader.
        var runs = new InputRun[reader.ReadInt32()];
        for (var i = 0; i < runs.Length; i++)
        {
            // C# evaluates arguments left to right, so X is read before Y, matching the write
            // order.
            var move = new Vec2(reader.ReadSingle(), reader.ReadSingle());
            var aim = new Vec2(reader.ReadSingle(), reader.ReadSingle());
            var buttons = reader.ReadByte();
            var aimRange = reader.ReadSingle();
            // The tick count follows the aim range, as Encode writes it.
            runs[i] = new InputRun(
                new InputFrame(move, aim, (buttons & 1) != 0, (buttons & 2) != 0, aimRange),
                reader.ReadInt32());
        }

        var choices = new int[reader.ReadInt32()];
        for (var i = 0; i < choices.Length; i++) choices[i] = reader.ReadInt32();

        var checkpoints = new Checkpoint[reader.ReadInt32()];
        for (var i = 0; i < checkpoints.Length; i++)
            checkpoints[i] = new Checkpoint(reader.ReadInt32(), reader.ReadUInt64());

        return new Replay(seed, contentHash, runs, choices, checkpoints, weapon, arena);
    }
}
