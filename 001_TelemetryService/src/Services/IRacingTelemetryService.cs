using HerboldRacing;
using Microsoft.AspNetCore.SignalR;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Microsoft.Extensions.Configuration;
using TelemetryService.Providers;
using TelemetryService.Avro;
using TelemetryService.Helpers;
using TelemetryService.Hubs;
using TelemetryService.AutoUpdate;

namespace TelemetryService.Services
{
    /// <summary>
    /// Holds all session, lap and stream state for one simulator connection; the public methods are
    /// the entry points, and the private ones are reached only through them.
    /// </summary>
    public class IRacingTelemetryService : IIRacingTelemetryService
    {
        private readonly IConfiguration _configuration;
        private readonly IRSDKSharper _iRacingSdk;
        private readonly IHubContext<TelemetryHub> _signalRHub;
        private readonly LapNotifier _lapNotifier;
        private readonly TrackSegmentNotifier _segmentNotifier;
        private readonly FtpUploader _ftpUploader;
        private readonly CarConfigurationSyncClient _carConfigSyncClient;
        /// <summary>
        /// Root for all local data; remote FTP paths are built from paths relative to this folder
        /// with a Data prefix, so local and remote trees mirror each other.
        /// </summary>
        private readonly string _storagePath;
        private readonly string _logFilePath;
        /// <summary>
        /// Its UTF-8 bytes become the AES key, so the text must encode to a valid AES key length
        /// (16, 24 or 32 bytes) or setting the key throws inside StartEncLap and no lap file is
        /// opened.
        /// </summary>
        private readonly string _encryptionKey;
        private readonly bool _loggingEnabled;
        /// <summary>
        /// Latest IsDiskLoggingEnabled reading, copied into the pit and track events so listeners
        /// know whether the simulator also logs to disk.
        /// </summary>
        private bool _isIRacingTelemetryEnabled;
        /// <summary>
        /// Last in-range lap, RPM and gear; GetReducedTelemetry substitutes these when the SDK
        /// reports a value outside its accepted range.
        /// </summary>
        private int _lastValidLap = 0;
        private float _lastValidRPM = 0;
        private int _lastValidGear = 0;
        /// <summary>
        /// Driver id from the last lookup that found the local car; IsCurrentDriverMe answers from
        /// it when the SDK has no driver data.
        /// </summary>
        private string _lastKnownDriverId = null;
        private readonly KafkaProducer _kafkaProducer;
        /// <summary>
        /// Streams of the lap file being written, chained gzip into cipher into file; null while no
        /// lap file is open, such as on lap 0 or after finalization has detached them.
        /// </summary>
        private GZipStream _gzStream;
        private CryptoStream _cryptoStream;
        private FileStream _encFileStream;
        private Aes _aes;
        /// <summary>
        /// Becomes true only when StartGlobalSessionDirectories completes; while false, every
        /// ProcessTelemetryAsync tick tries to create the session again.
        /// </summary>
        private bool _isSessionActive = false;
        private bool _isOfficialRace = false;
        /// <summary>
        /// Wall-clock start of the current lap; CurrentTime in each sample is the seconds elapsed
        /// since this moment.
        /// </summary>
        private DateTime _lapStartTime = DateTime.UtcNow;
        private int _lastLapCheckedForTime = -1;
        /// <summary>
        /// Count of one and not reentrant: code holding it must not await EndSessionAsync or
        /// ForceFinalizeAndEndSessionAsync, which wait on it too.
        /// </summary>
        private readonly SemaphoreSlim _telemetryLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Raised when an official race's clock runs out; the session then ends at the next lap
        /// change or when LapDistPct reaches 0.98.
        /// </summary>
        private bool _sessionFinishedButStillInLap = false;
        /// <summary>
        /// Connection state seen on the previous polling tick; a difference from the current state
        /// is what triggers the IRacingConnectionChanged event.
        /// </summary>
        private bool _lastIRacingConnectionState = false;

        /// <summary>
        /// True until CacheSessionIdsAsync first finishes, so the first call skips its
        /// driver-identity guard and always records ids.
        /// </summary>
        private bool _firstSessionIdsCache = true;
        private string _lastNotifiedSubSessionContext = "";
        /// <summary>
        /// UTC start time of the session folder in yyyyMMdd_HHmmss form; part of both the session
        /// key and the per-sample key sent to the producer.
        /// </summary>
        private string _currentSessionTimestamp = "";
        /// <summary>
        /// The value Unknown marks an id not yet read; StartGlobalSessionDirectories keeps waiting
        /// while the car or track id still holds it.
        /// </summary>
        private string _cachedTrackId = "Unknown";
        private string _cachediRacingId = "Unknown";
        private string _cachedCarId = "Unknown";
        private string _cachedSubsession = "Unknown";

        private string _currentSessionRootPath = string.Empty;
        private string _currentSubSessionPath = string.Empty;
        private string _currentEncFile = string.Empty;
        /// <summary>
        /// Zero means no lap file is open; StartEncLap refuses to start a file for lap 0, so time
        /// before the first lap increase is not recorded.
        /// </summary>
        private int _currentLap = 0;
        /// <summary>
        /// Turns false after more than 120 s below 1 km/h; while false, ProcessTelemetryAsync stops
        /// before lap handling and snapshot writing, but the lap file stays open.
        /// </summary>
        private bool _isCapturing = true;
        private float _bestLapTime = float.MaxValue;
        private int _bestLapNumber = -1;
        private DateTime _lastMovementTime = DateTime.UtcNow;

        private string _currentSubSessionType = "";
        private string _lastValidSessionType = "Unknown";

        /// <summary>
        /// Previous-tick values for edge detection, so pit and track events fire once per change
        /// instead of on every tick.
        /// </summary>
        private bool _wasOnPitRoad = false;
        private bool _wasInCar = false;
        private bool _notifiedExitToMenu = false;
        private float _previousLapDistPct = 0f;
        /// <summary>
        /// LapDist of the last sample written to the lap file; WriteEncSnapshot skips a moving
        /// sample with the same value.
        /// </summary>
        private float? _lastWrittenLapDist = null;
        private float _backwardDistanceTraveled = 0f;
        /// <summary>
        /// Becomes true on the first lap increase in a session; EndSessionAsync deletes the whole
        /// session folder when it is still false.
        /// </summary>
        private bool _hasCompletedLap = false;
        private double _lastSessionTimeRemain = 0;
        /// <summary>
        /// Set at the moment the connection drops; the session is finalized only once more than
        /// DISCONNECT_GRACE_SECONDS have passed without reconnecting.
        /// </summary>
        private DateTime? _lastDisconnectTime = null;
        private const int DISCONNECT_GRACE_SECONDS = 5;
        private string _lastNotifiedSessionTimestamp = "";
        private string _lastNotifiedIracingId = "";
        /// <summary>
        /// Last session index that resolved to a real session; returned as fallback while the SDK
        /// data is incomplete.
        /// </summary>
        private int? _lastValidSessionNum = null;
        /// <summary>
        /// Options for the lap-file records: indented output, and NaN or infinity written as named
        /// literals instead of making serialization throw.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals
        };
        /// <summary>
        /// Best times keyed by trackId_carId, loaded from and saved to the JSON file of the current
        /// sub-session type.
        /// </summary>
        private Dictionary<string, float> _bestLapRecords = new Dictionary<string, float>();
        private string _bestLapRecordsFilePath;
        private readonly object _bestLapLock = new object();
        /// <summary>
        /// Background finalization started at the last lap change; awaited before a sub-session
        /// change so it completes while the old sub-session's fields are still in place.
        /// </summary>
        private Task _lastFinalizationTask = Task.CompletedTask;

        /// <summary>
        /// Reset to false when a session is created and set on the first tick that passes the
        /// driver check, so car configuration syncs once per session.
        /// </summary>
        private bool _carConfigSynced = false;

        public IRacingTelemetryService(
            IConfiguration configuration,
            IRSDKSharper iRacingSdk,
            IHubContext<TelemetryHub> signalRHub,
            FtpUploader ftpUploader,
            LapNotifier lapNotifier,
            TrackSegmentNotifier segmentNotifier,
            KafkaProducer kafkaProducer,
            CarConfigurationSyncClient carConfigSyncClient)
        {
            // Only configuration and the car configuration client are null-checked; the other
            // dependencies are stored as given.
            if (configuration == null)
                throw new ArgumentNullException(nameof(configuration), "Configuration cannot be null.");

            _configuration = configuration;
            _iRacingSdk = iRacingSdk;
            _signalRHub = signalRHub;
            _ftpUploader = ftpUploader;
            _lapNotifier = lapNotifier;
            _segmentNotifier = segmentNotifier;
            _kafkaProducer = kafkaProducer;
            _carConfigSyncClient = carConfigSyncClient ?? throw new ArgumentNullException(nameof(carConfigSyncClient));

            // Logging stays on when EnableLogging is missing or not a boolean; only a parsable
            // false turns it off.
            _loggingEnabled = bool.TryParse(configuration["EnableLogging"], out var enableLogging) ? enableLogging : true;

            // CreateDirectory does nothing when the folder already exists, so construction is
            // repeatable.
            _storagePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RaceCrewAI", "Data");
            Directory.CreateDirectory(_storagePath);

            _logFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RaceCrewAI", "TelemetryLogs.txt");
            if (_loggingEnabled)
                Directory.CreateDirectory(Path.GetDirectoryName(_logFilePath));

            // May be null at this point; a missing key is reported only when StartEncLap first
            // opens a lap file, where the error is caught and logged.
            _encryptionKey = _configuration["EncryptionKey"];

            Logger.EnableLogging = _loggingEnabled;
            Logger.LogInformation("Initialized IRacingTelemetryService");
        }

