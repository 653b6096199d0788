// Records one seeded run on the shipped content, writes it to the file named on the command
// line, reads it back and plays it through a fresh simulation to show it replays exactly.
using DeadGround;
using DeadGround.ContentLoading;
using DeadGround.Core;
using DeadGround.Recording;
using DeadGround.Run;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project examples/Replay -- <replay file>");
    return 2;
}

var content = ContentFiles.Resolve(Directory.GetCurrentDirectory()).Pack;
const ulong seed = 42;
var sim = new Sim(seed, content);
var recorder = new ReplayRecorder(seed, content.Hash);

// A simple script: circle the middle of the arena firing at the nearest enemy, for three minutes
// or until the run ends, and take the first card whenever cards are offered.
for (var tick = 0; tick < 3 * 60 * 60 && sim.Status is not (SimStatus.PlayerDead or SimStatus.PlayerWon); tick++)
{
    if (sim.AwaitingChoice)
    {
        recorder.RecordChoice(0);
        sim.ChooseUpgrade(0);
    }

    var snapshot = sim.Snapshot();
    var aim = Vec2.Right;
    foreach (var enemy in snapshot.EnemyPositions)
    {
        var offset = enemy - snapshot.PlayerPosition;
        if (aim == Vec2.Right || offset.LengthSquared < aim.LengthSquared) aim = offset;
    }

    var input = new InputFrame(Vec2.FromAngle(tick / 90f), aim, Fire: true, Dodge: tick % 240 == 0);
    recorder.Record(input);
    sim.Step(input);
    recorder.Observe(sim);
}

File.WriteAllBytes(args[0], ReplayCodec.Encode(recorder.Build(sim)));
var result = sim.Result();
Console.WriteLine($"{result.Outcome} after {result.Minutes:0.0} minutes: level {result.Level}, {result.Kills} kills, act {sim.Act}");

var replay = ReplayCodec.Decode(File.ReadAllBytes(args[0]));
Console.WriteLine($"replayed {replay.Ticks} ticks from {args[0]}: {ReplayPlayer.Verify(replay, content)}");
return 0;
