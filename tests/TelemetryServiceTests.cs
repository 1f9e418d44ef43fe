/*
 * Checks the telemetry service's work on one replay of the sample session, which also includes the
 * setup manager. The "sample session" collection shares that single SampleSessionRun with
 * SetupManagerServiceTests, so both classes inspect the same run. The tests read the run's hub
 * events, the lap and best-lap files locally and on FTP, the stub server's request log and the
 * Kafka topics. T2 and T12 send requests to the telemetry hub after the run and then wait for the
 * answers to arrive.
 */
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace ServicesTests;

/// <summary>
/// Replays stubs/sample-session.json with the setup manager.
/// </summary>
public class SampleSessionRun : ServiceRun
{
    public SampleSessionRun() : base(Path.Combine(Root, "stubs", "sample-session.json"), withSetupManager: true) { }
}

/// <summary>
/// Binds the collection name to the fixture, which is created once for every class in the
/// collection.
/// </summary>
[CollectionDefinition("sample session")]
public class SampleSessionCollection : ICollectionFixture<SampleSessionRun> { }

/// <summary>
/// The telemetry service's jobs, from one run of the sample session: a practice with three timed laps
/// (8.012, 7.954, 8.101), a pit entry and exit, the exit to the menu on pit road, then the simulator closes.
/// </summary>
[Collection("sample session")]
public class TelemetryServiceTests
{
    private readonly SampleSessionRun _run;

    public TelemetryServiceTests(SampleSessionRun run) => _run = run;

    private string SessionFolder => Directory.GetDirectories(Path.Combine(_run.DataFolder, "RaceCrewAI/Data/iRacing/123456/47/67/Sessions")).Single();

    [Fact]
    public void T1_Start_BackgroundServiceStartsTheSdkAndPollsIt()
    {
        // The telemetry hub's connection event must come before everything else in the queue,
        // including events from the collector hub.
        var first = _run.Events.First();
        Assert.Equal("IRacingConnectionChanged", first.Name);
        Assert.True(first.Payload.GetProperty("isConnected").GetBoolean());
        Assert.True(_run.Received("ReceiveTelemetry").Count() > 100);
    }

    [Fact]
    public async Task T2_ConnectionStatus_OnEveryChangeAndOnRequest()
    {
        var changes = _run.Received("IRacingConnectionChanged").Select(p => p.GetProperty("isConnected").GetBoolean());
        // There was exactly one connect and one disconnect: the simulator opens once and closes
        // once.
        Assert.Equal(new[] { true, false }, changes);

        await _run.Telemetry.InvokeAsync("RequestConnectionState");
        await ServiceRun.WaitUntil(() => _run.Received("ConnectionState").Any(), 10);
        var state = _run.Received("ConnectionState").Last();
        // The simulator has closed by now, so the state is false.
        Assert.False(state.GetProperty("state").GetBoolean());
        Assert.Equal("iRacing", state.GetProperty("simulator").GetString());
    }

    [Fact]
    public void T3_SessionStart_FoldersSessionUpdatedAndStartRecord()
    {
        // The session folder's name is the session timestamp, and it is also used in Kafka keys.
        var stamp = Path.GetFileName(SessionFolder);
        Assert.True(Directory.Exists(Path.Combine(SessionFolder, "Practice")));

        var updated = _run.Received("SessionUpdated").Last();
        Assert.Equal("Practice", updated.GetProperty("subsession").GetString());
        Assert.Equal(stamp, updated.GetProperty("sessionTimestamp").GetString());
        Assert.EndsWith($"Sessions/{stamp}/Practice", _run.Received("SubSessionDirectoryUpdated").First().GetProperty("directory").GetString());

        // The first record on the topic is this session's start record.
        var start = _run.ReadTopic("iracing.telemetry.session").First();
        Assert.Equal($"123456-{stamp}", start.Key);
        Assert.Equal("start", start.Value["Action"]);
        Assert.Equal(47, start.Value["TrackId"]);
        Assert.Equal("Practice", start.Value["SubSessionName"]);
    }