        /// <summary>
        /// Reads driver, track and car ids and the sub-session type into the cache fields, persists
        /// the user id, and broadcasts SessionUpdated when something changed or forceSend is set.
        /// It is called repeatedly while StartGlobalSessionDirectories waits for ids, after the
        /// session timestamp is set, and after each sub-session change.
        /// </summary>
        private async Task CacheSessionIdsAsync(bool forceSend = false)
        {
            try
            {
                var data = _iRacingSdk.Data;
                // After the first run, a known persisted user who is not the driver now in the car
                // keeps the cached context, so another driver's stint does not replace the ids.
                if (!_firstSessionIdsCache && PersistentUserIdHelper.GetPersistedUserId() != "Unknown" && !IsCurrentDriverMe())
                {
                    Logger.LogInformation("Driver is not current; preserving existing session context.");
                    return;
                }
                if (data?.SessionInfo?.DriverInfo == null) return;

                // PlayerCarIdx selects the local car; if no driver entry has that CarIdx, the user
                // and car ids fall back to Unknown while the track id is still read.
                var localCarIdx = data.GetInt("PlayerCarIdx");
                var currentDriver = data.SessionInfo.DriverInfo.Drivers.FirstOrDefault(d => d.CarIdx == localCarIdx);

                var iracingId = currentDriver?.UserID.ToString() ?? "Unknown";
                var trackId = data.SessionInfo.WeekendInfo.TrackID.ToString();
                var carId = currentDriver?.CarID.ToString() ?? "Unknown";
                var sessionTimestamp = _currentSessionTimestamp;
                var newSessionType = GetCurrentSessionIndexAndType().Item2;

                // Identity and timestamp are compared with the last values actually sent, the
                // others with the cache; a new session timestamp alone therefore triggers a send.
                bool hasChanged = forceSend ||
                                  trackId != _cachedTrackId ||
                                  iracingId != _lastNotifiedIracingId ||
                                  carId != _cachedCarId ||
                                  newSessionType != _cachedSubsession ||
                                  sessionTimestamp != _lastNotifiedSessionTimestamp;

                // The cache is overwritten on every successful call, whether or not a message is
                // sent afterwards.
                _cachediRacingId = iracingId;
                _cachedTrackId = trackId;
                _cachedCarId = carId;
                _cachedSubsession = newSessionType;
                _currentSubSessionType = newSessionType;

                // The persisted id is what IsCurrentDriverMe and every local folder and FTP path
                // use, so it follows whatever id was cached here, including Unknown.
                PersistentUserIdHelper.SetPersistedUserId(iracingId);

                Logger.LogInformation(
                    $"Cached IDs: IRacingId={_cachediRacingId}, TrackId={_cachedTrackId}, " +
                    $"CarId={_cachedCarId}, Subsession={_cachedSubsession}");

                if (hasChanged)
                {
                    await _signalRHub.Clients.All.SendAsync("SessionUpdated", new
                    {
                        IracingId = _cachediRacingId,
                        TrackId = _cachedTrackId,
                        CarId = _cachedCarId,
                        Subsession = _cachedSubsession,
                        SessionTimestamp = _currentSessionTimestamp
                    });

                    Logger.LogInformation("Sent SessionUpdated message via SignalR with updated subsession info.");
                    // Only identity and timestamp are remembered as notified, because only those
                    // two comparisons above use the notified values.
                    _lastNotifiedIracingId = iracingId;
                    _lastNotifiedSessionTimestamp = sessionTimestamp;
                }

                // marca que já capturamos a primeira vez
                _firstSessionIdsCache = false;
            }
            catch (Exception ex)
            {
                // On any failure the persisted id and the cached track, car and sub-session return
                // to Unknown, which keeps StartGlobalSessionDirectories waiting; the cached driver
                // id keeps its previous value.
                Logger.LogError(ex, "Error caching session IDs");
                PersistentUserIdHelper.SetPersistedUserId("Unknown");
                _cachedTrackId = "Unknown";
                _cachedCarId = "Unknown";
                _cachedSubsession = "Unknown";
            }
        }

        /// <summary>
        /// Sends the cached ids plus the car's shift-light RPM, then the sub-session directory; the
        /// cache is not refreshed first, so before any session the ids are Unknown and the
        /// timestamp is empty.
        /// </summary>
        public async Task SendSessionDataAsync()
        {
            var sessionData = new
            {
                IracingId = _cachediRacingId,
                TrackId = _cachedTrackId,
                CarId = _cachedCarId,
                Subsession = _cachedSubsession,
                SessionTimestamp = _currentSessionTimestamp,
                PlayerCarSLShiftRPM = _iRacingSdk.Data.GetFloatOrDefault("PlayerCarSLShiftRPM")
            };

            await _signalRHub.Clients.All.SendAsync("SessionData", sessionData);
            // Runs synchronously and only logs its own errors, so a failed directory notice does
            // not fail this call.
            NotifySubSessionDirectory();

            Logger.LogInformation("SessionData sent to clients.");
        }

        /// <summary>
        /// Reports the connection state last seen by the polling loop, which is false before its
        /// first tick.
        /// </summary>
        public async Task SendIRacingConnectionStatusAsync()
        {
            var connectionState = new
            {
                State = _lastIRacingConnectionState,
                Simulator = "iRacing"
            };

            await _signalRHub.Clients.All.SendAsync("ConnectionState", connectionState);
            Logger.LogInformation("ConnectionState sent to clients.");
        }

        /// <summary>
        /// Compares the UserID of the driver in the local car with the persisted user id. When
        /// driver data or the car entry is missing it answers from _lastKnownDriverId instead, and
        /// it updates that field whenever a driver is found.
        /// </summary>
        private bool IsCurrentDriverMe()
        {
            var data = _iRacingSdk.Data;
            if (data == null || data.SessionInfo.DriverInfo == null)
            {
                return _lastKnownDriverId == PersistentUserIdHelper.GetPersistedUserId();
            }

            var localCarIdx = data.GetInt("PlayerCarIdx");
            var currentDriver = data.SessionInfo.DriverInfo.Drivers
                                    .FirstOrDefault(d => d.CarIdx == localCarIdx);

            if (currentDriver == null)
            {
                return _lastKnownDriverId == PersistentUserIdHelper.GetPersistedUserId();
            }

            _lastKnownDriverId = currentDriver.UserID.ToString();
            string persistedUserId = PersistentUserIdHelper.GetPersistedUserId();

            return _lastKnownDriverId == persistedUserId;
        }

        /// <summary>
        /// Points _bestLapRecordsFilePath at BestLapRecords/&lt;sub-session
        /// type&gt;/BestLapRecords.json for the persisted user, reloads it, keeps the lower time
        /// under trackId_carId and writes the file back. For example, a stored 92.5 with lapTime
        /// 91.8 becomes 91.8, while lapTime 93.0 leaves 92.5 in place and the file is still
        /// rewritten.
        /// </summary>
        private async Task UpdateBestLapRecord(string trackId, string carId, float lapTime)
        {
            var user = PersistentUserIdHelper.GetPersistedUserId();

            var subSessionDir = Path.Combine(
                _storagePath,
                "iRacing",
                user,
                "BestLapRecords",
                _currentSubSessionType
            );
            Directory.CreateDirectory(subSessionDir);

            _bestLapRecordsFilePath = Path.Combine(subSessionDir, "BestLapRecords.json");

            // Reloading right before comparing makes the file, not earlier memory, the source of
            // the current record.
            LoadBestLapRecords();

            string key = $"{trackId}_{carId}";
            if (_bestLapRecords.ContainsKey(key))
            {
                if (lapTime < _bestLapRecords[key])
                {
                    _bestLapRecords[key] = lapTime;
                    Logger.LogInformation($"Updated record for {key} to {lapTime}");
                }
            }
            else
            {
                _bestLapRecords[key] = lapTime;
                Logger.LogInformation($"Created record for {key} with lap time {lapTime}");
            }

            SaveBestLapRecords();
        }

        /// <summary>
        /// Builds the default sub-session path when none is set, then replaces the whole
        /// dictionary; a missing file, unreadable JSON or a JSON null all yield an empty
        /// dictionary.
        /// </summary>
        private void LoadBestLapRecords()
        {
            if (string.IsNullOrWhiteSpace(_bestLapRecordsFilePath))
            {
                var user = PersistentUserIdHelper.GetPersistedUserId();

                var subSessionDir = Path.Combine(
                    _storagePath,
                    "iRacing",
                    user,
                    "BestLapRecords",
                    _currentSubSessionType
                );
                Directory.CreateDirectory(subSessionDir);

                _bestLapRecordsFilePath = Path.Combine(subSessionDir, "BestLapRecords.json");
            }
            if (!File.Exists(_bestLapRecordsFilePath))
            {
                Logger.LogInformation("No BestLapRecords file found at " + _bestLapRecordsFilePath + ". Starting fresh.");
                _bestLapRecords = new Dictionary<string, float>();
            }
            else
            {
                try
                {
                    string json = File.ReadAllText(_bestLapRecordsFilePath);
                    _bestLapRecords = JsonSerializer.Deserialize<Dictionary<string, float>>(json) ?? new Dictionary<string, float>();
                    Logger.LogInformation("Loaded BestLapRecords.json from " + _bestLapRecordsFilePath);
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Error loading BestLapRecords.json at " + _bestLapRecordsFilePath);
                    _bestLapRecords = new Dictionary<string, float>();
                }
            }
        }

