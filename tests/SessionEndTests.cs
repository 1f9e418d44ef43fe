using Xunit;

namespace ServicesTests;

public class PracticeThenRaceRun : ServiceRun
{
    public PracticeThenRaceRun() : base(Path.Combine(Root, "tests", "data", "practice-then-race.json"), withSetupManager: false) { }
}

public class NoLapRun : ServiceRun
{
    public NoLapRun() : base(Path.Combine(Root, "tests", "data", "no-lap.json"), withSetupManager: false) { }
}

/// <summary>
/// An official event: a practice lap in progress when the race starts, then a race whose time runs out
/// during lap 3, so that lap is finished and the session ends.
/// </summary>
public class PracticeThenRaceTests : IClassFixture<PracticeThenRaceRun>
{
    private readonly PracticeThenRaceRun _run;

    public PracticeThenRaceTests(PracticeThenRaceRun run) => _run = run;

    private string SessionFolder => Directory.GetDirectories(Path.Combine(_run.DataFolder, "RaceCrewAI/Data/iRacing/123456/47/67/Sessions"))
        .Single(d => Directory.Exists(Path.Combine(d, "Race")));

    [Fact]
    public void T8_SubSessionChange_LapFinalizedNewFolderSessionUpdatedAgain()
    {
        Assert.EndsWith("{\"LapTime\": 4.2}]", ServiceRun.DecryptGzip(Path.Combine(SessionFolder, "Practice/Lap_1/Lap_1.enc.gz")));
        Assert.True(Directory.Exists(Path.Combine(SessionFolder, "Race/Lap_1")));

        var subsessions = _run.Received("SessionUpdated").Select(p => p.GetProperty("subsession").GetString()).Distinct();
        Assert.Equal(new[] { "Practice", "Race" }, subsessions);
    }

    [Fact]
    public void T9_OfficialRaceEnd_CurrentLapFinishedThenSessionEnds()
    {
        Assert.EndsWith("{\"LapTime\": 3.92}]", ServiceRun.DecryptGzip(Path.Combine(SessionFolder, "Race/Lap_3/Lap_3.enc.gz")));
        Assert.False(Directory.Exists(Path.Combine(SessionFolder, "Race/Lap_4")));

        var raceEnded = _run.Received("RaceEnded").First();
        Assert.Equal("Race ended.", raceEnded.GetProperty("message").GetString());
        Assert.True(raceEnded.GetProperty("timeRemaining").GetDouble() <= 0);

        var records = _run.ReadTopic("iracing.telemetry.session").Where(r => r.Key == $"123456-{Path.GetFileName(SessionFolder)}").ToList();
        Assert.Equal(new[] { "start", "end" }, records.Select(r => (string)r.Value["Action"]));
        Assert.Equal("Race", records[1].Value["SubSessionName"]);
    }
}

/// <summary>A session in which no lap is completed before the simulator closes.</summary>
public class NoLapTests : IClassFixture<NoLapRun>
{
    private readonly NoLapRun _run;

    public NoLapTests(NoLapRun run) => _run = run;

    [Fact]
    public void T10_SessionEnd_EndRecordAndFolderDeletedWithoutALap()
    {
        var records = _run.ReadTopic("iracing.telemetry.session");
        Assert.Equal(new[] { "start", "end" }, records.Select(r => (string)r.Value["Action"]));
        Assert.Equal("TestDrive", records[1].Value["SubSessionName"]);
        Assert.Empty(Directory.GetDirectories(Path.Combine(_run.DataFolder, "RaceCrewAI/Data/iRacing/123456/47/67/Sessions")));
    }
}
