/*
 * Registers the setup manager's singletons and a named "setups-storage" HTTP client, runs the
 * hosted background service and serves CollectorHub at /collector.
 */
using SetupManagerService.Hubs;
using SetupManagerService.Services;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddSignalR();
builder.Services.AddHttpClient("setups-storage");
builder.Services.AddSingleton<SetupsStorageClient>();
builder.Services.AddSingleton<FtpUploader>();
builder.Services.AddSingleton<ISetupManager, SetupManager>();
builder.Services.AddHostedService<SetupManagerBackground>();

var app = builder.Build();
app.MapHub<CollectorHub>("/collector");
app.Run();