        /// <summary>
        /// Writes the dictionary as indented JSON and marks the file read-only; the attribute is
        /// cleared first because writing to a read-only file throws. Errors are logged, not thrown.
        /// </summary>
        private void SaveBestLapRecords()
        {
            if (string.IsNullOrWhiteSpace(_bestLapRecordsFilePath))
            {
                Logger.LogWarning("SaveBestLapRecords called but _bestLapRecordsFilePath is not set.");
                return;
            }

            try
            {
                if (File.Exists(_bestLapRecordsFilePath))
                {
                    File.SetAttributes(_bestLapRecordsFilePath, FileAttributes.Normal);
                }

                string json = JsonSerializer.Serialize(_bestLapRecords, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(_bestLapRecordsFilePath, json);
                File.SetAttributes(_bestLapRecordsFilePath, FileAttributes.ReadOnly);
                Logger.LogInformation("Saved BestLapRecords.json to " + _bestLapRecordsFilePath + " (read-only)");
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error saving BestLapRecords.json at " + _bestLapRecordsFilePath);
            }
        }

        private async Task UploadBestLapRecordsAsync()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_bestLapRecordsFilePath))
                {
                    var user = PersistentUserIdHelper.GetPersistedUserId();
                    var dir = Path.Combine(_storagePath, "iRacing", user);
                    Directory.CreateDirectory(dir);
                    _bestLapRecordsFilePath = Path.Combine(dir, "BestLapRecords.json");
                }

                string userFolder = PersistentUserIdHelper.GetPersistedUserId();

                string remotePath = Path.Combine(
                    "Data",
                    "iRacing",
                    userFolder,
                    "BestLapRecords.json"
                ).Replace("\\", "/");

                await _ftpUploader.UploadFileAsync(_bestLapRecordsFilePath, remotePath);
                Logger.LogInformation("BestLapRecords.json uploaded to: " + remotePath);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error uploading BestLapRecords.json");
            }
        }

        /// <summary>
        /// Runs until cancelled: follows the connection edge, finalizes after the disconnect grace
        /// period, otherwise processes one tick, checks for a sub-session change and watches an
        /// official race's clock. Exceptions from a tick are logged and the loop continues, with a
        /// 12 ms pause between connected ticks and 500 ms between disconnected ones.
        /// </summary>
        public async Task StartTelemetryPollingAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    bool currentConnection = IsIRacingRunning();
                    // Event fires only on a change, so a steady connection or disconnection
                    // produces no repeated messages.
                    if (currentConnection != _lastIRacingConnectionState)
                    {
                        _lastIRacingConnectionState = currentConnection;
                        Logger.LogInformation($"iRacing connection changed: {currentConnection}");
                        await _signalRHub.Clients.All.SendAsync("IRacingConnectionChanged", new { IsConnected = currentConnection, Simulator = "iRacing" }, cancellationToken);
                        if (!currentConnection)
                        {
                            _lastDisconnectTime = DateTime.UtcNow;
                            Logger.LogInformation("iRacing disconnected. Starting grace period...");
                        }
                        else
                        {
                            Logger.LogInformation("iRacing reconnected.");
                            _lastDisconnectTime = null;
                        }
                    }

                    // Example: a drop at t=0 is checked every 0.5 s; once elapsed time exceeds 5 s
                    // the open lap is finalized and the session ended, and _isSessionActive
                    // turning false stops this from repeating.
                    if (!currentConnection)
                    {
                        if (_lastDisconnectTime.HasValue)
                        {
                            var timeSinceDisconnect = (DateTime.UtcNow - _lastDisconnectTime.Value).TotalSeconds;
                            if (timeSinceDisconnect > DISCONNECT_GRACE_SECONDS && _isSessionActive)
                            {
                                Logger.LogInformation("Grace period expired. Finalizing session...");
                                await ForceFinalizeAndEndSessionAsync();
                            }
                        }

                        await Task.Delay(500, cancellationToken);
                        continue;
                    }

                    // A tick while no session is active also creates the session, so a reconnect
                    // starts a new session folder.
                    await ProcessTelemetryAsync();

                    if (_isSessionActive)
                    {
                        var data = _iRacingSdk?.Data;
                        if (data != null)
                        {
                            // The type is re-read after the tick; a mismatch with
                            // _currentSubSessionType means the simulator moved to another session,
                            // such as from practice to qualify.
                            var (_, updatedSessionType) = GetCurrentSessionIndexAndType();

                            if (updatedSessionType != _currentSubSessionType)
                            {
                                Logger.LogInformation($"Session type changed: {_currentSubSessionType} -> {updatedSessionType}");

                                // Held across the swap so no tick writes into lap streams that are
                                // being detached and finalized.
                                await _telemetryLock.WaitAsync(cancellationToken);
                                try
                                {
                                    // Esperar que esteja a decorrer o encerramento das voltas da sessão anterior
                                    if (_lastFinalizationTask != null && !_lastFinalizationTask.IsCompleted)
                                    {
                                        await _lastFinalizationTask;
                                    }

                                    await HandleSubSessionChange(0, updatedSessionType);
                                }
                                finally
                                {
                                    _telemetryLock.Release();
                                }
                            }

                            // Race completed logic
                            if (_currentSubSessionType == "Race" && _isOfficialRace)
                            {
                                double currentTimeRemain = GetSessionTimeRemaining();
                                // Remembered so EndSessionAsync can report the time remaining in
                                // its RaceEnded event.
                                _lastSessionTimeRemain = currentTimeRemain;

                                if (currentTimeRemain <= 0.0 && !_sessionFinishedButStillInLap && _currentLap > 2)
                                {
                                    Logger.LogInformation("Race time ended, waiting for driver to finish current lap...");
                                    _sessionFinishedButStillInLap = true;
                                }
                            }
                        }
                    }

                    await Task.Delay(12, cancellationToken);
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Error in telemetry loop");
                }
            }
        }

        /// <summary>
        /// Closes any open lap file under the lock, then ends the session after releasing it,
        /// because EndSessionAsync waits on the same lock.
        /// </summary>
        private async Task ForceFinalizeAndEndSessionAsync()
        {
            await _telemetryLock.WaitAsync();
            try
            {
                if (_gzStream != null)
                {
                    // The streams move to locals and the fields become null, so nothing else
                    // writes to or disposes them while finalization runs.
                    var oldGzStream = _gzStream;
                    var oldCryptoStream = _cryptoStream;
                    var oldEncFileStream = _encFileStream;
                    var oldEncFilePath = _currentEncFile;
                    _gzStream = null;
                    _cryptoStream = null;
                    _encFileStream = null;

                    // An empty dictionary marks a finalization that is not a lap change, so the
                    // finalized lap number is _currentLap itself rather than the one before it.
                    await FinalizeLapEncWithStreams(oldGzStream, oldCryptoStream, oldEncFileStream, new Dictionary<string, object>(), oldEncFilePath);
                }
            }
            finally
            {
                _telemetryLock.Release();
            }

            await EndSessionAsync(_lastSessionTimeRemain);
        }

        /// <summary>
        /// Builds one sample from the SDK, replacing out-of-range lap, RPM and gear with the last
        /// valid values. When disconnected, or on any exception while reading, the result carries
        /// an Error entry, which ProcessTelemetryAsync treats as a reason to skip the tick.
        /// </summary>
        public Dictionary<string, object> GetReducedTelemetry()
        {
            var data = new Dictionary<string, object>();

            if (_iRacingSdk?.Data == null || !IsIRacingRunning())
            {
                data["Error"] = "iRacing is not running or telemetry data is unavailable.";
                return data;
            }

            try
            {
                var telemetry = _iRacingSdk.Data;

                // The SDK reports m/s, and 3.6 converts to km/h, e.g. 50 m/s gives 180 km/h; the 1
                // km/h movement threshold in ProcessTelemetryAsync uses this unit.
                data["Speed"] = telemetry.GetFloatOrDefault("Speed") * 3.6f;
                data["Throttle"] = telemetry.GetFloatOrDefault("Throttle");
                data["Brake"] = telemetry.GetFloatOrDefault("Brake");
                data["LapDist"] = telemetry.GetFloatOrDefault("LapDist");

                int rawLap = telemetry.GetIntOrDefault("Lap");
                int sanitizedLap = SanitizeLapValue(rawLap, _lastValidLap);
                // The lap clock restarts only when the lap rises by exactly one. With last checked
                // 4, a sanitized 5 resets it, while 7 only logs a warning and keeps counting from
                // lap 4's start; the initial -1 lets a first reading of lap 0 count as a step.
                if (sanitizedLap != _lastLapCheckedForTime)
                {
                    if (sanitizedLap == _lastLapCheckedForTime + 1)
                    {
                        _lapStartTime = DateTime.UtcNow;
                        _lastLapCheckedForTime = sanitizedLap;
                    }
                    else
                    {
                        Logger.LogWarning($"Anomalous rawLap value detected: {sanitizedLap}. Expected {_lastLapCheckedForTime + 1}. " +
                                          $"currentTime will continue to be estimated from the previous _lapStartTime: {_lapStartTime}.");
                    }
                }
                _lastValidLap = sanitizedLap;
                data["Lap"] = sanitizedLap;

                float rpm = telemetry.GetFloatOrDefault("RPM");
                // Values outside 0 to 20000 reuse the last accepted RPM; gear accepts -1 to 10 the
                // same way.
                if (rpm < 0 || rpm > 20000) rpm = _lastValidRPM;
                else _lastValidRPM = rpm;
                data["RPM"] = rpm;

                int gear = telemetry.GetIntOrDefault("Gear");
                if (gear < -1 || gear > 10) gear = _lastValidGear;
                else _lastValidGear = gear;
                data["Gear"] = gear;

                // In degrees, as computed by GetUserScaledSteeringAngle.
                data["SteeringAngle"] = GetUserScaledSteeringAngle(telemetry);

                data["YawRate"] = telemetry.GetFloatOrDefault("YawRate");
                data["PitchRate"] = telemetry.GetFloatOrDefault("PitchRate");
                data["RollRate"] = telemetry.GetFloatOrDefault("RollRate");
                data["YawNorth"] = telemetry.GetFloatOrDefault("YawNorth");
                data["VelocityX"] = telemetry.GetFloatOrDefault("VelocityX");
                data["VelocityY"] = telemetry.GetFloatOrDefault("VelocityY");
                data["VelocityZ"] = telemetry.GetFloatOrDefault("VelocityZ");
                data["VertAccel"] = telemetry.GetFloatOrDefault("VertAccel");
                data["LatAccel"] = telemetry.GetFloatOrDefault("LatAccel");
                data["LongAccel"] = telemetry.GetFloatOrDefault("LongAccel");
                data["ABSActive"] = telemetry.GetBoolOrDefault("BrakeABSactive");
                data["LapDistPct"] = telemetry.GetFloatOrDefault("LapDistPct");
                // Estimated from the wall clock since the last lap start, not read from the SDK.
                double estimatedCurrentTime = (DateTime.UtcNow - _lapStartTime).TotalSeconds;
                data["CurrentTime"] = estimatedCurrentTime;
            }
            catch (Exception ex)
            {
                data["Error"] = ex.Message;
            }

            return data;
        }

        /// <summary>
        /// Accepts the same or the next lap directly; for any other in-range value it re-reads the
        /// SDK and prefers that reading when it is the same or next lap, else returns the latest
        /// in-range reading. With last valid 5: raw 6 gives 6, raw -1 gives 5, raw 8 with a re-read
        /// of 6 gives 6, and raw 8 with a re-read of 8 gives 8.
        /// </summary>
        private int SanitizeLapValue(int rawLap, int lastValidLap)
        {
            if (rawLap < 0 || rawLap > 9999) return lastValidLap;

            if (rawLap == lastValidLap ||
                rawLap == lastValidLap + 1)
                return rawLap;

            var data = _iRacingSdk?.Data;
            if (data != null)
            {
                int rawSdkLap = data.GetIntOrDefault("Lap");
                if (rawSdkLap == lastValidLap || rawSdkLap == lastValidLap + 1)
                    return rawSdkLap;
                if (rawSdkLap >= 0 && rawSdkLap <= 9999)
                    rawLap = rawSdkLap;
            }

            return rawLap;
        }

        /// <summary>
        /// Converts radians to degrees; dividing by userMaxDeg and multiplying by it again cancel,
        /// so the result is the raw angle in degrees, e.g. 1.5708 rad gives about 90. The 1080
        /// default keeps the division away from zero when the SDK reports no maximum.
        /// </summary>
        private float GetUserScaledSteeringAngle(IRacingSdkData telemetry)
        {
            float rawRad = telemetry.GetFloatOrDefault("SteeringWheelAngle");
            float userMaxDeg = telemetry.GetFloatOrDefault("SteeringWheelAngleMax");
            if (userMaxDeg == 0)
                userMaxDeg = 1080f;

            float rawDeg = rawRad * (180f / MathF.PI);
            float scaled = (rawDeg / userMaxDeg) * userMaxDeg;

            return scaled;
        }

        public bool IsIRacingRunning() => _iRacingSdk?.IsConnected ?? false;

        /// <summary>
        /// One tick under the telemetry lock: ensures a session exists, stops if someone else
        /// drives, starts a one-off car configuration sync, emits track and pit events, publishes
        /// the sample to SignalR and the producer, tracks movement, handles lap changes and race
        /// end, and appends the sample to the open lap file. Ending the session is deferred to the
        /// finally block so it runs after the lock is released.
        /// </summary>
        public async Task ProcessTelemetryAsync()
        {
            bool endSession = false;
            await _telemetryLock.WaitAsync();
            try
            {
                // If session creation gives up or throws, _isSessionActive stays false and the
                // next tick tries again.
                if (!_isSessionActive)
                {
                    Logger.LogInformation("Session not active, starting global session directories...");
                    await StartGlobalSessionDirectories();
                }

                bool currentDriverIsMe = IsCurrentDriverMe();

                // Returns before anything is published or written, so another driver's laps are
                // neither streamed nor recorded.
                if (!currentDriverIsMe)
                {
                    Logger.LogInformation("Stopping telemetry collection - Another driver is in the car.");
                    return;
                }

                if (!_carConfigSynced)
                {
                    _carConfigSynced = true;
                    // Started without awaiting so the sync does not hold up the tick or the lock;
                    // the lambda reads _iRacingSdk.Data when it runs, and its failures are only
                    // logged.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await SyncCarConfigurationAsync(_iRacingSdk.Data);
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError(ex, "Car configuration sync background task failed.");
                        }
                    });
                }

                await CheckTrackMenuTransitionAsync();
                var snap = GetReducedTelemetry();
                // An Error entry means the simulator is disconnected or a read failed; the tick
                // ends without publishing.
                if (snap.ContainsKey("Error"))
                    return;

                await _signalRHub.Clients.All.SendAsync("ReceiveTelemetry", snap);

                // int.Parse needs numeric cached ids; an Unknown id throws here, the finally block
                // still releases the lock, and the polling loop logs the exception.
                var rawSnapshot = new TelemetryRawSnapshot
                {
                    Simulator = "iracing",
                    SimulatorDriverId = _cachediRacingId,
                    TrackId = int.Parse(_cachedTrackId),
                    CarId = int.Parse(_cachedCarId),
                    SessionStamp = _currentSessionTimestamp,
                    SubSessionType = _currentSubSessionType,
                    TsUtc = DateTime.UtcNow.ToString("O"),
                    Lap = Convert.ToInt32(snap["Lap"]),
                    Payload = new TelemetryRawPayload
                    {
                        Speed = Convert.ToDouble(snap["Speed"]),
                        Throttle = Convert.ToSingle(snap["Throttle"]),
                        Brake = Convert.ToSingle(snap["Brake"]),
                        LapDist = Convert.ToSingle(snap["LapDist"]),
                        RPM = Convert.ToSingle(snap["RPM"]),
                        Gear = Convert.ToInt32(snap["Gear"]),
                        SteeringAngle = Convert.ToSingle(snap["SteeringAngle"]),
                        YawRate = Convert.ToSingle(snap["YawRate"]),
                        PitchRate = Convert.ToSingle(snap["PitchRate"]),
                        RollRate = Convert.ToSingle(snap["RollRate"]),
                        YawNorth = Convert.ToSingle(snap["YawNorth"]),
                        VelocityX = Convert.ToSingle(snap["VelocityX"]),
                        VelocityY = Convert.ToSingle(snap["VelocityY"]),
                        VelocityZ = Convert.ToSingle(snap["VelocityZ"]),
                        VertAccel = Convert.ToSingle(snap["VertAccel"]),
                        LatAccel = Convert.ToSingle(snap["LatAccel"]),
                        LongAccel = Convert.ToSingle(snap["LongAccel"]),
                        ABSActive = Convert.ToBoolean(snap["ABSActive"]),
                        LapDistPct = Convert.ToSingle(snap["LapDistPct"]),
                        CurrentTime = Convert.ToDouble(snap["CurrentTime"])
                    }
                };

                // The key ties every sample of one driver session together, e.g. driver id, dash,
                // session timestamp.
                var key = $"{_cachediRacingId}-{_currentSessionTimestamp}";
                await _kafkaProducer.ProduceRawSnapshotAsync(key, rawSnapshot);

                var currOnPitRoad = _iRacingSdk.Data.GetBoolOrDefault("OnPitRoad");
                _isIRacingTelemetryEnabled = _iRacingSdk.Data.GetBoolOrDefault("IsDiskLoggingEnabled");

                // Pit events react to edges: _wasOnPitRoad is updated right after both checks, so
                // each entry and each exit is reported once.
                if (!_wasOnPitRoad && currOnPitRoad)
                {
                    Logger.LogInformation("Pit entry detected — car entered the pit lane.");

                    await _signalRHub.Clients.All.SendAsync("PitEntryDetected", new
                    {
                        StartedAt = DateTime.UtcNow,
                        TrackId = _cachedTrackId,
                        CarId = _cachedCarId,
                        IRacingId = PersistentUserIdHelper.GetPersistedUserId(),
                        IRacingTelemetryEnabled = _isIRacingTelemetryEnabled
                    });
                }

                if (_wasOnPitRoad && !currOnPitRoad)
                {
                    Logger.LogInformation("Pit exit detected — car left the pit lane.");

                    await _signalRHub.Clients.All.SendAsync("PitExitDetected", new
                    {
                        EndedAt = DateTime.UtcNow,
                        TrackId = _cachedTrackId,
                        CarId = _cachedCarId,
                        IRacingId = PersistentUserIdHelper.GetPersistedUserId(),
                        IRacingTelemetryEnabled = _isIRacingTelemetryEnabled
                    });
                }

                _wasOnPitRoad = currOnPitRoad;

                if (!float.TryParse(snap["Speed"]?.ToString(), out float currentSpeed))
                    currentSpeed = 0f;

                // Speed is in km/h here. Parked for 121 s stops capture; the first sample at 1
                // km/h or more resumes it and restarts the 120 s window.
                if (currentSpeed < 1f)
                {
                    if ((DateTime.UtcNow - _lastMovementTime).TotalSeconds > 120)
                    {
                        if (_isCapturing) Logger.LogWarning("No movement for over 120 seconds, stopping capture.");
                        _isCapturing = false;
                    }
                }
                else
                {
                    if (!_isCapturing) Logger.LogInformation("Car started moving again, resuming capture.");
                    _lastMovementTime = DateTime.UtcNow;
                    _isCapturing = true;
                }

                if (!_isCapturing) return;

                int newLap;
                try
                {
                    newLap = Convert.ToInt32(snap["Lap"]);
                }
                catch
                {
                    newLap = _currentLap;
                }
                // An unreadable or out-of-range lap keeps the current lap, so a bad sample cannot
                // trigger a lap change.
                if (newLap < 0 || newLap > 9999)
                    newLap = _currentLap;

                float lapDistPct;
                if (!float.TryParse(snap["LapDistPct"]?.ToString(), out lapDistPct))
                    lapDistPct = 0f;

                if (lapDistPct < _previousLapDistPct)
                {
                    _backwardDistanceTraveled += (_previousLapDistPct - lapDistPct) * 100;
                }
                else
                {
                    _backwardDistanceTraveled = 0f;
                }
                _previousLapDistPct = lapDistPct;

                // A lap increase finalizes the previous lap. With _currentLap 3 and newLap 4, lap
                // 3's streams are detached, Lap_4 is opened and lap 3 finishes on a background
                // task; on the first crossing from lap 0 there are no streams, so finalization
                // only logs a warning.
                if (newLap > _currentLap && _isSessionActive)
                {
                    _hasCompletedLap = true;
                    _lapStartTime = DateTime.UtcNow;
                    _lastLapCheckedForTime = newLap;
                    Logger.LogInformation($"Lap changed from {_currentLap} to {newLap}.");

                    var oldGzStream = _gzStream;
                    var oldCryptoStream = _cryptoStream;
                    var oldEncFileStream = _encFileStream;
                    var oldEncFilePath = _currentEncFile;
                    // The fields must be null before StartEncLap runs, because StartEncLap
                    // disposes whatever streams the fields hold, which would close the previous
                    // lap's file before its footer is written.
                    _gzStream = null;
                    _cryptoStream = null;
                    _encFileStream = null;

                    // After the race clock ran out, the lap that just ended is the last one: it is
                    // finalized inline, _currentLap is not advanced so the empty dictionary gives
                    // the right lap number, and no new file is opened.
                    if (_sessionFinishedButStillInLap && _currentSubSessionType == "Race")
                    {
                        Logger.LogInformation("Race time ended. Finalizing current lap and ending session...");
                        await FinalizeLapEncWithStreams(oldGzStream, oldCryptoStream, oldEncFileStream, new Dictionary<string, object>(), oldEncFilePath);
                        endSession = true;
                        return;
                    }
                    _currentLap = newLap;
                    StartEncLap();

                    // A copy goes to the background task because it outlives this tick; its
                    // non-empty count tells FinalizeLapEncWithStreams that _currentLap has already
                    // advanced.
                    var snapCopy = new Dictionary<string, object>(snap);
                    _lastFinalizationTask = Task.Run(() =>
                        FinalizeLapEncWithStreams(oldGzStream, oldCryptoStream, oldEncFileStream, snapCopy, oldEncFilePath)
                    );
                }
                else if (_sessionFinishedButStillInLap && _currentSubSessionType == "Race" && lapDistPct >= 0.98f)
                {
                    Logger.LogInformation("Final lap is nearly complete (LapDistPct >= 0.98). Finalizing lap and ending session...");
                    await ForceFinalizeCurrentLap();
                    endSession = true;
                    return;
                }

                // Written after the lap check, so the first sample of a new lap lands in the new
                // lap's file.
                await WriteEncSnapshot(snap);

                if (_currentLap == 0) return;
            }
            finally
            {
                _telemetryLock.Release();
                // EndSessionAsync takes the lock itself, so the session ends once it is released.
                if (endSession)
                    await EndSessionAsync(_lastSessionTimeRemain);
            }
        }

        /// <summary>
        /// Sends UserExitedToMenu once when IsOnTrack goes from true to false, and UserEnteredTrack
        /// on each change from false to true; _notifiedExitToMenu blocks repeated exit notices
        /// until the driver is back on track. Errors are only logged so the tick continues.
        /// </summary>
        private async Task CheckTrackMenuTransitionAsync()
        {
            try
            {
                bool isInCarNow = _iRacingSdk.Data.GetBoolOrDefault("IsOnTrack");
                _isIRacingTelemetryEnabled = _iRacingSdk.Data.GetBoolOrDefault("IsDiskLoggingEnabled");

                if (_wasInCar && !isInCarNow && !_notifiedExitToMenu)
                {
                    Logger.LogInformation("Driver exited the track and returned to the menu. Notifying listeners via SignalR.");
                    await _signalRHub.Clients.All.SendAsync("UserExitedToMenu", new
                    {
                        Timestamp = DateTime.UtcNow,
                        TrackId = _cachedTrackId,
                        CarId = _cachedCarId,
                        IRacingId = PersistentUserIdHelper.GetPersistedUserId(),
                        IRacingTelemetryEnabled = _isIRacingTelemetryEnabled
                    });
                    _notifiedExitToMenu = true;
                }
                else if (!_wasInCar && isInCarNow)
                {
                    Logger.LogInformation("Driver returned to the track. Sending UserEnteredTrack event and resetting exit state.");
                    _notifiedExitToMenu = false;

                    await _signalRHub.Clients.All.SendAsync("UserEnteredTrack", new
                    {
                        Timestamp = DateTime.UtcNow,
                        TrackId = _cachedTrackId,
                        CarId = _cachedCarId,
                        IRacingId = PersistentUserIdHelper.GetPersistedUserId(),
                        IRacingTelemetryEnabled = _isIRacingTelemetryEnabled
                    });
                }

                // Updated after both checks so the next tick compares against this reading.
                _wasInCar = isInCarNow;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error while checking track-to-menu transition.");
            }
        }

        /// <summary>
        /// Does not take the lock itself; its single caller, ProcessTelemetryAsync, already holds
        /// it.
        /// </summary>
        private async Task ForceFinalizeCurrentLap()
        {
            if (_gzStream != null)
            {
                var oldGzStream = _gzStream;
                var oldCryptoStream = _cryptoStream;
                var oldEncFileStream = _encFileStream;
                var oldEncFilePath = _currentEncFile;
                _gzStream = null;
                _cryptoStream = null;
                _encFileStream = null;

                await FinalizeLapEncWithStreams(oldGzStream, oldCryptoStream, oldEncFileStream, new Dictionary<string, object>(), oldEncFilePath);
            }
        }

        /// <summary>
        /// Looks up the session at SessionNum and classifies it by keywords in its name, type and
        /// subtype joined and lower-cased. The first match wins in the order below, so Lone Qualify
        /// gives Qualify, Offline Testing gives TestDrive, and text with none of the words gives
        /// Unknown. Missing data or any exception returns the last valid pair, or (-1, Unknown)
        /// before any.
        /// </summary>
        private (int newSessionIndex, string newSessionType) GetCurrentSessionIndexAndType()
        {
            try
            {
                var sessionNumObj = _iRacingSdk.Data.GetValue("SessionNum");
                if (sessionNumObj == null)
                    return (_lastValidSessionNum ?? -1, _lastValidSessionType);

                if (!int.TryParse(sessionNumObj.ToString(), out var idx))
                    return (_lastValidSessionNum ?? -1, _lastValidSessionType);

                var sessions = _iRacingSdk.Data.SessionInfo.SessionInfo.Sessions;
                if (sessions is null || idx < 0 || idx >= sessions.Count)
                    return (_lastValidSessionNum ?? -1, _lastValidSessionType);

                var session = sessions[idx];
                var name = session.SessionName ?? string.Empty;
                var type = session.SessionType ?? string.Empty;
                var subtype = session.SessionSubType ?? string.Empty;

                var combined = $"{name} {type} {subtype}".ToLowerInvariant();

                string detectedType = "Unknown";

                if (combined.Contains("time attack"))
                    detectedType = "TimeAttack";
                else if (combined.Contains("time trial"))
                    detectedType = "TimeTrial";
                else if (combined.Contains("test drive") || combined.Contains("test"))
                    detectedType = "TestDrive";
                else if (combined.Contains("practice"))
                    detectedType = "Practice";
                else if (combined.Contains("qualify"))
                    detectedType = "Qualify";
                else if (combined.Contains("race"))
                    detectedType = "Race";

                // Saved as the fallback for later ticks where the SDK data is incomplete.
                _lastValidSessionNum = idx;
                _lastValidSessionType = detectedType;

                return (idx, detectedType);
            }
            catch
            {
                return (_lastValidSessionNum ?? -1, _lastValidSessionType);
            }
        }

        /// <summary>
        /// A null value converts to 0 and any read exception also returns 0; the race check treats
        /// 0 or less as time up.
        /// </summary>
        private double GetSessionTimeRemaining()
        {
            try
            {
                var timeLeftObj = _iRacingSdk.Data.GetValue("SessionTimeRemain");
                return Convert.ToDouble(timeLeftObj);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Called with the lock held. Waits for background finalization so it completes with the
        /// old sub-session's fields, closes the open lap, opens the new sub-session folder under
        /// the same session timestamp, then after 500 ms re-caches ids and forces a SessionUpdated
        /// broadcast.
        /// </summary>
        private async Task HandleSubSessionChange(int newSessionIndex, string newSessionType)
        {
            Logger.LogInformation($"Session type change detected: {_currentSubSessionType} -> {newSessionType}");

            if (_lastFinalizationTask != null && !_lastFinalizationTask.IsCompleted)
            {
                await _lastFinalizationTask;
            }

            if (_gzStream != null)
            {
                Logger.LogInformation("Finalizing current lap due to session change...");
                var oldGzStream = _gzStream;
                var oldCryptoStream = _cryptoStream;
                var oldEncFileStream = _encFileStream;
                var oldEncFilePath = _currentEncFile;
                _gzStream = null;
                _cryptoStream = null;
                _encFileStream = null;

                await FinalizeLapEncWithStreams(oldGzStream, oldCryptoStream, oldEncFileStream, new Dictionary<string, object>(), oldEncFilePath);
            }

            Logger.LogInformation($"Transitioning to {newSessionType} session in the current global session.");
            // StartSubSessionFolder resets the per-sub-session flags and lap count, so it must
            // come after the old lap is finalized.
            StartSubSessionFolder(newSessionType);
            _currentSubSessionType = newSessionType;

            await Task.Delay(500);
            await CacheSessionIdsAsync(forceSend: true);
        }

        /// <summary>
        /// Creates
        /// iRacing/&lt;user&gt;/&lt;track&gt;/&lt;car&gt;/Sessions/&lt;stamp&gt;/&lt;type&gt; under
        /// the storage root plus a Setups folder beside Sessions, publishes a start record and
        /// marks the session active. It waits up to 20 × 500 ms = 10 s each for the car id, the
        /// track id and, unless a type is forced, the sub-session type; a missing car or track id
        /// aborts without activating, while an unknown type proceeds as Unknown. It runs inside the
        /// caller's lock, so these waits pause every tick.
        /// </summary>
        private async Task StartGlobalSessionDirectories(string forcedSessionType = null)
        {
            var data = _iRacingSdk.Data;

            // Without weekend or driver info no ids can be read, so the method returns and the
            // next tick retries.
            if (data?.SessionInfo?.WeekendInfo == null || data?.SessionInfo?.DriverInfo == null)
            {
                Logger.LogError("Session info unavailable, cannot create session folder.");
                return;
            }

            await CacheSessionIdsAsync();

            if (_cachedCarId == "Unknown")
            {
                Logger.LogInformation("Car ID is unknown. Waiting for a valid Car ID before creating session directories...");
                int retry = 0;
                while (_cachedCarId == "Unknown" && retry < 20)
                {
                    await Task.Delay(500);
                    await CacheSessionIdsAsync();
                    retry++;
                }

                if (_cachedCarId == "Unknown")
                {
                    Logger.LogWarning("Car ID is still unknown after waiting. Skipping session directory creation.");
                    return;
                }
            }

            if (_cachedTrackId == "Unknown")
            {
                Logger.LogInformation("Track ID is unknown. Waiting for a valid Track ID before creating session directories...");
                int retry = 0;
                while (_cachedTrackId == "Unknown" && retry < 20)
                {
                    await Task.Delay(500);
                    await CacheSessionIdsAsync();
                    retry++;
                }

                if (_cachedTrackId == "Unknown")
                {
                    Logger.LogWarning("Track ID is still unknown after waiting. Skipping session directory creation.");
                    return;
                }
            }

            if (string.IsNullOrWhiteSpace(forcedSessionType) && _cachedSubsession == "Unknown")
            {
                Logger.LogInformation("Subsession is unknown. Waiting for a valid subsession before creating session directories...");
                int retry = 0;
                while (_cachedSubsession == "Unknown" && retry < 20)
                {
                    await Task.Delay(500);
                    await CacheSessionIdsAsync();
                    retry++;
                }

                if (_cachedSubsession == "Unknown")
                {
                    Logger.LogWarning("Subsession is still unknown after waiting. Proceeding with 'Unknown' subsession.");
                }
            }

            var user = PersistentUserIdHelper.GetPersistedUserId();
            var basePath = Path.Combine(_storagePath, "iRacing", user, _cachedTrackId, _cachedCarId);
            Directory.CreateDirectory(basePath);

            var sessionsPath = Path.Combine(basePath, "Sessions");
            Directory.CreateDirectory(sessionsPath);

            var sessionFolderName = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
            _currentSessionTimestamp = sessionFolderName;
            _currentSessionRootPath = Path.Combine(sessionsPath, sessionFolderName);
            Directory.CreateDirectory(_currentSessionRootPath);

            // A forced type wins; otherwise the type is read fresh from the SDK, not from the
            // cache.
            _currentSubSessionType = forcedSessionType ?? GetCurrentSessionIndexAndType().Item2;
            StartSubSessionFolder(_currentSubSessionType);

            // Called again once the timestamp is set, so the SessionUpdated broadcast carries the
            // new session timestamp.
            await CacheSessionIdsAsync();

            var setupFolder = Path.Combine(basePath, "Setups");
            Directory.CreateDirectory(setupFolder);

            // int.Parse needs numeric ids; an Unknown driver id throws before _isSessionActive is
            // set, so the next tick retries the whole setup.
            var sessionRecord = new TelemetrySession
            {
                SessionKey = $"{_cachediRacingId}-{_currentSessionTimestamp}",
                Simulator = "iRacing",
                IracingId = int.Parse(_cachediRacingId),
                TrackId = int.Parse(_cachedTrackId),
                CarId = int.Parse(_cachedCarId),
                SessionStamp = _currentSessionTimestamp,
                SubSessionName = _currentSubSessionType,
                Action = "start"
            };

            await _kafkaProducer.ProduceSessionAsync(sessionRecord.SessionKey, sessionRecord);

            // Set only after every step above succeeded; clearing _carConfigSynced makes this
            // session sync car configuration once.
            _isSessionActive = true;
            _carConfigSynced = false;
            _hasCompletedLap = false;
        }

        /// <summary>
        /// Clears per-sub-session tracking. _bestLapRecordsFilePath becomes null so the records
        /// path is rebuilt for the new sub-session type, and _wasInCar false makes the next
        /// on-track tick send UserEnteredTrack again.
        /// </summary>
        private void ResetSessionFlags()
        {
            _sessionFinishedButStillInLap = false;
            _wasOnPitRoad = false;
            _backwardDistanceTraveled = 0f;
            _previousLapDistPct = 0f;
            _lastSessionTimeRemain = 0;
            _wasInCar = false;
            _notifiedExitToMenu = false;
            // The lap clock restarts at 0, so a first reading of lap 1 counts as a one-step
            // increase and resets CurrentTime.
            _lastLapCheckedForTime = 0;
            _lastValidLap = 0;
            _lastWrittenLapDist = null;
            _lapStartTime = DateTime.UtcNow;
            _bestLapRecordsFilePath = null;
        }

        /// <summary>
        /// Sends the sub-session path relative to the local application data folder, prefixed with
        /// that folder's name, and blocks until the send completes. Before any sub-session exists
        /// the path is empty, GetRelativePath throws, and only the error is logged.
        /// </summary>
        private void NotifySubSessionDirectory()
        {
            try
            {
                var sub = _currentSubSessionPath;

                var root = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "RaceCrewAI"
                );

                var rel = Path.GetRelativePath(root, sub);
                var relWithPrefix = Path.Combine("RaceCrewAI", rel);

                _signalRHub.Clients.All.SendAsync("SubSessionDirectoryUpdated", new
                {
                    Directory = relWithPrefix
                }).GetAwaiter().GetResult();

                Logger.LogInformation($"Sent SubSessionDirectoryUpdated via SignalR: {relWithPrefix}");
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to send SubSessionDirectoryUpdated message.");
            }
        }

        /// <summary>
        /// Resets flags, decides whether this is an official race, creates &lt;session
        /// root&gt;/&lt;type&gt;, notifies clients when track, car or cached type changed since the
        /// last notice, and resets lap state to 0. Because _currentLap is 0, the StartEncLap call
        /// at the end opens no file; the first lap increase does.
        /// </summary>
        private void StartSubSessionFolder(string sessionType)
        {
            ResetSessionFlags();

            // A blank type becomes Unknown so the folder name is never empty.
            if (string.IsNullOrWhiteSpace(sessionType))
                sessionType = "Unknown";

            // Official only when the type is Race and WeekendInfo.Official is 1; this flag enables
            // the automatic race end and the RaceEnded event.
            if (sessionType.Equals("Race", StringComparison.OrdinalIgnoreCase) &&
                _iRacingSdk.Data.SessionInfo.WeekendInfo.Official == 1)
            {
                _isOfficialRace = true;
                Logger.LogInformation("Sub-session type is Race and event is official. Setting _isOfficialRace to true.");
            }
            else
            {
                _isOfficialRace = false;
                Logger.LogInformation("Sub-session type is not Race or event is not official. Setting _isOfficialRace to false.");
            }

            _currentSubSessionPath = Path.Combine(_currentSessionRootPath, sessionType);
            if (!Directory.Exists(_currentSubSessionPath))
                Directory.CreateDirectory(_currentSubSessionPath);

            // Compared with the last notified context so the same directory is not announced twice
            // in a row.
            string currentContext = $"{_cachedTrackId}_{_cachedCarId}_{_cachedSubsession}";
            if (_lastNotifiedSubSessionContext != currentContext)
            {
                NotifySubSessionDirectory();
                _lastNotifiedSubSessionContext = currentContext;
            }

            _currentLap = 0;
            _bestLapTime = float.MaxValue;
            _bestLapNumber = -1;

            Logger.LogInformation("Starting sub-session folder: " + _currentSubSessionPath);
            StartEncLap();
        }

        /// <summary>
        /// Opens Lap_&lt;n&gt;/Lap_&lt;n&gt;.enc in the sub-session folder and writes an opening
        /// bracket to start a JSON array. Writes pass through gzip, then AES in CBC mode with PKCS7
        /// padding, then the file, so the file holds an encrypted gzip stream. Any failure is
        /// logged, not thrown.
        /// </summary>
        private void StartEncLap()
        {
            try
            {
                if (_currentLap == 0)
                {
                    Logger.LogInformation("Lap 0 detected — skipping StartEncLap.");
                    return;
                }

                // Disposes any streams still in the fields; callers that need those streams move
                // them to locals and null the fields first.
                if (_cryptoStream != null)
                {
                    _cryptoStream.Flush();
                    _cryptoStream.Dispose();
                }
                _gzStream?.Dispose();
                _encFileStream?.Dispose();

                var lapDir = Path.Combine(_currentSubSessionPath, $"Lap_{_currentLap}");
                Directory.CreateDirectory(lapDir);

                _currentEncFile = Path.Combine(lapDir, $"Lap_{_currentLap}.enc");

                _aes = Aes.Create();
                if (string.IsNullOrEmpty(_encryptionKey))
                {
                    throw new InvalidOperationException("Encryption key is not configured. Please check your configuration.");
                }
                _aes.Key = Encoding.UTF8.GetBytes(_encryptionKey);
                _aes.IV = new byte[16];
                _aes.Mode = CipherMode.CBC;
                _aes.Padding = PaddingMode.PKCS7;

                _encFileStream = new FileStream(_currentEncFile, FileMode.Create, FileAccess.Write);
                var encryptor = _aes.CreateEncryptor();
                _cryptoStream = new CryptoStream(_encFileStream, encryptor, CryptoStreamMode.Write);
                // With leaveOpen false, disposing the gzip stream also disposes the cipher stream
                // and the file stream beneath it.
                _gzStream = new GZipStream(_cryptoStream, CompressionLevel.Optimal, leaveOpen: false);

                var startChar = Encoding.UTF8.GetBytes("[");
                _gzStream.Write(startChar, 0, startChar.Length);

                Logger.LogInformation($"Started new lap folder: {lapDir}, file: {_currentEncFile}");
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "StartEncLap failed");
            }
        }

        /// <summary>
        /// Appends the sample as indented JSON followed by a comma. A sample whose LapDist equals
        /// the last written one is skipped unless throttle and brake are 0 and speed is under 0.01,
        /// so stationary samples are kept while a repeated distance at speed is dropped, e.g. 812.4
        /// written and the next sample at 812.4 and 150 km/h is skipped.
        /// </summary>
        private async Task WriteEncSnapshot(Dictionary<string, object> snap)
        {
            // No open file, as on lap 0 or after a failed StartEncLap, means the sample is
            // dropped.
            if (_gzStream == null) return;

            float lapDist = snap.TryGetValue("LapDist", out var ldObj) ? Convert.ToSingle(ldObj) : float.NaN;
            float throttle = snap.TryGetValue("Throttle", out var tObj) ? Convert.ToSingle(tObj) : 0f;
            float brake = snap.TryGetValue("Brake", out var bObj) ? Convert.ToSingle(bObj) : 0f;
            float speed = snap.TryGetValue("Speed", out var sObj) ? Convert.ToSingle(sObj) : 0f;

            bool isZero = throttle == 0 && brake == 0 && speed < 0.01f;

            if (!_lastWrittenLapDist.HasValue || !lapDist.Equals(_lastWrittenLapDist.Value) || isZero)

            {
                var jsonLine = JsonSerializer.Serialize(snap, _jsonOptions) + ",";
                var bytes = Encoding.UTF8.GetBytes(jsonLine);
                await _gzStream.WriteAsync(bytes, 0, bytes.Length);

                _lastWrittenLapDist = lapDist;
            }
        }

        /// <summary>
        /// Completes a detached lap file and everything that depends on it: waits for a stable
        /// LapLastLapTime, writes a LapTime footer and the closing bracket, closes the streams,
        /// uploads a decrypted copy, renames the file to .enc.gz, handles a possible best lap and
        /// notifies listeners when the upload worked. It reads shared fields such as _cachedTrackId
        /// and _currentSubSessionType at the time it runs, and logs instead of throwing.
        /// </summary>
        private async Task FinalizeLapEncWithStreams(GZipStream gzStream, CryptoStream cryptoStream, FileStream encFileStream, Dictionary<string, object> snap, string encFilePath)
        {
            if (gzStream == null)
            {
                Logger.LogWarning("FinalizeLapEncWithStreams called but gzStream is null.");
                return;
            }

            // Stays 0 when no stable time appears, which yields -1 as lap time in the footer and
            // the LapFinalized event.
            float stableLapTime = 0f;
            // A lap change has already advanced _currentLap; the other callers finalize the lap in progress.
            int finalizedLap = snap.Count > 0 ? _currentLap - 1 : _currentLap;

            try
            {
                float previousValue = 0f;
                int stableCount = 0;
                float currentValue;

                // Polls up to 150 times 50 ms apart, about 7.5 s; 50 consecutive readings within
                // 0.001 of the previous one count as stable, so success takes at least about 2.5
                // s. A time of 92.345 first seen on poll 10 is compared with 0 and not counted,
                // then polls 11 to 60 count it and the loop stops.
                for (int i = 0; i < 150; i++)
                {
                    currentValue = _iRacingSdk.Data.GetFloatOrDefault("LapLastLapTime");
                    if (currentValue > 0f && currentValue != float.MaxValue)
                    {
                        if (Math.Abs(currentValue - previousValue) < 0.001f)
                        {
                            stableCount++;
                            if (stableCount >= 50)
                            {
                                stableLapTime = currentValue;
                                break;
                            }
                        }
                        else stableCount = 0;
                        previousValue = currentValue;
                    }
                    await Task.Delay(50);
                }

                // With a comma after every sample, the footer closes a valid JSON array such as
                // [{...},{...},{"LapTime": 92.345}]. Invariant culture keeps a dot as decimal
                // separator, and the text is ASCII, so footer.Length equals its byte count.
                var footer = stableLapTime > 0f && stableLapTime != float.MaxValue
                    ? "{\"LapTime\": " + stableLapTime.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}"
                    : "{\"LapTime\": -1}";

                await gzStream.WriteAsync(Encoding.UTF8.GetBytes(footer), 0, footer.Length);
                await _signalRHub.Clients.All.SendAsync("LapFinalized", new
                {
                    Lap = finalizedLap,
                    LapTime = stableLapTime > 0f ? stableLapTime : -1f
                });
                Logger.LogInformation($"Sent 'LapFinalized' signal: Lap={finalizedLap}, LapTime={(stableLapTime > 0f ? stableLapTime : -1f):F3}s");

                // Flushing and disposing the gzip stream first pushes its trailer through the
                // cipher before the padded final block and the file are closed.
                await gzStream.WriteAsync(Encoding.UTF8.GetBytes("]"), 0, 1);
                await gzStream.FlushAsync();
                gzStream.Dispose();
                cryptoStream.Dispose();
                encFileStream.Dispose();
                _aes.Dispose();

                // Uploads a temporary decrypted .gz made from the still-named .enc file; the
                // result decides whether listeners are notified below.
                bool lapUploaded = await SendLapGzToFtp(encFilePath, skipBestLapUpload: true);

                // For example, Lap_4.enc becomes Lap_4.enc.gz in the same folder.
                var finalEncFile = Path.Combine(
                    Path.GetDirectoryName(encFilePath),
                    Path.GetFileNameWithoutExtension(encFilePath) + ".enc.gz");

                File.Move(encFilePath, finalEncFile);
                Logger.LogInformation($"Finalized lap file: {finalEncFile}, Lap={finalizedLap}");

                // Removes a directory named after the file stem inside the lap folder, e.g.
                // Lap_4/Lap_4, when one exists.
                var subfolderToDelete = Path.Combine(
                    Path.GetDirectoryName(encFilePath),
                    Path.GetFileNameWithoutExtension(encFilePath));

                if (Directory.Exists(subfolderToDelete))
                {
                    Directory.Delete(subfolderToDelete, true);
                    Logger.LogInformation("Deleted unencrypted session folder: " + subfolderToDelete);
                }

                bool bestlapUpdated = false;
                bool bestlapUploaded = false;

                // Only a stable time can be a best lap; it is compared with the current
                // sub-session type's records under the trackId_carId key, and a missing key counts
                // as a new best.
                if (stableLapTime > 0f && stableLapTime != float.MaxValue)
                {
                    LoadBestLapRecords();

                    string key = $"{_cachedTrackId}_{_cachedCarId}";
                    bool isNewBestLap = !_bestLapRecords.ContainsKey(key) || stableLapTime < _bestLapRecords[key];

                    if (isNewBestLap)
                    {
                        _bestLapTime = stableLapTime;
                        _bestLapNumber = finalizedLap;

                        var bestLapGzFile = Path.Combine(
                            Path.GetDirectoryName(finalEncFile),
                            Path.GetFileNameWithoutExtension(finalEncFile) + ".gz"
                        );

                        await DecryptBestLapFile(finalEncFile, bestLapGzFile);

                        // Keeps the New and Old best-lap copies locally and on FTP.
                        await UpdateBestLapFile(finalEncFile, stableLapTime, finalizedLap);

                        // Stores the new time in the sub-session's records file, then uploads that
                        // file.
                        await UpdateBestLapRecord(_cachedTrackId, _cachedCarId, stableLapTime);

                        await UploadSubSessionBestLapRecordsAsync(_currentSubSessionType);

                        bestlapUpdated = true;

                        await _signalRHub.Clients.All.SendAsync("BestLapUpdated");
                        Logger.LogInformation($"BestLapUpdated signal sent to frontend.");

                        // Uploads a decrypted copy as BestLaps/<type>/BestLap.gz; the pb flag
                        // below needs both the record update and this upload.
                        bestlapUploaded = await SendBestLapToFTP(finalEncFile, null);
                    }
                }

                // Listeners hear about the lap only after a successful lap upload; the session
                // stamp passed along is the session root folder's name.
                if (lapUploaded)
                {
                    var iracingId = PersistentUserIdHelper.GetPersistedUserId();
                    var sessionTimestamp = Path.GetFileName(_currentSessionRootPath);

                    bool pb = bestlapUpdated && bestlapUploaded;

                    string simulatorName = "iRacing";
                    await _lapNotifier.NotifyLapFinishedAsync(simulatorName, iracingId, _cachedTrackId, _cachedCarId, sessionTimestamp, _currentSubSessionType, finalizedLap, pb);
                    await _segmentNotifier.SendSegmentNotificationAsync(simulatorName, iracingId, _cachedTrackId, _cachedCarId, sessionTimestamp, _currentSubSessionType, finalizedLap);
                }
                else
                {
                    Logger.LogWarning("LapNotifier skipped — lap file upload failed.");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "FinalizeLapEncWithStreams failed");
            }
        }

        /// <summary>
        /// Decrypts the lap file into a sibling .gz (Lap_4.enc gives Lap_4.gz), uploads it to the
        /// mirrored remote path and deletes the temporary copy. Opening and reading retry 3 times
        /// 200 ms apart on IOException only; other exceptions reach the caller. Returns false when
        /// the file is missing or every attempt fails.
        /// </summary>
        private async Task<bool> SendLapGzToFtp(string encFilePath, bool skipBestLapUpload = false)
        {
            if (!File.Exists(encFilePath))
            {
                Logger.LogWarning("Encrypted file not found: " + encFilePath);
                return false;
            }

            var user = PersistentUserIdHelper.GetPersistedUserId();

            var plainGzPath = Path.Combine(
                Path.GetDirectoryName(encFilePath),
                Path.GetFileNameWithoutExtension(encFilePath) + ".gz");

            const int MAX_RETRIES = 3;
            for (int attempt = 0; attempt < MAX_RETRIES; attempt++)
            {
                try
                {
                    using var encFs = new FileStream(encFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using var aesLocal = Aes.Create();
                    aesLocal.Key = Encoding.UTF8.GetBytes(_encryptionKey);
                    aesLocal.IV = new byte[16];
                    using var decryptor = aesLocal.CreateDecryptor();
                    using var crypto = new CryptoStream(encFs, decryptor, CryptoStreamMode.Read);
                    // Decryption only removes the cipher layer; the output is the gzip stream
                    // written during the lap, so the upload is a plain .gz.
                    using var plainFs = new FileStream(plainGzPath, FileMode.Create, FileAccess.Write);

                    await crypto.CopyToAsync(plainFs);
                    break;
                }
                catch (IOException ex)
                {
                    Logger.LogWarning(ex, $"Attempt {attempt + 1} to open {encFilePath} failed.");
                    if (attempt == MAX_RETRIES - 1)
                    {
                        Logger.LogError(ex, "Decryption to .gz failed after multiple attempts.");
                        return false;
                    }
                    await Task.Delay(200);
                }
            }

            bool uploaded = await SendFilesViaFTPAsync(plainGzPath);

            // A failed deletion is logged and does not change the returned result.
            try { File.Delete(plainGzPath); }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not delete temporary file " + plainGzPath + ": " + ex.Message);
            }
            return uploaded;
        }

        /// <summary>
        /// The remote path mirrors the local path relative to the storage root under Data with
        /// forward slashes, e.g.
        /// &lt;storage&gt;/iRacing/1/2/3/Sessions/&lt;stamp&gt;/Race/Lap_4/Lap_4.gz goes to
        /// Data/iRacing/1/2/3/Sessions/&lt;stamp&gt;/Race/Lap_4/Lap_4.gz. An exception whose
        /// message contains 425 returns true; other exceptions return false.
        /// </summary>
        private async Task<bool> SendFilesViaFTPAsync(string filePath)
        {
            try
            {
                Logger.LogInformation("Uploading via FTP: " + filePath);
                string remotePath = Path.Combine("Data", Path.GetRelativePath(_storagePath, filePath)).Replace("\\", "/");

                return await _ftpUploader.UploadFileAsync(filePath, remotePath);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("425"))
                {
                    Logger.LogWarning("FTP error 425 (data connection issue), but file was likely sent: " + ex.Message);
                    return true;
                }
                else
                {
                    Logger.LogError(ex, "FTP upload failed for file " + filePath);
                    return false;
                }
            }
        }

        /// <summary>
        /// Runs the session block once per active session: marks it inactive first so repeated
        /// calls skip it, publishes an end record, finalizes any open lap under the lock, deletes
        /// the session folder if no lap was completed, and sends RaceEnded for official races. It
        /// must be called without holding _telemetryLock. Whatever the session state, when the
        /// simulator is no longer connected it waits 2 s and runs the installer updater.
        /// </summary>
        public async Task EndSessionAsync(double timeRemaining)
        {
            if (_isSessionActive)
            {
                _isSessionActive = false;

                var sessionRecord = new TelemetrySession
                {
                    SessionKey = $"{_cachediRacingId}-{_currentSessionTimestamp}",
                    Simulator = "iRacing",
                    IracingId = int.Parse(_cachediRacingId),
                    TrackId = int.Parse(_cachedTrackId),
                    CarId = int.Parse(_cachedCarId),
                    SessionStamp = _currentSessionTimestamp,
                    SubSessionName = _currentSubSessionType,
                    Action = "end"
                };

                await _kafkaProducer.ProduceSessionAsync(sessionRecord.SessionKey, sessionRecord);

                Logger.LogInformation("EndSessionAsync => Finalizing current lap and checking for race completion...");

                await _telemetryLock.WaitAsync();
                try
                {
                    if (_gzStream != null)
                    {
                        var oldGzStream = _gzStream;
                        var oldCryptoStream = _cryptoStream;
                        var oldEncFileStream = _encFileStream;
                        var oldEncFilePath = _currentEncFile;
                        _gzStream = null;
                        _cryptoStream = null;
                        _encFileStream = null;

                        await FinalizeLapEncWithStreams(oldGzStream, oldCryptoStream, oldEncFileStream, new Dictionary<string, object>(), oldEncFilePath);
                    }

                    // A session whose lap number never rose, such as one spent only on lap 0, is
                    // removed entirely together with its sub-session folders.
                    if (!_hasCompletedLap)
                    {
                        Logger.LogWarning($"No valid laps were driven in this session. Deleting session folder: {_currentSessionRootPath}");
                        try
                        {
                            Directory.Delete(_currentSessionRootPath, true);
                            Logger.LogInformation("Session folder successfully deleted.");
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError(ex, "Failed to delete session folder.");
                        }
                    }
                }
                finally
                {
                    _telemetryLock.Release();
                }

                // Only an official race produces RaceEnded; other sessions end with a log line.
                if (_isOfficialRace)
                {
                    Logger.LogInformation("RaceEnded event triggered for official race.");
                    await _signalRHub.Clients.All.SendAsync("RaceEnded", new
                    {
                        Message = "Race ended.",
                        TimeRemaining = timeRemaining
                    });
                }
                else
                {
                    Logger.LogInformation("Non-official session ended.");
                }
            }

            // Check if iRacing is closed after session end and trigger update
            if (!IsIRacingRunning())
            {
                Logger.LogInformation("IRacing is not running. Waiting for final lap finalization to complete before checking for updates...");
                await Task.Delay(2000);

                try
                {
                    await InstallerUpdater.DownloadAndRunInstaller(_configuration);
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Error during auto-update check after session end.");
                }
            }
        }

        /// <summary>
        /// Rotates best-lap copies locally and on FTP: the previous New/BestLap.enc.gz moves to
        /// Old, the given lap file is copied into New, and a decrypted BestLap.gz is uploaded to
        /// the remote New folder after any existing remote New file is moved to Old through a
        /// temporary download. A remote BestLap.gz directly in the sub-session folder is deleted
        /// afterwards. Any error is logged and stops the remaining steps.
        /// </summary>
        private async Task UpdateBestLapFile(string encryptedLapFile, float lapTime, int lapNumber)
        {
            try
            {
                string iracingId = PersistentUserIdHelper.GetPersistedUserId();
                string subsessionType = _currentSubSessionType;
                string bestLapBaseDir = Path.Combine(_storagePath, "iRacing", iracingId, _cachedTrackId, _cachedCarId, "BestLaps", subsessionType);
                string newDir = Path.Combine(bestLapBaseDir, "New");
                string oldDir = Path.Combine(bestLapBaseDir, "Old");

                Directory.CreateDirectory(newDir);
                Directory.CreateDirectory(oldDir);

                string localNewBestLap = Path.Combine(newDir, "BestLap.enc.gz");
                string localOldBestLap = Path.Combine(oldDir, "BestLap.enc.gz");

                // Rotate previous new best lap to old
                if (File.Exists(localNewBestLap))
                {
                    // Old is deleted first because File.Move throws when the destination already
                    // exists.
                    if (File.Exists(localOldBestLap))
                        File.Delete(localOldBestLap);

                    File.Move(localNewBestLap, localOldBestLap);
                }

                File.Copy(encryptedLapFile, localNewBestLap, overwrite: true);
                Logger.LogInformation("Saved new best lap locally to: " + localNewBestLap);

                // Decrypt for FTP upload
                string tempDecryptedFile = Path.Combine(newDir, "BestLap.gz");
                await DecryptBestLapFile(localNewBestLap, tempDecryptedFile);

                // DecryptBestLapFile logs instead of throwing, so the output file's existence is
                // the only sign of success.
                if (!File.Exists(tempDecryptedFile))
                {
                    Logger.LogError("Decryption failed: " + tempDecryptedFile + " not found.");
                    return;
                }

                // FTP paths
                string ftpBase = Path.Combine("Data", "iRacing", iracingId, _cachedTrackId, _cachedCarId, "BestLaps", subsessionType).Replace("\\", "/");
                string ftpNewPath = $"{ftpBase}/New/BestLap.gz";
                string ftpOldPath = $"{ftpBase}/Old/BestLap.gz";

                // Move existing FTP New/ → Old/
                bool wasExisted = await _ftpUploader.RemoteFileExistsAsync(ftpNewPath);
                if (wasExisted)
                {
                    Logger.LogInformation("Previous BestLap.gz exists on FTP at " + ftpNewPath + ", moving to Old...");

                    // A GUID name keeps the download from clashing with other files in the temp
                    // folder.
                    string tempDownload = Path.Combine(Path.GetTempPath(), $"BestLap_{Guid.NewGuid():N}.gz");
                    await _ftpUploader.DownloadFileAsync(ftpNewPath, tempDownload);

                    await _ftpUploader.EnsureRemoteDirectoryExistsAsync($"{ftpBase}/Old");
                    await _ftpUploader.UploadFileAsync(tempDownload, ftpOldPath);

                    await _ftpUploader.DeleteFileAsync(ftpNewPath);
                    File.Delete(tempDownload);

                    Logger.LogInformation("Moved previous FTP best lap to " + ftpOldPath + " and cleaned up temp file.");
                }

                // Upload new best lap to FTP/New/
                await _ftpUploader.EnsureRemoteDirectoryExistsAsync($"{ftpBase}/New");
                await _ftpUploader.UploadFileAsync(tempDecryptedFile, ftpNewPath);
                Logger.LogInformation("Uploaded new best lap to FTP: " + ftpNewPath);

                // Remove root-level BestLap.gz if exists
                string ftpRootBestLapPath = Path.Combine(ftpBase, "BestLap.gz").Replace("\\", "/");
                if (await _ftpUploader.RemoteFileExistsAsync(ftpRootBestLapPath))
                {
                    await _ftpUploader.DeleteFileAsync(ftpRootBestLapPath);
                    Logger.LogInformation("Deleted old root BestLap.gz from FTP: " + ftpRootBestLapPath);
                }

                File.Delete(tempDecryptedFile);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "UpdateBestLapFile failed during New/Old folder logic.");
            }
        }

        private void EncryptBestLapFile(string sourceFile, string encryptedFile)
        {
            try
            {
                if (!File.Exists(sourceFile))
                {
                    Logger.LogError("Source file not found for encryption: " + sourceFile);
                    return;
                }

                using (var aesLocal = Aes.Create())
                {
                    aesLocal.Key = Encoding.UTF8.GetBytes(_encryptionKey);
                    aesLocal.IV = new byte[16];

                    using (var sourceStream = new FileStream(sourceFile, FileMode.Open, FileAccess.Read))
                    using (var encFileStream = new FileStream(encryptedFile, FileMode.Create, FileAccess.Write))
                    using (var cryptoStream = new CryptoStream(encFileStream, aesLocal.CreateEncryptor(), CryptoStreamMode.Write))
                    using (var gzStream = new GZipStream(cryptoStream, CompressionLevel.Optimal))
                    {
                        sourceStream.CopyTo(gzStream);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Failed to encrypt lap file: {sourceFile}");
            }
        }

        /// <summary>
        /// Waits until the file size is non-zero and unchanged on three checks after the first
        /// reading, 200 ms apart, so at least about 800 ms, then decrypts it to decryptedFile. A
        /// missing file throws from Length before any retry. Decryption is tried up to 3 times on
        /// IOException, and the output is opened up to 5 times; other failures end with only a log
        /// entry.
        /// </summary>
        private async Task DecryptBestLapFile(string encryptedFile, string decryptedFile)
        {
            long previousSize = -1;
            int stableCount = 0;

            while (stableCount < 3)
            {
                var fileInfo = new FileInfo(encryptedFile);
                long currentSize = fileInfo.Length;

                if (currentSize == previousSize && currentSize > 0)
                {
                    stableCount++;
                }
                else
                {
                    stableCount = 0;
                }

                previousSize = currentSize;
                await Task.Delay(200);
            }

            const int MAX_RETRIES = 3;
            for (int attempt = 0; attempt < MAX_RETRIES; attempt++)
            {
                try
                {
                    using var encFs = new FileStream(encryptedFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using var aesLocal = Aes.Create();
                    aesLocal.Key = Encoding.UTF8.GetBytes(_encryptionKey);
                    aesLocal.IV = new byte[16];

                    using var decryptor = aesLocal.CreateDecryptor();
                    using var crypto = new CryptoStream(encFs, decryptor, CryptoStreamMode.Read);

                    FileStream plainFs = null;
                    int fileOpenAttempts = 0;
                    // The output may still be held open elsewhere, so opening retries 5 times 200
                    // ms apart before giving up.
                    while (plainFs == null && fileOpenAttempts < 5)
                    {
                        try
                        {
                            plainFs = new FileStream(decryptedFile, FileMode.Create, FileAccess.Write, FileShare.None);
                        }
                        catch (IOException)
                        {
                            fileOpenAttempts++;
                            await Task.Delay(200);
                        }
                    }
                    if (plainFs == null)
                    {
                        Logger.LogError("Failed to open " + decryptedFile + " after multiple attempts.");
                        break;
                    }

                    using (plainFs)
                    {
                        await crypto.CopyToAsync(plainFs);
                    }

                    Logger.LogInformation("Successfully decrypted: " + encryptedFile + " -> " + decryptedFile);
                    break;
                }
                catch (IOException ex)
                {
                    Logger.LogWarning(ex, $"Attempt {attempt + 1} to decrypt {encryptedFile} failed.");
                    if (attempt == MAX_RETRIES - 1)
                    {
                        Logger.LogError(ex, $"Decryption failed after {MAX_RETRIES} attempts: {encryptedFile}");
                        return;
                    }
                    await Task.Delay(200);
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Critical error during decryption: " + encryptedFile);
                    break;
                }
            }
        }

        /// <summary>
        /// Uploads a best-lap file to
        /// Data/iRacing/&lt;user&gt;/&lt;track&gt;/&lt;car&gt;/BestLaps/&lt;type&gt;/&lt;name&gt;,
        /// the name defaulting to BestLap.gz. A file not ending in .enc.gz is uploaded as is; an
        /// .enc.gz file is first decrypted to a sibling with the remote name and its upload tried
        /// up to 3 times 200 ms apart. The local upload source is deleted after success.
        /// </summary>
        private async Task<bool> SendBestLapToFTP(string bestLapFile, string remoteFileNameOverride = null)
        {
            if (!File.Exists(bestLapFile))
            {
                Logger.LogWarning("Best lap file not found: " + bestLapFile);
                return false;
            }

            string remoteFileName = string.IsNullOrEmpty(remoteFileNameOverride)
                ? "BestLap.gz"
                : remoteFileNameOverride;

            var user = PersistentUserIdHelper.GetPersistedUserId();
            string remoteFilePath = Path.Combine("Data", "iRacing", user, _cachedTrackId, _cachedCarId, "BestLaps", _currentSubSessionType, remoteFileName);
            remoteFilePath = remoteFilePath.Replace("\\", "/");

            bool isPlainGz = !bestLapFile.EndsWith(".enc.gz", StringComparison.OrdinalIgnoreCase);

            if (isPlainGz)
            {
                try
                {
                    await _ftpUploader.UploadFileAsync(bestLapFile, remoteFilePath);

                    Logger.LogInformation("Best lap uploaded successfully to FTP: " + remoteFilePath);
                    File.Delete(bestLapFile);

                    return true;
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "FTP upload failed for file " + bestLapFile);
                    return false;
                }
            }
            else
            {
                string bestLapGzFile = Path.Combine(Path.GetDirectoryName(bestLapFile), remoteFileName);
                await DecryptBestLapFile(bestLapFile, bestLapGzFile);

                // Decryption reports failure only through logging, so a missing output file is the
                // failure signal here.
                if (!File.Exists(bestLapGzFile))
                {
                    Logger.LogError("Decryption failed. " + remoteFileName + " not found: " + bestLapGzFile);
                    return false;
                }

                const int MAX_RETRIES = 3;
                for (int attempt = 1; attempt <= MAX_RETRIES; attempt++)
                {
                    try
                    {
                        await _ftpUploader.UploadFileAsync(bestLapGzFile, remoteFilePath);

                        Logger.LogInformation("Best lap uploaded successfully to FTP: " + remoteFilePath);
                        File.Delete(bestLapGzFile);

                        return true;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning($"FTP upload attempt {attempt} failed: {ex.Message}");
                        if (attempt == MAX_RETRIES)
                        {
                            Logger.LogError("Best lap upload failed after maximum retries.");
                            return false;
                        }
                        await Task.Delay(200);
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Uploads the records file most recently set by UpdateBestLapRecord to
        /// Data/iRacing/&lt;user&gt;/BestLapRecords/&lt;type&gt;/BestLapRecords.json; skipped when
        /// no path is set, and errors are only logged.
        /// </summary>
        private async Task UploadSubSessionBestLapRecordsAsync(string subSessionType)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_bestLapRecordsFilePath))
                {
                    Logger.LogWarning("UploadSubSessionBestLapRecordsAsync called but _bestLapRecordsFilePath is not set. Skipping.");
                    return;
                }

                var user = PersistentUserIdHelper.GetPersistedUserId();

                string remoteFilePath = Path.Combine(
                    "Data",
                    "iRacing",
                    user,
                    "BestLapRecords",
                    subSessionType,
                    "BestLapRecords.json"
                ).Replace("\\", "/");

                Logger.LogInformation("Uploading BestLapRecords.json to FTP: " + remoteFilePath);

                await _ftpUploader.UploadFileAsync(_bestLapRecordsFilePath, remoteFilePath);

                Logger.LogInformation("BestLapRecords.json uploaded successfully to " + remoteFilePath);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error uploading BestLapRecords.json for sub-session " + subSessionType);
            }
        }

        /// <summary>
        /// Reads the car's shift-light RPM thresholds from iRacing and syncs them
        /// through the car configuration client.
        /// </summary>
        private async Task SyncCarConfigurationAsync(IRacingSdkData data)
        {
            try
            {
                // The car id must be numeric; while it is still Unknown the sync is skipped.
                if (!int.TryParse(_cachedCarId, out int carIdInt))
                {
                    Logger.LogWarning($"SyncCarConfigurationAsync: Cached CarId is invalid: {_cachedCarId}");
                    return;
                }

                int? firstRpm = null;
                int? shiftRpm = null;
                int? lastRpm = null;
                int? blinkRpm = null;

                // Each threshold counts only within (0, 20000] and is truncated toward zero, e.g.
                // 7250.9 becomes 7250; anything else is sent as null.
                float firstRpmValue = data.GetFloatOrDefault("PlayerCarSLFirstRPM");
                if (firstRpmValue > 0 && firstRpmValue <= 20000)
                    firstRpm = (int)firstRpmValue;

                float shiftRpmValue = data.GetFloatOrDefault("PlayerCarSLShiftRPM");
                if (shiftRpmValue > 0 && shiftRpmValue <= 20000)
                    shiftRpm = (int)shiftRpmValue;

                float lastRpmValue = data.GetFloatOrDefault("PlayerCarSLLastRPM");
                if (lastRpmValue > 0 && lastRpmValue <= 20000)
                    lastRpm = (int)lastRpmValue;

                float blinkRpmValue = data.GetFloatOrDefault("PlayerCarSLBlinkRPM");
                if (blinkRpmValue > 0 && blinkRpmValue <= 20000)
                    blinkRpm = (int)blinkRpmValue;

                // Nothing is sent when all four thresholds are missing or out of range.
                if (firstRpm == null && shiftRpm == null && lastRpm == null && blinkRpm == null)
                {
                    Logger.LogWarning($"No valid RPM values found for carId {carIdInt}. Skipping sync.");
                    return;
                }

                bool success = await _carConfigSyncClient.SyncCarConfigurationAsync(
                    carIdInt,
                    firstRpm,
                    shiftRpm,
                    lastRpm,
                    blinkRpm);

                if (!success)
                {
                    Logger.LogWarning($"Car configuration sync returned false for carId {carIdInt}");
                }
            }
            catch (OperationCanceledException)
            {
                Logger.LogInformation("Car configuration sync cancelled.");
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Exception while syncing car configuration.");
            }
        }
    }
}
