/*
 * Checks the setup manager's work on the shared "sample session" run: events forwarded to
 * collector hub clients, the captured setup stored locally and on FTP, and the import request
 * logged by the stub server. The assertions read the run's Events under the "Collector:" prefix
 * and the stub server's log. S5 and S6 invoke hub methods that change the setup session, and
 * ByName ordering runs them after S1 to S4.
 */
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;
using ZstdSharp;

namespace ServicesTests;

/// <summary>
/// The setup manager's jobs, in the sample session's run: it was started before the telemetry service,
/// got the setup intent (2, 1, no setup id, "driver-ui") through the CollectorHub, and the telemetry file
/// "mx5 mx52016_lagunaseca 2024-03-15 19-22-11.ibt" lay in ~/Documents/iRacing/telemetry. It runs under
/// the pt-BR culture, whose decimal separator is a comma.
/// </summary>
[Collection("sample session")]
public class SetupManagerServiceTests
{
    /// <summary>
    /// The file name stem shared by the local .enc file and the FTP .json and .zst files: the
    /// driver, track and car ids, then the date and time from the .ibt name.
    /// </summary>
    private const string SetupName = "123456_47_67_2024-03-15_19-22-11";
    private readonly SampleSessionRun _run;

    public SetupManagerServiceTests(SampleSessionRun run) => _run = run;

    /// <summary>
    /// Single throws unless exactly one import completed.
    /// </summary>
    private Guid ImportedSession => _run.Received("Collector:SetupImportCompleted").Single().GetProperty("setupSessionId").GetGuid();

    [Fact]
    public void S1_Start_WaitsForTheTelemetryHubThenForwardsItsEvents()
    {
        var pitExit = _run.Received("Collector:PitExitDetected").Single();
        Assert.Equal("123456", pitExit.GetProperty("iRacingId").GetString());
        Assert.True(pitExit.GetProperty("iRacingTelemetryEnabled").GetBoolean());
        Assert.Single(_run.Received("Collector:UserExitedToMenu"));
    }

    [Fact]
    public void S2_SetupCapture_EncryptedJsonFtpJsonAndZst()
    {
        // Setups are stored under SelvaVex in the same encrypted gzip format as laps.
        var local = ServiceRun.DecryptGzip(Path.Combine(_run.DataFolder, "SelvaVex/Data/iRacing/123456/47/67/Setups", SetupName + ".enc"));
        var setup = JsonDocument.Parse(local).RootElement;
        Assert.Equal("172 kPa", setup.GetProperty("CarSetup").GetProperty("Tires").GetProperty("LeftFront").GetProperty("StartingPressure").GetString());
        // The value is read as the number 3.6 even though the process runs under a culture that
        // writes 3,6.
        Assert.Equal(3.6, setup.GetProperty("WeekendInfo").GetProperty("TrackLength").GetDouble());
        Assert.Equal(67, setup.GetProperty("DriverInfo").GetProperty("Initials").GetProperty("CarID").GetInt32());

        var remote = Path.Combine(_run.FtpFolder, "Data/iRacing/123456/47/67/Setups", SetupName);
        // The FTP .json copy holds the same plaintext as the decrypted local file.
        Assert.Equal(local, File.ReadAllText(remote + ".json"));
        using var zst = new Decompressor();
        var ibt = File.ReadAllBytes(Path.Combine(ServiceRun.Root, "stubs", "sample-telemetry.ibt"));
        // The .zst file is the original .ibt compressed with zstd, and it decompresses to
        // identical bytes.
        Assert.Equal(ibt, zst.Unwrap(File.ReadAllBytes(remote + ".zst")).ToArray());
    }

    [Fact]
    public void S3_SetupImport_StorageAnswerSentToCollectorClients()
    {
        var completed = _run.Received("Collector:SetupImportCompleted").Single();
        Assert.Equal(1, completed.GetProperty("versionNumber").GetInt32());
        Assert.True(completed.GetProperty("setupMakerTriggered").GetBoolean());
        Assert.Equal(123456, completed.GetProperty("driverId").GetInt64());
        Assert.NotEqual(Guid.Empty, completed.GetProperty("setupId").GetGuid());

        var request = Assert.Single(_run.StubReceived("/api/setups/import"));
        Assert.Equal("iRacing", (string)request["simulator"]!);
        Assert.Equal("2024-03-15T19:22:11", (string)request["dateTime"]!);
        // The display name is the stem prefixed with "SelvaVex_".
        Assert.Equal($"SelvaVex_{SetupName}", (string)request["setupDisplayName"]!);
    }

    [Fact]
    public void S4_SetupIntentFromTheUi_TravelsWithTheImport()
    {
        var request = _run.StubReceived("/api/setups/import").Single();
        Assert.Equal(2, (int)request["setupTypeId"]!);
        Assert.Equal(1, (int)request["baseTypeId"]!);
        Assert.Equal("driver-ui", (string)request["userId"]!);
        Assert.Equal("driver-ui", _run.Received("Collector:SetupImportCompleted").Single().GetProperty("userId").GetString());
    }

    [Fact]
    public async Task S5_ContinueSetupCycle_ThroughTheCollectorHub()
    {
        // Uses the setup session id from the completion event; this test needs the session still
        // open, and ordinal ordering runs it before S6.
        var response = await _run.Collector.InvokeAsync<JsonElement>("ContinueSetupCycle", ImportedSession, "driver-ui");
        Assert.Equal(ImportedSession, response.GetProperty("setupSessionId").GetGuid());
        Assert.True(response.GetProperty("triggered").GetBoolean());
        // Last is used because this hub call is what adds the entry to the stub server's log.
        Assert.Equal("driver-ui", (string)_run.StubReceived($"/api/setup-sessions/{ImportedSession}/cycle/continue").Last()["userId"]!);

        var unknown = await _run.Collector.InvokeAsync<JsonElement>("ContinueSetupCycle", Guid.NewGuid(), "driver-ui");
        // An unknown session id yields a JSON null rather than an error.
        Assert.Equal(JsonValueKind.Null, unknown.ValueKind);
    }

    [Fact]
    public async Task S6_CloseSetupSession_ThroughTheCollectorHub()
    {
        // Only the first close succeeds; the second call for the same id returns false.
        Assert.True(await _run.Collector.InvokeAsync<bool>("CloseSetupSession", ImportedSession));
        Assert.False(await _run.Collector.InvokeAsync<bool>("CloseSetupSession", ImportedSession));
    }
}
