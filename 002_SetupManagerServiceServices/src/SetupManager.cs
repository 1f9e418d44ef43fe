/*
 * Watches the simulator's telemetry folder while a SignalR client reports collector, telemetry,
 * pit and menu state. When the driver is back in the menu, it reads the newest .ibt file once and
 * turns its session text into nested dictionaries and JSON. That JSON is stored gzip-compressed
 * and AES-encrypted under a driver/track/car folder, then decrypted again and uploaded as plain
 * JSON by FTP. It can then ask the setups storage service to import it and broadcast the result to
 * hub clients, and finally uploads a Zstandard copy of the .ibt. Ids and file names for the
 * current file live in fields that saveJsonFile sets before the upload methods read them, and
 * SetSetupIntent supplies the setup intent fields. A hosted background service starts the SignalR
 * client, runs the polling loop until cancellation, and then stops the client.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Buffers.Text;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using SetupManagerService.Hubs;
using SetupManagerService.Helpers;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SetupManagerService.Services
{
    //------------------------------ Main Service ------------------------------//
    public class SetupManager : ISetupManager
    {
        private readonly IConfiguration _configuration;
        private readonly FtpUploader _ftpUploader;
        private readonly SetupsStorageClient _setupsStorageClient;
        private readonly IHubContext<CollectorHub> _hubContext;

        private readonly string _storagePath;
        /// <summary>
        /// Set by saveJsonFile for the file being processed and read afterwards by
        /// UploadJsonSetupAsync and UploadIbtAsync, so each call overwrites the previous file's
        /// values.
        /// </summary>
        private string _jsonSetupPath;
        private string _jsonFileName;
        private string _driverUserId;
        private string _trackId;
        private string _carId;

        /// <summary>
        /// Read once from the "EncryptionKey" setting; both the encrypt and decrypt paths turn it
        /// into AES key bytes the same way.
        /// </summary>
        private readonly string _encryptionKey;

        /// <summary>
        /// Holds the last .ibt path handed to saveJsonFile, so the same file is not processed again
        /// while the menu state lasts over many polling rounds.
        /// </summary>
        private string _lastProcessedIbtPath;
        /// <summary>
        /// These intent values stay at 0/null until SetSetupIntent is called, and they are reused
        /// for every later file until the next call.
        /// </summary>
        private int _setupTypeId;
        private int _baseTypeId;
        private Guid? _setupId;
        private string _userId;





        public SetupManager(FtpUploader ftpUploader, IConfiguration configuration, SetupsStorageClient setupsStorageClient, IHubContext<CollectorHub> hubContext)
        {
            _configuration = configuration;
            _ftpUploader = ftpUploader;
            _setupsStorageClient = setupsStorageClient;
            _hubContext = hubContext;

            // Use LocalApplicationData instead of Documents - works in both interactive and service modes
            _storagePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelvaVex", "Data");
            _encryptionKey = _configuration["EncryptionKey"];
        }

        public async Task startServiceIbtFileParser(CancellationToken cancellationToken, SignalRClientService signalRService)
        {
            // Folder scanned for the newest "*.ibt" file in both the on-track and the menu
            // branches.
            string documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + "/iRacing/telemetry";
            string filePath_outPit = "";
            string filePath_inMenu = "";

            // Each round checks the gates in order (collector signal, telemetry, on track, back in
            // menu) and waits 150 to 1500 ms depending on the branch taken.
            while (!cancellationToken.IsCancellationRequested)
            {
                // Without a collector signal nothing else is checked; the loop retries after 200
                // ms.
                if (!signalRService.HasCollectorSignal)
                {
                    Logger.LogInformation("Collector isn't working!");
                    await Task.Delay(200, cancellationToken);
                    continue;
                }


                Logger.LogInformation("Collector is on!");

                // With telemetry off in the pit no file would be written, so the loop waits 500 ms
                // and asks the user to turn it on.
                if (!signalRService.IsTelemetryEnabled && signalRService.IsInPit)
                {
                    Logger.LogInformation("Telemetry is off. Turn on telemetry in IRacing and return to the menu.");
                    await Task.Delay(500, cancellationToken);
                    continue;
                }



                // While on track after a pit exit with telemetry on, the newest file is only
                // remembered in filePath_outPit, which is used just for the log line when the menu
                // file is processed.
                if (signalRService.LastPitExit != null &&
                    signalRService.LastPitExit.IsIRacingTelemetryEnabled == true &&
                    !signalRService.IsInPit &&
                    !signalRService.IsInMenu)
                {
                    filePath_outPit = FileHelper.GetLatestFile(documentsPath, "*.ibt");

                    await Task.Delay(200, cancellationToken);
                    continue;
                }

                // Being both in the pit and in the menu after an exit with telemetry on is the
                // trigger to process the newest file.
                if (signalRService.UserExitToMenu != null &&
                    signalRService.UserExitToMenu.IsIRacingTelemetryEnabled == true &&
                    signalRService.IsInPit &&
                    signalRService.IsInMenu)
                {
                    filePath_inMenu = FileHelper.GetLatestFile(documentsPath, "*.ibt");


                    // An empty path or the already processed path (compared case-insensitively)
                    // skips processing, so a file is handled once even though this branch matches
                    // on every round.
                    if (!string.IsNullOrWhiteSpace(filePath_inMenu) &&
                        !string.Equals(_lastProcessedIbtPath, filePath_inMenu, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            if (!File.Exists(filePath_inMenu))
                            {
                                Logger.LogInformation("File not found.");
                                // The continue inside try still waits first, so a missing file is
                                // polled again after 300 ms.
                                await Task.Delay(300, cancellationToken);
                                continue;
                            }


                            Logger.LogInformation($"Processing latest menu IBT. OutPit={filePath_outPit}, InMenu={filePath_inMenu}, LastProcessed={_lastProcessedIbtPath}");
                            // The whole file is read as text; ParseIbtFile only looks for the
                            // session section headers inside it.
                            string content = File.ReadAllText(filePath_inMenu);

                            await saveJsonFile(content, filePath_inMenu);



                            // The path is recorded only after saveJsonFile returns, so if it
                            // throws, the catch below logs the error and the same file is tried
                            // again on a later round.
                            _lastProcessedIbtPath = filePath_inMenu;
                            filePath_outPit = "";
                            filePath_inMenu = "";

                            // A longer pause after a successful run before polling resumes.
                            await Task.Delay(1500, cancellationToken);
                            continue;
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError(ex, "Error in IbtFileParser loop");
                        }
                    }
                }

                await Task.Delay(150, cancellationToken); // Verifica a cada 150 ms entre se o usuário fez alguma solicitação
            }

        }



        // Create the JSON file, save and upload them
        public async Task<string> saveJsonFile(string ibtContent, string ibtPath)
        {
            // Creates the storage root on first use; the per-track folder below is created
            // separately.
            if (!Directory.Exists(_storagePath))
            {
                Directory.CreateDirectory(_storagePath);
            }


            // The dictionary tree is serialized and then parsed again as a JsonNode, so ids can be
            // read with null-safe indexers.
            var parsedData = ParseIbtFile(ibtContent);
            var jsonBytes = JsonSerializer.SerializeToUtf8Bytes(parsedData, new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            });


            var jsonContent = Encoding.UTF8.GetString(jsonBytes);
            var rootNode = JsonNode.Parse(jsonContent);


            // Any missing level in these paths yields "Unknown", which then becomes part of the
            // folder and file names.
            _driverUserId = rootNode?["DriverInfo"]?["DriverUserID"]?.ToString() ?? "Unknown";
            _trackId = rootNode?["WeekendInfo"]?["TrackID"]?.ToString() ?? "Unknown";
            _carId = rootNode?["DriverInfo"]?["Initials"]?["CarID"]?.ToString() ?? "Unknown";

            string dateTimeFile = FindDateInFilePath.ExtractDateTimeFromPath(ibtPath);
            // For example, driver 123, track 45, car 67 and date token D give the base name
            // "123_45_67_D", used for the .enc, .json and .zst files.
            _jsonFileName = _driverUserId + "_" + _trackId + "_" + _carId + "_" + dateTimeFile;

            var trackPath = Path.Combine(_storagePath, "iRacing", _driverUserId, _trackId, _carId, "Setups");
            if (!Directory.Exists(trackPath))
            {
                Directory.CreateDirectory(trackPath);
            }

            // The local copy is stored only in encrypted form with the .enc extension.
            _jsonSetupPath = Path.Combine(trackPath, _jsonFileName + ".enc");
            EncryptAndSaveJson(jsonContent, _jsonSetupPath);

            Logger.LogInformation("JSON saved at " + _jsonSetupPath);
            // The upload reads back the encrypted file just written, so it must come after
            // EncryptAndSaveJson.
            var uploaded = await UploadJsonSetupAsync();

            // Dispara o import no serviço de setups (SetupMaker/SessionBanco) via HTTP
            var enableImport = _configuration.GetValue<bool>("Features:EnableStoreSetupDB", defaultValue: false);
            // Import runs only when the feature flag is on and the JSON upload returned true.
            if (enableImport && uploaded)
            {
                try
                {
                    // The string ids kept in the fields are converted by the helper converters
                    // before they go into the request.
                    var driverId = SetupImportConverters.SafeToLong(_driverUserId);
                    var trackId = SetupImportConverters.SafeToInt(_trackId);
                    var carId = SetupImportConverters.SafeToInt(_carId);
                    var dateToken = SetupImportConverters.NormalizeDateToken(dateTimeFile);
                    // The display name uses the raw date text, while the request's DateTime field
                    // gets the normalized token.
                    var setupDisplayName = $"SelvaVex_{driverId}_{trackId}_{carId}_{dateTimeFile}";

                    var request = new SetupsStorageClient.SetupImportRequest(
                        Simulator: "iRacing",
                        DriverId: driverId,
                        TrackId: trackId,
                        CarId: carId,
                        DateTime: dateToken,
                        UserId: _userId,
                        SetupTypeId: _setupTypeId,
                        BaseTypeId: _baseTypeId,
                        SetupId: _setupId,
                        SetupDisplayName: setupDisplayName,
                        TriggerSetupMaker: true
                    );


                    // A null result is treated as a failed import and only logged as a warning.
                    var importResult = await _setupsStorageClient.ImportSetupAsync(request);
                    if (importResult != null)
                    {
                        Logger.LogInformation($"SetupsStorage import requested successfully. SetupId={importResult.SetupId}, Version={importResult.VersionNumber}, SessionId={importResult.SetupSessionId}, Triggered={importResult.SetupMakerTriggered}");

                        // Every connected hub client receives "SetupImportCompleted" with the
                        // storage result plus the ids and intent values used.
                        await _hubContext.Clients.All.SendAsync("SetupImportCompleted", new
                        {
                            setupId = importResult.SetupId,
                            versionNumber = importResult.VersionNumber,
                            setupSessionId = importResult.SetupSessionId,
                            baseVersionId = importResult.BaseVersionId,
                            setupMakerTriggered = importResult.SetupMakerTriggered,

                            driverId,
                            trackId,
                            carId,
                            setupTypeId = _setupTypeId,
                            baseTypeId = _baseTypeId,
                            userId = _userId
                        });
                    }
                    else
                    {
                        Logger.LogWarning("SetupsStorage import request did not succeed (see previous logs).");
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Error requesting import to SetupsStorageService.");
                }
            }
            else if (enableImport && !uploaded)
            {
                Logger.LogWarning("Skipping SetupsStorage import because JSON upload was not confirmed.");
            }


            // The .ibt upload runs whatever the JSON upload or import outcome was; it logs its own
            // errors and does not throw.
            await UploadIbtAsync(ibtPath);

            // Returns the JSON text; the polling loop does not use it.
            return jsonContent;
        }

        //------------------------------ Additional Methods ------------------------------//
        public object ParseIbtFile(string content)
        {
            // Splits only before a newline followed by a header such as "WeekendInfo:"; the
            // lookahead keeps each header at the start of its piece.
            var sections = Regex.Split(content, @"\n(?=\w+Info:|\w+Options:|\w+Setup:|\w+WeekendOptions:)");
            var data = new Dictionary<string, object>();

            foreach (var section in sections)
            {
                if (string.IsNullOrWhiteSpace(section)) continue;

                // Pieces with no header are dropped, and a later section with the same name
                // replaces an earlier one in data.
                var sectionMatch = Regex.Match(section, @"(\w+Info:|\w+Options:|\w+Setup:|\w+WeekendOptions:)");

                if (sectionMatch.Success)
                {
                    string sectionName = sectionMatch.Value.TrimEnd(':');
                    var sectionData = new Dictionary<string, object>();
                    data[sectionName] = sectionData;

                    // The header is removed so that only the indented body lines are parsed below.
                    string sectionContent = Regex.Replace(section, @"^(\w+Info:|\w+Options:|\w+Setup:|\w+WeekendOptions:)", "").Trim('\r', '\n');
                    string[] lines = sectionContent.Split('\n');
                    // The two stacks move together: each open dictionary is paired with the indent
                    // of the key that opened it.
                    Stack<Dictionary<string, object>> stack = new Stack<Dictionary<string, object>>();
                    Stack<int> indents = new Stack<int>(); // indentation of the key that opened each level
                    stack.Push(sectionData);
                    // The -1 sentinel is below every real indent, so the pop loop never removes
                    // the section root.
                    indents.Push(-1);

                    foreach (var line in lines)
                    {
                        if (string.IsNullOrWhiteSpace(line))
                        {
                            // A blank line closes one nested level but never the root.
                            if (stack.Count > 1) { stack.Pop(); indents.Pop(); }
                            continue;
                        }

                        // "..." ends the section body; any lines after it are ignored.
                        if (line == "...") break;

                        // Lines without a colon add nothing.
                        if (line.Contains(":"))
                        {
                            // Splits only at the first colon, so values that contain colons stay
                            // whole.
                            var parts = line.Split(new[] { ':' }, 2);
                            string key = parts[0].Trim();
                            string value = parts.Length > 1 ? parts[1].Trim() : null;
                            // Leading spaces and dashes both count as indent; for example, "   -
                            // CarIdx: 0" has indent 5.
                            int indent = line.Length - line.TrimStart(' ', '-').Length;
                            // Closes every level opened at the same or deeper indent, so a key at
                            // indent 1 after a block opened at indent 1 goes back into the parent
                            // dictionary.
                            while (indent <= indents.Peek()) { stack.Pop(); indents.Pop(); }

                            // A key with no value opens a new nested dictionary, which becomes the
                            // target of the following deeper lines.
                            if (string.IsNullOrEmpty(value))
                            {
                                var newLevel = new Dictionary<string, object>();
                                stack.Peek()[key] = newLevel;
                                stack.Push(newLevel);
                                indents.Push(indent);
                            }
                            else
                            {
                                // Values are tried as int first, then as double after unit
                                // suffixes are removed, and otherwise stay text. For example, "3"
                                // gives 3, "3.21 km" gives 3.21 and "25.50 C" gives 25.5, all
                                // parsed with invariant culture.
                                if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int intVal))
                                    stack.Peek()[key] = intVal;
                                else if (double.TryParse(value.Replace(" km", "").Replace(" m", "").Replace(" C", "").Replace(" %", "").Replace(" kph", "").Replace(" Hg", ""), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double doubleVal))
                                    stack.Peek()[key] = doubleVal;
                                else
                                    stack.Peek()[key] = value;
                            }
                        }
                    }
                }
            }

            // These sections are left out of the returned data.
            data.Remove("CameraInfo");
            data.Remove("RadioInfo");

            return data;
        }








        private async Task<bool> UploadJsonSetupAsync()
        {
            // Both the base name and the encrypted file from saveJsonFile must exist; otherwise
            // the method returns false and nothing is uploaded.
            if (string.IsNullOrWhiteSpace(_jsonFileName))
            {
                Logger.LogError("jsonFileName is not set before upload.");
                return false;
            }

            if (string.IsNullOrWhiteSpace(_jsonSetupPath) || !File.Exists(_jsonSetupPath))
            {
                Logger.LogError("Encrypted JSON not found at '" + _jsonSetupPath + "'. Aborting upload.");
                return false;
            }

            // Built with Path.Combine, then backslashes are turned into forward slashes for the
            // FTP path.
            var remotePath = Path.Combine(
                "Data",
                "iRacing",
                _driverUserId,
                _trackId,
                _carId,
                "Setups",
                _jsonFileName + ".json"
            ).Replace("\\", "/");

            // A Guid suffix keeps temp names unique when the same base name repeats.
            var tempPath = Path.Combine(
                Path.GetTempPath(),
                $"{_jsonFileName}_{Guid.NewGuid():N}.json"
            );

            try
            {
                // Uploads what was actually stored, so a true result also means the stored .enc
                // file decrypts and decompresses.
                var decryptedJson = await DecryptJsonFromFileAsync(_jsonSetupPath);

                // The parse result is thrown away; it only makes invalid JSON raise JsonException
                // before anything is uploaded.
                using var _ = JsonDocument.Parse(decryptedJson);

                // Written as UTF-8 without a byte order mark.
                await File.WriteAllTextAsync(tempPath, decryptedJson, new UTF8Encoding(false));

                var uploadOk = await _ftpUploader.UploadFileAsync(tempPath, remotePath);
                if (!uploadOk)
                {
                    Logger.LogWarning("Failed to upload JSON to " + remotePath);
                    return false;
                }

                Logger.LogInformation(_jsonFileName + ".json uploaded to: " + remotePath);
                return true;
            }
            catch (CryptographicException cex)
            {
                Logger.LogError(cex, "Failed to decrypt JSON. Check EncryptionKey and file integrity.");
                return false;
            }
            catch (InvalidDataException idex)
            {
                Logger.LogError(idex, "Decompressed content is invalid. Encrypted file may be corrupted.");
                return false;
            }
            catch (JsonException jex)
            {
                Logger.LogError(jex, "Decrypted content is not valid JSON.");
                return false;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Unexpected error uploading " + _jsonFileName + ".json");
                return false;
            }
            finally
            {
                // The temp file is deleted on every path, and errors from deleting it are ignored.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { /* ignore */ }
            }
        }



        private void EncryptAndSaveJson(string jsonContent, string outputPath)
        {
            // The key text is padded or cut to 32 characters and then UTF-8 encoded, which gives a
            // 32-byte AES-256 key only when those characters are single-byte.
            byte[] key = Encoding.UTF8.GetBytes(_encryptionKey.PadRight(32).Substring(0, 32));
            // Key, IV, mode and padding must match DecryptJsonFromFileAsync exactly, or reading
            // the file back fails.
            byte[] iv = new byte[16];

            using var aes = Aes.Create();
            aes.Key = key;
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            // Data flows writer, then gzip, then AES, then file; using-var disposes them in
            // reverse order, so gzip is flushed before the final padded block is written.
            using var outputFileStream = new FileStream(outputPath, FileMode.Create);
            using var cryptoStream = new CryptoStream(outputFileStream, aes.CreateEncryptor(), CryptoStreamMode.Write);
            using var gzipStream = new GZipStream(cryptoStream, CompressionLevel.Optimal);
            using var writer = new StreamWriter(gzipStream);

            writer.Write(jsonContent);
        }

        private async Task<string> DecryptJsonFromFileAsync(string encryptedPath)
        {
            byte[] key = Encoding.UTF8.GetBytes(_encryptionKey.PadRight(32).Substring(0, 32));
            byte[] iv = new byte[16];

            using var aes = Aes.Create();
            aes.Key = key;
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            // Reverses the layering: file, then AES decrypt, then gzip decompress, then text; an
            // error in any layer throws to the caller.
            using var fileStream = new FileStream(encryptedPath, FileMode.Open);
            using var cryptoStream = new CryptoStream(fileStream, aes.CreateDecryptor(), CryptoStreamMode.Read);
            using var gzipStream = new GZipStream(cryptoStream, CompressionMode.Decompress);
            using var reader = new StreamReader(gzipStream);

            return await reader.ReadToEndAsync();
        }











        // Upload the IBT result file
        private async Task UploadIbtAsync(string ibtLocalPath)
        {
            try
            {
                // The helper returns the path of the compressed file, which is deleted below once
                // the upload attempt finishes.
                Logger.LogInformation("Compressing IBT before upload (Zstandard): " + ibtLocalPath);
                var compressedPath = IbtCompressionHelper.CompressToZstd(ibtLocalPath, compressionLevel: 9);

                // Uses the same remote folder and base name as the JSON upload, with the .zst
                // extension.
                var remotePath = Path.Combine(
                    "Data",
                    "iRacing",
                    _driverUserId,
                    _trackId,
                    _carId,
                    "Setups",
                    _jsonFileName + ".zst"
                ).Replace("\\", "/");

                // A false result is logged as a warning; it does not stop the method or the
                // caller.
                var uploadOk = await _ftpUploader.UploadFileAsync(compressedPath, remotePath);

                if (uploadOk)
                {
                    Logger.LogInformation(_jsonFileName + ".zst uploaded to: " + remotePath);
                }
                else
                {
                    Logger.LogWarning("Failed to upload ZSTD to " + remotePath);
                }

                // Remove o arquivo temporário após o upload
                File.Delete(compressedPath);
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so saveJsonFile always returns its JSON once it
                // gets this far.
                Logger.LogError(ex, "Error uploading " + _jsonFileName + ".zst");
            }
        }








        // Receive setup intent information from the UI
        public void SetSetupIntent(int setupTypeId, int baseTypeId, Guid? setupId, string userId)
        {
            // Fields are only overwritten here; they apply to every file processed until the next
            // call.
            _setupTypeId = setupTypeId;
            _baseTypeId = baseTypeId;
            _setupId = setupId;
            _userId = userId; // Store
            Logger.LogInformation($"SetupIntent received: SetupTypeId={setupTypeId}, BaseTypeId={baseTypeId}, SetupId={setupId}, UserId={userId}");
        }
    }



    //------------------------------ Background Service ------------------------------//
    public class SetupManagerBackground : BackgroundService, ISetupManagerBackground
    {
        private readonly ISetupManager _setupManager;
        private readonly IHubContext<CollectorHub> _setupHubContext;

        public SetupManagerBackground(ISetupManager setupManager, IHubContext<CollectorHub> setupHubContext)
        {
            _setupManager = setupManager;
            _setupHubContext = setupHubContext;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Runs once per host start; the method lasts as long as the polling loop runs.
            Logger.LogInformation("IRacing Setup Manager Service is starting.");

            // A new client for the local telemetry endpoint is created on each run and started
            // before polling begins.
            SignalRClientService signalRService = new SignalRClientService("http://localhost:5001/telemetry", _setupHubContext);
            await InitializeSignalR(signalRService);
            // Task.Delay in the loop throws when the token is cancelled, so this finally block is
            // what makes the client stop on shutdown.
            try
            {
                await _setupManager.startServiceIbtFileParser(stoppingToken, signalRService);
            }
            finally
            {
                await CloseSignalR(signalRService);
            }

            Logger.LogInformation("IRacing Setup Manager Service is stopping.");
        }

        public async Task InitializeSignalR(SignalRClientService signalRService)
        {
            // Starts the client so that its collector and pit/menu flags are updated while the
            // loop reads them.
            await signalRService.StartAsync();
        }
        public async Task CloseSignalR(SignalRClientService signalRService)
        {
            await signalRService.StopAsync();
        }
    }
}
