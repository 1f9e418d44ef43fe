/*
 * Wires up the telemetry service: one shared SDK instance, a Kafka producer, an FTP uploader,
 * notifiers, the telemetry service and a typed car-configuration HTTP client, then serves the
 * SignalR hub at /telemetry.
 */
using HerboldRacing;
using TelemetryService.Helpers;
using TelemetryService.Hubs;
using TelemetryService.Providers;
using TelemetryService.Services;

var builder = WebApplication.CreateBuilder(args);
var configuration = builder.Configuration;

builder.Services.AddSignalR();
builder.Services.AddSingleton<IRSDKSharper>();
builder.Services.AddSingleton(_ => new KafkaProducer(configuration["Kafka:BootstrapServers"], configuration["SchemaRegistry:Url"]));
builder.Services.AddSingleton<FtpUploader>();
builder.Services.AddSingleton<LapNotifier>();
builder.Services.AddSingleton<TrackSegmentNotifier>();
// CarConfigurationServiceURL must be set, because new Uri throws on null when the client is
// configured.
builder.Services.AddHttpClient<CarConfigurationSyncClient>(client => client.BaseAddress = new Uri(configuration["CarConfigurationServiceURL"]));
builder.Services.AddSingleton<IIRacingTelemetryService, IRacingTelemetryService>();
builder.Services.AddSingleton<IRacingTelemetryBackgroundService>();
// These lines and the hosted-service registration resolve to the one singleton above, so hub calls
// reach the instance the host runs; AddHostedService<T>() alone would build a second one.
builder.Services.AddSingleton<IIRacingTelemetryBackgroundService>(sp => sp.GetRequiredService<IRacingTelemetryBackgroundService>());
builder.Services.AddHostedService(sp => sp.GetRequiredService<IRacingTelemetryBackgroundService>());

var app = builder.Build();
app.MapHub<TelemetryHub>("/telemetry");
app.Run();
