/*
 * Starts the services as separate processes under one new temporary directory, which serves as
 * their home, temp folder and FTP root, and exposes what they produced so that test classes can
 * assert on it. InitializeAsync runs in a fixed order: folders, FTP server, stub server, schema
 * registration, the optional setup manager and its hub, the telemetry service and its hub, then a
 * wait for the release-asset request. The stub server's console output first yields the Kafka
 * bootstrap address and then serves as the request log that StubReceived parses. Both hubs write
 * into the shared Events queue, and DisposeAsync closes the hubs and kills every started process
 * tree. The two assembly attributes make tests run one at a time and in name order.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avro.Generic;
using Confluent.Kafka;
using Confluent.Kafka.SyncOverAsync;
using Confluent.SchemaRegistry;
using Confluent.SchemaRegistry.Serdes;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCaseOrderer("ServicesTests.ByName", "ServicesTests")]

namespace ServicesTests;

/// <summary>
/// One run of the services as the README starts them, each its own process from its build output:
/// the FTP server, the stub server with the schemas registered, optionally the setup manager, then the
/// telemetry service playing a recorded session, with the run's own arguments. It records what the hubs'
/// clients and the stand-ins received, and waits until the run has come to the update check after the
/// simulator closed.
/// </summary>
public class ServiceRun : IAsyncLifetime
{
    /// <summary>
    /// The UTF-8 bytes of this 32-character string are the AES key in DecryptGzip; 32 bytes selects
    /// AES-256.
    /// </summary>
    public const string EncryptionKey = "local-telemetry-key-32-bytes-001";
    /// <summary>
    /// Computed once per test process by walking up from the test binaries; Output and every
    /// fixture's session path are built from it.
    /// </summary>
    public static readonly string Root = FindRoot();
    /// <summary>
    /// The base directory is bin/&lt;configuration&gt;/&lt;framework&gt;/, so the parent's name is
    /// the configuration (for example Debug), and Output runs the services from that same
    /// configuration's build.
    /// </summary>
    private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;

    /// <summary>
    /// Handed to every child process as IRSDK_SESSION_FILE.
    /// </summary>
    private readonly string _sessionFile;
    private readonly bool _withSetupManager;
    /// <summary>
    /// Appended after TelemetryService.dll on the telemetry service's command line, for example
    /// "--Ftp:Port=1".
    /// </summary>
    private readonly string[] _telemetryArgs;
    /// <summary>
    /// Every process that Start launched, so that DisposeAsync can stop them all.
    /// </summary>
    private readonly List<Process> _processes = new();
    /// <summary>
    /// Stub server stdout lines in arrival order, filled from the process's output-reading thread,
    /// which is why the queue is concurrent.
    /// </summary>
    private readonly ConcurrentQueue<string> _stubOutput = new();

    public ServiceRun(string sessionFile, bool withSetupManager, params string[] telemetryArgs)
    {
        _sessionFile = sessionFile;
        _withSetupManager = withSetupManager;
        _telemetryArgs = telemetryArgs;
        // Each run gets its own new folder, so runs of different fixtures never see each other's
        // files.
        Dir = Directory.CreateTempSubdirectory("services-run-").FullName;
    }

    public string Dir { get; }
    /// <summary>
    /// Read from the stub server's console, so it is still null while the FTP and stub processes
    /// are being started.
    /// </summary>
    public string Bootstrap { get; private set; }
    /// <summary>
    /// Start sets HOME to Dir/home, and .NET on Linux places LocalApplicationData at
    /// $HOME/.local/share, so the services' data files appear here.
    /// </summary>
    public string DataFolder => Path.Combine(Dir, "home", ".local", "share");
    /// <summary>
    /// The root that pyftpdlib serves; uploads appear here as ordinary files.
    /// </summary>
    public string FtpFolder => Path.Combine(Dir, "ftp");
    public HubConnection Telemetry { get; private set; }
    public HubConnection Collector { get; private set; }
    /// <summary>
    /// Every hub message in arrival order, named with the prefix given to ConnectAsync:
    /// "Collector:" for the collector hub and none for the telemetry hub.
    /// </summary>
    public ConcurrentQueue<(string Name, JsonElement Payload)> Events { get; } = new();

    public virtual async Task InitializeAsync()
    {
        // These are the release folder, the temp folder, the data folder and the simulator's
        // telemetry folder; all of them are under Dir.
        foreach (var folder in new[] { "ftp", "release", "tmp", "home/.local/share", "home/Documents/iRacing/telemetry" })
            Directory.CreateDirectory(Path.Combine(Dir, folder));
        // This folder is passed to the stub server as Stub:ReleaseFolder, and T13 checks that the
        // downloaded installer contains exactly this text.
        File.WriteAllText(Path.Combine(Dir, "release", "TelemetryServiceSetup.exe"), "installer");

        Start("/usr/bin/python3", Dir, null, "-m", "pyftpdlib", "-i", "127.0.0.1", "-p", "2121", "-w", "-d", FtpFolder, "-u", "telemetry", "-P", "telemetry");
        // This is the only process whose stdout is kept; Bootstrap and StubReceived both depend on
        // it.
        Start("dotnet", Output("stubs/StubServer"), _stubOutput.Enqueue, "StubServer.dll",
            $"--Stub:ReleaseFolder={Path.Combine(Dir, "release")}", "--Stub:ReleaseTag=v1.0.1");
        // First on the next line throws if the bootstrap line has not been printed by the time
        // "Now listening" appears.
        await WaitUntil(() => _stubOutput.Any(l => l.Contains("Now listening")), 60);
        Bootstrap = _stubOutput.First(l => l.StartsWith("Kafka bootstrap servers: ")).Split(": ")[1];
        // The FTP server is polled with a TCP connect, because its output is discarded.
        await WaitUntil(() => CanConnect(2121), 30);

        using var http = new HttpClient();
        // Each Avro schema is registered under "<topic>-value" on the registry API at port 5080,
        // so that Kafka values for iracing.telemetry.session and telemetry.raw can be resolved,
        // including by ReadTopic.
        foreach (var (subject, schema) in new[] { ("iracing.telemetry.session-value", "TelemetrySession"), ("telemetry.raw-value", "TelemetryRawSnapshot") })
        {
            // The .avsc text is posted as {"schema": text}; EnsureSuccessStatusCode fails the
            // fixture if it is rejected.
            var avsc = File.ReadAllText(Path.Combine(Root, "001_TelemetryService", "src", "Avro", schema + ".avsc"));
            (await http.PostAsJsonAsync($"http://127.0.0.1:5080/subjects/{subject}/versions", new { schema = avsc })).EnsureSuccessStatusCode();
        }

        // The setup manager and its hub intent are in place before the telemetry service starts,
        // so they exist before any session data is produced.
        if (_withSetupManager)
        {
            // S2 compares this file byte for byte with the .zst upload.
            File.Copy(Path.Combine(Root, "stubs", "sample-telemetry.ibt"),
                Path.Combine(Dir, "home/Documents/iRacing/telemetry/mx5 mx52016_lagunaseca 2024-03-15 19-22-11.ibt"));
            // Under a culture whose decimal separator is a comma.
            Start("env", Output("002_SetupManagerServiceServices"), null, "LC_ALL=pt_BR.UTF-8", "dotnet", "SetupManagerService.dll");
            // The prefix keeps this hub's PitExitDetected and UserExitedToMenu apart from the
            // telemetry hub's events of the same names.
            Collector = await ConnectAsync("http://localhost:5002/collector", "Collector:", "SetupImportCompleted", "PitExitDetected", "UserExitedToMenu");
            // S4 looks for these four arguments in the import request and the completion event.
            await Collector.InvokeAsync("SetSetupIntent", 2, 1, (Guid?)null, "driver-ui");
        }

        // For example, JoinedThenQualifyRun runs "dotnet TelemetryService.dll --Ftp:Port=1".
        Start("dotnet", Output("001_TelemetryService"), null, _telemetryArgs.Prepend("TelemetryService.dll").ToArray());
        // Handlers are registered before StartAsync, so the earliest messages, such as the first
        // IRacingConnectionChanged that T1 expects, are not missed.
        Telemetry = await ConnectAsync("http://localhost:5001/telemetry", "",
            "IRacingConnectionChanged", "ConnectionState", "SessionUpdated", "SubSessionDirectoryUpdated", "ReceiveTelemetry",
            "PitEntryDetected", "PitExitDetected", "UserExitedToMenu", "UserEnteredTrack", "LapFinalized", "RaceEnded", "SessionData");
        // BestLapUpdated carries no argument, so it is stored with a default JsonElement payload;
        // T7 counts these events.
        Telemetry.On("BestLapUpdated", () => Events.Enqueue(("BestLapUpdated", default)));

        // The update check comes last, after the simulator closed and the session ended.
        await WaitUntil(() => StubReceived("/releases/assets/").Any(), 180);
    }

    /// <summary>
    /// The hubs close first, then each process tree is killed; WaitForExit makes sure the ports are
    /// free before the next fixture starts its own run.
    /// </summary>
    public virtual async Task DisposeAsync()
    {
        // Collector is null in runs without the setup manager, and both hubs are null if
        // InitializeAsync failed early.
        foreach (var hub in new[] { Telemetry, Collector })
        {
            if (hub != null)
                await hub.DisposeAsync();
        }
        foreach (var process in _processes)
        {
            process.Kill(entireProcessTree: true);
            process.WaitForExit();
        }
    }

    /// <summary>
    /// The name must include any hub prefix. The query is lazy, so every enumeration reads the
    /// queue as it is at that moment.
    /// </summary>
    public IEnumerable<JsonElement> Received(string name) => Events.Where(e => e.Name == name).Select(e => e.Payload);

    /// <summary>The bodies that the stub server printed for paths that contain the given text.</summary>
    public IEnumerable<JsonObject> StubReceived(string path) => _stubOutput
        .Where(l => l.StartsWith("[stub] "))
        .Select(l => l.Substring(7).Split(' ', 2))
        .Where(p => p[0].Contains(path))
        .Select(p => JsonNode.Parse(p[1])!.AsObject());

    /// <summary>
    /// Reads the whole topic from the start on every partition and decodes each value as an Avro
    /// GenericRecord through the stub registry.
    /// </summary>
    public List<(string Key, GenericRecord Value)> ReadTopic(string topic)
    {
        using var registry = new CachedSchemaRegistryClient(new SchemaRegistryConfig { Url = "http://127.0.0.1:5080" });
        using var admin = new AdminClientBuilder(new AdminClientConfig { BootstrapServers = Bootstrap }).Build();
        // Only one topic is requested, so Topics[0] is that topic.
        int partitions = admin.GetMetadata(topic, TimeSpan.FromSeconds(10)).Topics[0].Partitions.Count;
        // A fresh group id means no committed offsets apply to this consumer.
        using var consumer = new ConsumerBuilder<string, GenericRecord>(new ConsumerConfig { BootstrapServers = Bootstrap, GroupId = Guid.NewGuid().ToString() })
            .SetValueDeserializer(new AvroDeserializer<GenericRecord>(registry).AsSyncOverAsync())
            .Build();
        // Assign with Offset.Beginning starts each partition at its first message without waiting
        // for a group rebalance.
        consumer.Assign(Enumerable.Range(0, partitions).Select(p => new TopicPartitionOffset(topic, p, Offset.Beginning)));

        var records = new List<(string, GenericRecord)>();
        // The first Consume waits up to 5 s and each later one up to 2 s; the loop ends at the
        // first timeout, so a 2 s gap means the read is done. Records from different partitions
        // interleave in consume order.
        for (var result = consumer.Consume(TimeSpan.FromSeconds(5)); result != null; result = consumer.Consume(TimeSpan.FromSeconds(2)))
            records.Add((result.Message.Key, result.Message.Value));
        return records;
    }

    /// <summary>AES-CBC with a zero IV, then gzip: the lap files' and the setup files' format.</summary>
    public static string DecryptGzip(string path)
    {
        using var aes = Aes.Create();
        aes.Key = Encoding.UTF8.GetBytes(EncryptionKey);
        // DecryptCbc strips PKCS7 padding by default, leaving exactly the gzip stream.
        var gzip = aes.DecryptCbc(File.ReadAllBytes(path), new byte[16]);
        return Gunzip(gzip);
    }

    public static string Gunzip(byte[] gzip)
    {
        // Disposing the reader disposes the GZipStream and the MemoryStream under it.
        using var reader = new StreamReader(new GZipStream(new MemoryStream(gzip), CompressionMode.Decompress));
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Polls every 200 ms and checks the condition before the deadline, so a condition that turns
    /// true just in time still passes; with 10 s that is about 50 checks before the
    /// TimeoutException.
    /// </summary>
    public static async Task WaitUntil(Func<bool> condition, int seconds)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException($"Condition not met within {seconds} s");
            await Task.Delay(200);
        }
    }

    /// <summary>
    /// StartAsync is retried every 100 ms while the server refuses with HttpRequestException; after
    /// 60 s the filter no longer matches and the exception propagates. Any other exception type
    /// propagates at once.
    /// </summary>
    private async Task<HubConnection> ConnectAsync(string url, string prefix, params string[] events)
    {
        var connection = new HubConnectionBuilder().WithUrl(url).Build();
        foreach (var name in events)
            connection.On<JsonElement>(name, payload => Events.Enqueue((prefix + name, payload)));

        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            try
            {
                await connection.StartAsync();
                return connection;
            }
            catch (HttpRequestException) when (DateTime.UtcNow < deadline)
            {
                await Task.Delay(100);
            }
        }
    }

    private void Start(string fileName, string workingDirectory, Action<string> output, params string[] args)
    {
        // Each argument is passed separately, so paths that contain spaces need no quoting.
        var info = new ProcessStartInfo(fileName, args)
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // This HOME puts the services' data and Documents folders inside Dir.
        info.Environment["HOME"] = Path.Combine(Dir, "home");
        // Path.GetTempPath follows TMPDIR, so temp files, such as the update download in T13, land
        // in Dir/tmp.
        info.Environment["TMPDIR"] = Path.Combine(Dir, "tmp");
        // Commands in stubs/bin are found before the system's commands of the same name.
        info.Environment["PATH"] = Path.Combine(Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
        info.Environment["IRSDK_SESSION_FILE"] = _sessionFile;
        // The double underscore maps to the configuration key Kafka:BootstrapServers.
        info.Environment["Kafka__BootstrapServers"] = Bootstrap;

        var process = new Process { StartInfo = info };
        // A null Data value marks the end of the stream and is skipped; output is dropped when no
        // callback is given.
        process.OutputDataReceived += (_, e) => { if (e.Data != null) output?.Invoke(e.Data); };
        // Stderr is read and discarded so that a child never blocks on a full pipe.
        process.ErrorDataReceived += (_, _) => { };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _processes.Add(process);
    }

    /// <summary>
    /// Returns true once something accepts a TCP connection on the loopback address; a refused
    /// connection raises SocketException and returns false.
    /// </summary>
    private static bool CanConnect(int port)
    {
        try
        {
            using var client = new TcpClient("127.0.0.1", port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>
    /// For example Root/001_TelemetryService/bin/Debug/net10.0.
    /// </summary>
    private static string Output(string project) => Path.Combine(Root, project, "bin", Configuration, "net10.0");

    /// <summary>
    /// If no ancestor contains Services.slnx, dir becomes null at the filesystem root and the loop
    /// throws.
    /// </summary>
    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Services.slnx")))
            dir = dir.Parent!;
        return dir.FullName;
    }
}

/// <summary>Runs a class's tests in the order of their names, so that a hub call that changes state comes last.</summary>
public class ByName : Xunit.Sdk.ITestCaseOrderer
{
    /// <summary>
    /// Ordinal order places "T10_" before "T2_" because '1' sorts before '2', so T10 to T13 run
    /// between T1 and T2.
    /// </summary>
    public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : Xunit.Abstractions.ITestCase =>
        testCases.OrderBy(t => t.TestMethod.Method.Name, StringComparer.Ordinal);
}
