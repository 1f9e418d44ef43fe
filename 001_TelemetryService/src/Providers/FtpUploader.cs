using FluentFTP;
using Microsoft.Extensions.Configuration;
using System.Threading.Tasks;
using TelemetryService.Helpers;

namespace TelemetryService.Providers
{
  /// <summary>
  /// FTP access with one connection per call. Host, port, user and password come from the Ftp
  /// settings. Connection and transfer errors reach the caller.
  /// </summary>
  public class FtpUploader
  {
    private readonly IConfiguration _configuration;

    public FtpUploader(IConfiguration configuration)
    {
      _configuration = configuration;
    }

    private async Task<AsyncFtpClient> ConnectAsync()
    {
      var client = new AsyncFtpClient(
        _configuration["Ftp:Host"],
        _configuration["Ftp:User"],
        _configuration["Ftp:Password"],
        int.TryParse(_configuration["Ftp:Port"], out var port) ? port : 21);
      await client.Connect();
      return client;
    }

    // Missing remote folders are created. Returns true when the server took the file.
    public async Task<bool> UploadFileAsync(string localPath, string remotePath)
    {
      await using var client = await ConnectAsync();
      var status = await client.UploadFile(localPath, remotePath, FtpRemoteExists.Overwrite, createRemoteDir: true);
      Logger.LogInformation($"FTP upload {localPath} -> {remotePath}: {status}");
      return status == FtpStatus.Success;
    }

    public async Task<bool> RemoteFileExistsAsync(string remotePath)
    {
      await using var client = await ConnectAsync();
      return await client.FileExists(remotePath);
    }

    public async Task<bool> DownloadFileAsync(string remotePath, string localPath)
    {
      await using var client = await ConnectAsync();
      return await client.DownloadFile(localPath, remotePath) == FtpStatus.Success;
    }

    public async Task EnsureRemoteDirectoryExistsAsync(string remoteDir)
    {
      await using var client = await ConnectAsync();
      await client.CreateDirectory(remoteDir);
    }

    public async Task DeleteFileAsync(string remotePath)
    {
      await using var client = await ConnectAsync();
      await client.DeleteFile(remotePath);
    }
  }
}
