/*
 * Appends timestamped lines tagged with a level to a per-user log file, but only while
 * EnableLogging is true. The static constructor sets the file path, reads the initial switch from
 * an optional appsettings.json beside the executable and creates the folder. Every public method
 * then goes through Log, which opens the file, appends one line and closes it on each call.
 */
using Microsoft.Extensions.Configuration;

using System;
using System.IO;
using System.Linq;

namespace TelemetryService.Helpers
{
  public static class Logger
  {
    // Log file path: LocalApplicationData\SelvaVex\TelemetryLogs.txt
    private static readonly string LogFilePath;

    // Toggle logging on/off
    public static bool EnableLogging { get; set; }

    static Logger()
    {
      LogFilePath = Path.Combine(
          Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
          "SelvaVex",
          "TelemetryLogs.txt"
      );

      // Load EnableLogging from appsettings.json
      try
      {
        var config = new ConfigurationBuilder()
            .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
            .Build();

        // Only a value that parses as boolean true turns logging on; a missing key, "yes" or "1"
        // all leave it off.
        bool enabled = bool.TryParse(config["EnableLogging"], out bool result) && result;
        EnableLogging = enabled;
      }
      catch
      {
        EnableLogging = false; // fallback if anything fails
      }

      if (EnableLogging)
      {
        var directory = Path.GetDirectoryName(LogFilePath);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
          Directory.CreateDirectory(directory);
        }
      }
    }

    // Log Information
    public static void LogInformation(string message)
    {
      Log($"[INFO] {message}");
    }

    // Log Warning
    public static void LogWarning(string message)
    {
      Log("[WARN] " + message);
    }

    public static void LogWarning(Exception ex, string message)
    {
      Log("[WARN] " + message + " Exception: " + ex.ToString());
    }

    // Log Error
    public static void LogError(string message)
    {
      Log("[ERROR] " + message);
    }

    public static void LogError(Exception ex, string message)
    {
      Log("[ERROR] " + message + " Exception: " + ex.ToString());
    }


    private static void Log(string message)
    {
      // The switch is checked on every call, so setting EnableLogging at runtime takes effect on
      // the next message.
      if (!EnableLogging) return;

      try
      {
        using var writer = new StreamWriter(LogFilePath, append: true);
        // Timestamps use local time to the second. The file is reopened for each line, so no
        // handle stays open between calls.
        writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - {message}");
      }
      catch
      {
        // Swallow exceptions, never break production
      }
    }
  }
}