    [Fact]
    public void T4_LiveTelemetry_SignalRAndRawSnapshots()
    {
        var telemetry = _run.Received("ReceiveTelemetry").ToList();
        Assert.Contains(telemetry, t => t.GetProperty("Lap").GetInt32() == 3);
        Assert.Contains(telemetry, t => t.GetProperty("ABSActive").GetBoolean());

        var snapshots = _run.ReadTopic("telemetry.raw");
        Assert.True(snapshots.Count > 100);
        var last = snapshots.Last().Value;
        Assert.Equal($"123456-{Path.GetFileName(SessionFolder)}", snapshots.Last().Key);
        Assert.Equal("Practice", last["SubSessionType"]);
        // Lap 4 began after the third timed lap and was still running when the last snapshot was
        // taken.
        Assert.Equal(4, last["Lap"]);
        // Each snapshot's Payload is a nested record whose RPM field is a float.
        Assert.Contains(snapshots, s => (float)((Avro.Generic.GenericRecord)s.Value["Payload"])["RPM"] > 6000f);
    }

    [Fact]
    public void T5_PitAndMenuEvents_InTheOrderDriven()
    {
        var names = new[] { "PitEntryDetected", "PitExitDetected", "UserExitedToMenu", "UserEnteredTrack" };
        var events = _run.Events.Where(e => names.Contains(e.Name)).ToList();
        // Only telemetry hub events match, because collector events carry a prefix.
        // UserEnteredTrack comes first, and the driver enters pit road twice.
        Assert.Equal(new[] { "UserEnteredTrack", "PitEntryDetected", "PitExitDetected", "PitEntryDetected", "UserExitedToMenu" }, events.Select(e => e.Name));
        Assert.All(events, e => Assert.True(e.Payload.GetProperty("iRacingTelemetryEnabled").GetBoolean()));
        Assert.All(events, e => Assert.Equal("67", e.Payload.GetProperty("carId").GetString()));
    }

    [Fact]
    public void T6_LapRecording_EncryptedFileFtpCopyAndNotices()
    {
        var lap = ServiceRun.DecryptGzip(Path.Combine(SessionFolder, "Practice/Lap_1/Lap_1.enc.gz"));
        var samples = JsonDocument.Parse(lap).RootElement.EnumerateArray().ToList();
        Assert.True(samples.Count > 20);
        // The last sample's LapTime equals the lap time 8.012, compared to three decimal places.
        Assert.Equal(8.012, samples.Last().GetProperty("LapTime").GetDouble(), 3);

        var finalized = _run.Received("LapFinalized").First();
        Assert.Equal(1, finalized.GetProperty("lap").GetInt32());
        Assert.Equal(8.012, finalized.GetProperty("lapTime").GetDouble(), 3);

        // The FTP copy mirrors the local path under RaceCrewAI/Data inside FTP's Data folder, for
        // example Data/iRacing/123456/47/67/Sessions/<stamp>/Practice/Lap_1/Lap_1.gz, and is gzip
        // only.
        var ftpCopy = Path.Combine(_run.FtpFolder, "Data", Path.GetRelativePath(Path.Combine(_run.DataFolder, "RaceCrewAI/Data"), SessionFolder), "Practice/Lap_1/Lap_1.gz");
        Assert.Equal(lap, ServiceRun.Gunzip(File.ReadAllBytes(ftpCopy)));

        var notice = _run.StubReceived("/api/laps/finished").First();
        Assert.Equal(1, (int)notice["lapNumber"]!);
        Assert.Equal(123456, (int)notice["iracingId"]!);
        // The first lap is the first record, so it counts as a best lap.
        Assert.True((bool)notice["bestLapUpdated"]!);
        Assert.Equal(Path.GetFileName(SessionFolder), (string)_run.StubReceived("/api/track-segments/notify").First()["sessionStamp"]!);
    }

