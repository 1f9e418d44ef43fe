using HerboldRacing;
using System;

namespace TelemetryService.Helpers
{
  /// <summary>
  /// A missing key returns a default and logs a warning. Callers cannot tell an absent key from a
  /// real 0, false or "Unknown".
  /// </summary>
  public static class TelemetryExtensions
  {
    // Try fetching the data safely, but return 0.0f if the key doesn't exist
    public static float GetFloatOrDefault(this IRacingSdkData data, string key)
    {
      if (!data.TelemetryDataProperties.ContainsKey(key))
      {

        Logger.LogWarning($"Key '{key}' not found. Returning default value 0.0f.");
        return 0f;
      }

      return data.GetFloat(key);
    }

    // Try fetching the data safely, but return 0 if the key doesn't exist
    public static int GetIntOrDefault(this IRacingSdkData data, string key)
    {
      if (!data.TelemetryDataProperties.ContainsKey(key))
      {
        Logger.LogWarning($"Key '{key}' not found. Returning default value 0.");
        return 0;
      }

      return data.GetInt(key);
    }

    // Get a string value or return a default "Unknown"
    public static string GetStringOrDefault(this IRacingSdkData data, string key)
    {
      if (!data.TelemetryDataProperties.ContainsKey(key))
      {
        Logger.LogWarning($"Key '{key}' not found. Returning default value 'Unknown'.");
        return "Unknown";
      }

      // The value is read untyped and returned as text. A null value also yields "Unknown".
      var value = data.GetValue(key);
      return value?.ToString() ?? "Unknown";
    }

    // Get a double value or return 0.0 if the key doesn't exist
    public static double GetDoubleOrDefault(this IRacingSdkData data, string key)
    {
      if (!data.TelemetryDataProperties.ContainsKey(key))
      {
        Logger.LogWarning($"Key '{key}' not found. Returning default value 0.0.");
        return 0.0;
      }

      // The value is read as a float and widened, so it keeps only float precision, about 7
      // significant digits.
      return data.GetFloat(key);
    }

    // Get a boolean value or return false if the key doesn't exist
    public static bool GetBoolOrDefault(this IRacingSdkData data, string key)
    {
      if (!data.TelemetryDataProperties.ContainsKey(key))
      {
        Logger.LogWarning($"Key '{key}' not found. Returning default value false.");
        return false;
      }

      return data.GetBool(key);
    }
  }
}
