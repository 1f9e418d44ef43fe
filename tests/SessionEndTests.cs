/*
 * Replays three recorded sessions without the setup manager, one fixture per session, and checks
 * how sub-session changes and session ends are handled. Each test class takes its fixture as an
 * IClassFixture, so its run starts once before that class's tests and is disposed after them. The
 * tests read lap files decrypted from the data folder, lap notices that the stub server logged,
 * Kafka session records and the session folders that remain. JoinedThenQualifyRun also points the
 * FTP port at a closed port, so its uploads fail.
 */
using System.Text.Json;
using Xunit;

namespace ServicesTests;

/// <summary>
/// Replays tests/data/practice-then-race.json.
/// </summary>
public class PracticeThenRaceRun : ServiceRun
{
    public PracticeThenRaceRun() : base(Path.Combine(Root, "tests", "data", "practice-then-race.json"), withSetupManager: false) { }
}

public class NoLapRun : ServiceRun
{
    public NoLapRun() : base(Path.Combine(Root, "tests", "data", "no-lap.json"), withSetupManager: false) { }
}

public class JoinedThenQualifyRun : ServiceRun
{
    // No FTP server listens on port 1.
    public JoinedThenQualifyRun() : base(Path.Combine(Root, "tests", "data", "joined-then-qualify.json"), withSetupManager: false, "--Ftp:Port=1") { }
}

/// <summary>
/// An official event: a practice lap in progress (the last lap time 3.5) when the race starts, then a race
/// whose time runs out during lap 3, so that lap is finished and the session ends.
/// </summary>
public class PracticeThenRaceTests : IClassFixture<PracticeThenRaceRun>
{
    private readonly PracticeThenRaceRun _run;

    public PracticeThenRaceTests(PracticeThenRaceRun run) => _run = run;

    /// <summary>
    /// Under Sessions, the path segments 123456, 47 and 67 are the driver, track and car ids that
    /// other tests check. Single throws unless exactly one session folder contains a Practice
    /// folder.
    /// </summary>
    private string SessionFolder => Directory.GetDirectories(Path.Combine(_run.DataFolder, "RaceCrewAI/Data/iRacing/123456/47/67/Sessions"))
        .Single(d => Directory.Exists(Path.Combine(d, "Practice")));

    /// <summary>
    /// Returns lap numbers, in arrival order, from lap notices that match this session folder's
    /// name and the given sub-session.
    /// </summary>
    private IEnumerable<int> LapNotices(string subsession) => _run.StubReceived("/api/laps/finished")
        .Where(n => (string)n["sessionTimestamp"] == Path.GetFileName(SessionFolder) && (string)n["subsession"] == subsession)
        .Select(n => (int)n["lapNumber"]!);

    [Fact]
    public void T8_SubSessionChange_LapFinalizedNewFolderSessionUpdatedAgain()
    {
        // The practice lap that was in progress is written out when the race starts, with 3.5 as
        // its last sample.
        Assert.EndsWith("{\"LapTime\": 3.5}]", ServiceRun.DecryptGzip(Path.Combine(SessionFolder, "Practice/Lap_1/Lap_1.enc.gz")));
        Assert.Equal(new[] { 1 }, LapNotices("Practice"));
        Assert.True(Directory.Exists(Path.Combine(SessionFolder, "Race/Lap_1")));

        // The race's laps are weighed against the race's records, not the faster practice.
        var records = File.ReadAllText(Path.Combine(_run.DataFolder, "RaceCrewAI/Data/iRacing/123456/BestLapRecords/Race/BestLapRecords.json"));
        // Records are keyed "<track>_<car>", here "47_67", and compared to three decimal places.
        Assert.Equal(3.9, JsonDocument.Parse(records).RootElement.GetProperty("47_67").GetDouble(), 3);

        // Distinct keeps first-seen order, so Practice must be reported before Race.
        var subsessions = _run.Received("SessionUpdated").Select(p => p.GetProperty("subsession").GetString()).Distinct();
        Assert.Equal(new[] { "Practice", "Race" }, subsessions);
    }

    [Fact]
    public void T9_OfficialRaceEnd_CurrentLapFinishedThenSessionEnds()
    {
        Assert.EndsWith("{\"LapTime\": 3.92}]", ServiceRun.DecryptGzip(Path.Combine(SessionFolder, "Race/Lap_3/Lap_3.enc.gz")));
        // No lap begins after the lap during which time ran out.
        Assert.False(Directory.Exists(Path.Combine(SessionFolder, "Race/Lap_4")));
        Assert.Equal(new[] { 1, 2, 3 }, LapNotices("Race"));

        var raceEnded = _run.Received("RaceEnded").First();
        Assert.Equal("Race ended.", raceEnded.GetProperty("message").GetString());
        // The race ended because time ran out, so the remaining time is zero or negative.
        Assert.True(raceEnded.GetProperty("timeRemaining").GetDouble() <= 0);

        // Session records are keyed "<driver id>-<session folder name>", so the filter keeps only
        // this session's records.
        var records = _run.ReadTopic("iracing.telemetry.session").Where(r => r.Key == $"123456-{Path.GetFileName(SessionFolder)}").ToList();
        Assert.Equal(new[] { "start", "end" }, records.Select(r => (string)r.Value["Action"]));
        // The end record names the sub-session in which the session ended.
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
        // The topic is not filtered by key here, so the whole topic must consist of exactly one
        // start record and one end record.
        var records = _run.ReadTopic("iracing.telemetry.session");
        Assert.Equal(new[] { "start", "end" }, records.Select(r => (string)r.Value["Action"]));
        Assert.Equal("TestDrive", records[1].Value["SubSessionName"]);
        // A session without a completed lap leaves no session folder behind.
        Assert.Empty(Directory.GetDirectories(Path.Combine(_run.DataFolder, "RaceCrewAI/Data/iRacing/123456/47/67/Sessions")));
    }
}

/// <summary>
/// A practice joined during lap 3 while the FTP server is unreachable, then a qualifying in which no lap
/// is completed before the simulator closes.
/// </summary>
public class JoinedThenQualifyTests : IClassFixture<JoinedThenQualifyRun>
{
    private readonly JoinedThenQualifyRun _run;

    public JoinedThenQualifyTests(JoinedThenQualifyRun run) => _run = run;

    /// <summary>
    /// Single throws unless exactly one session folder is present.
    /// </summary>
    private string SessionFolder => Directory.GetDirectories(Path.Combine(_run.DataFolder, "RaceCrewAI/Data/iRacing/123456/47/67/Sessions")).Single();

    [Fact]
    public void T6_LapRecording_JoinedLapRecordedButNotAnnouncedWhenItsUploadFails()
    {
        // A lap joined in progress is still saved locally under its own lap number.
        Assert.EndsWith("{\"LapTime\": 4.05}]", ServiceRun.DecryptGzip(Path.Combine(SessionFolder, "Practice/Lap_3/Lap_3.enc.gz")));
        // The FTP port is closed, so the lap notice and the track-segment notice are both
        // withheld.
        Assert.Empty(_run.StubReceived("/api/laps/finished"));
        Assert.Empty(_run.StubReceived("/api/track-segments/notify"));
    }

    [Fact]
    public void T10_SessionEnd_FolderKeptWhenAnEarlierSubSessionCompletedALap()
    {
        // The folder stays because the earlier Practice sub-session completed lap 4, even though
        // the qualifying completed none.
        Assert.True(Directory.Exists(Path.Combine(SessionFolder, "Qualify")));
        Assert.True(File.Exists(Path.Combine(SessionFolder, "Practice/Lap_4/Lap_4.enc.gz")));
    }
}