    [Fact]
    public void T7_BestLap_RecordsNewAndOldLocallyAndOnFtp()
    {
        var records = File.ReadAllText(Path.Combine(_run.DataFolder, "RaceCrewAI/Data/iRacing/123456/BestLapRecords/Practice/BestLapRecords.json"));
        // Lap 2 at 7.954 is the best of 8.012, 7.954 and 8.101.
        Assert.Equal(7.954, JsonDocument.Parse(records).RootElement.GetProperty("47_67").GetDouble(), 3);
        Assert.Equal(records, File.ReadAllText(Path.Combine(_run.FtpFolder, "Data/iRacing/123456/BestLapRecords/Practice/BestLapRecords.json")));

        var bestLaps = "iRacing/123456/47/67/BestLaps/Practice";
        // New holds the current best lap (7.954) and Old the previous best (8.012).
        Assert.EndsWith("{\"LapTime\": 7.954}]", ServiceRun.DecryptGzip(Path.Combine(_run.DataFolder, "RaceCrewAI/Data", bestLaps, "New/BestLap.enc.gz")));
        Assert.EndsWith("{\"LapTime\": 8.012}]", ServiceRun.DecryptGzip(Path.Combine(_run.DataFolder, "RaceCrewAI/Data", bestLaps, "Old/BestLap.enc.gz")));
        Assert.EndsWith("{\"LapTime\": 7.954}]", ServiceRun.Gunzip(File.ReadAllBytes(Path.Combine(_run.FtpFolder, "Data", bestLaps, "New/BestLap.gz"))));
        Assert.EndsWith("{\"LapTime\": 8.012}]", ServiceRun.Gunzip(File.ReadAllBytes(Path.Combine(_run.FtpFolder, "Data", bestLaps, "Old/BestLap.gz"))));

        // Lap 1 sets the first record and lap 2 beats it; lap 3 at 8.101 does not, which makes two
        // updates.
        Assert.Equal(2, _run.Events.Count(e => e.Name == "BestLapUpdated"));
    }

    [Fact]
    public void T10_SessionEnd_EndRecordAfterTheSimulatorClosed_FolderKeptWithLaps()
    {
        var end = _run.ReadTopic("iracing.telemetry.session").Last();
        Assert.Equal("end", end.Value["Action"]);
        Assert.Equal($"123456-{Path.GetFileName(SessionFolder)}", end.Key);
        // Lap 4 has a file, so the session folder remains.
        Assert.True(File.Exists(Path.Combine(SessionFolder, "Practice/Lap_4/Lap_4.enc.gz")));
    }

    [Fact]
    public void T11_CarConfigurationSync_ShiftLightRpmsSentOnce()
    {
        // Assert.Single checks that the sync was sent exactly once.
        var sync = Assert.Single(_run.StubReceived("/api/simulators/iracing/cars/67/configuration/sync"));
        Assert.Equal(5800, (int)sync["ShiftLightFirstRpm"]!);
        Assert.Equal(6900, (int)sync["ShiftLightShiftRpm"]!);
        Assert.Equal(7200, (int)sync["ShiftLightLastRpm"]!);
        Assert.Equal(7400, (int)sync["ShiftLightBlinkRpm"]!);
    }

    [Fact]
    public async Task T12_SessionDataOnRequest()
    {
        // Directory updates are counted before the request.
        int directories = _run.Received("SubSessionDirectoryUpdated").Count();
        await _run.Telemetry.InvokeAsync("RequestSessionData");
        await ServiceRun.WaitUntil(() => _run.Received("SessionData").Any(), 10);

        var data = _run.Received("SessionData").Single();
        Assert.Equal("123456", data.GetProperty("iracingId").GetString());
        Assert.Equal("47", data.GetProperty("trackId").GetString());
        Assert.Equal("Practice", data.GetProperty("subsession").GetString());
        // Exactly one more directory update must follow, so answering the request also re-sends
        // the sub-session directory.
        await ServiceRun.WaitUntil(() => _run.Received("SubSessionDirectoryUpdated").Count() == directories + 1, 10);
    }

    [Fact]
    public async Task T13_UpdateCheck_NewerInstallerDownloadedAndStarted()
    {
        // The stub server answered with the tag that the fixture passed as Stub:ReleaseTag.
        Assert.Equal("v1.0.1", (string)Assert.Single(_run.StubReceived("/releases/latest"))["tag_name"]!);
        // The download lands under TMPDIR, which is Dir/tmp, in a folder named after the tag.
        var installer = Path.Combine(_run.Dir, "tmp", "TelemetryServiceUpdate", "v1.0.1", "TelemetryServiceSetup.exe");
        var opened = Path.Combine(Path.GetDirectoryName(installer)!, "opened.log");
        // opened.log, next to the installer, records which path was opened. The test waits for it
        // because the file may appear after the fixture has finished waiting.
        await ServiceRun.WaitUntil(() => File.Exists(opened), 10);
        Assert.Equal("installer", File.ReadAllText(installer));
        Assert.Equal(installer, File.ReadAllText(opened).Trim());
    }
}
