// Stand-in for the simulator's SDK (IRSDKSharper, namespace HerboldRacing), which no registry serves and
// whose simulator is a Windows program. It holds only the members that the telemetry service calls.
// Start() plays a recorded session from the JSON file named by the IRSDK_SESSION_FILE environment
// variable: "SessionInfo" as the simulator reports it, then "Keyframes" of { "Time": seconds, "Values": {...} }.
// A keyframe keeps the values of the one before it unless it sets them again. A number that two keyframes
// in a row both set moves linearly between them; every other value is held until a keyframe sets it.
// Times count from Start: the SDK is connected from the first keyframe until the last, then disconnected,
// as when the simulator closes, with the last values left in Data. With no file it stays disconnected.
using System.Diagnostics;
using System.Text.Json;

namespace HerboldRacing
{
  public class IRSDKSharper
  {
    public const string SessionFileVariable = "IRSDK_SESSION_FILE";

    public bool IsConnected { get; private set; }

    public IRacingSdkData Data { get; } = new IRacingSdkData();

    public void Start()
    {
      var file = Environment.GetEnvironmentVariable(SessionFileVariable);
      if (string.IsNullOrEmpty(file) || !File.Exists(file))
        return;

      var recording = JsonSerializer.Deserialize<RecordedSession>(File.ReadAllText(file));
      for (int i = 0; i < recording.Keyframes.Count; i++)
      {
        var keyframe = recording.Keyframes[i];
        keyframe.State = new Dictionary<string, JsonElement>(i == 0 ? keyframe.Values : recording.Keyframes[i - 1].State);
        foreach (var (key, value) in keyframe.Values)
          keyframe.State[key] = value;
      }

      Data.SessionInfo = recording.SessionInfo;
      _ = Task.Run(() => PlayAsync(recording.Keyframes));
    }

    private async Task PlayAsync(List<Keyframe> keyframes)
    {
      var clock = Stopwatch.StartNew();
      await Task.Delay(TimeSpan.FromSeconds(keyframes[0].Time));
      Data.Values = ValuesAt(keyframes, clock.Elapsed.TotalSeconds);
      IsConnected = true;

      while (clock.Elapsed.TotalSeconds < keyframes[^1].Time)
      {
        await Task.Delay(16);
        Data.Values = ValuesAt(keyframes, clock.Elapsed.TotalSeconds);
      }

      IsConnected = false;
    }

    private static Dictionary<string, object> ValuesAt(List<Keyframe> keyframes, double time)
    {
      int index = Math.Max(0, keyframes.FindLastIndex(k => k.Time <= time));
      var from = keyframes[index];
      var to = keyframes[Math.Min(index + 1, keyframes.Count - 1)];
      var values = new Dictionary<string, object>();

      foreach (var (key, value) in from.State)
      {
        if (value.ValueKind == JsonValueKind.Number && to.Time > from.Time && from.Values.ContainsKey(key) &&
            to.Values.TryGetValue(key, out var next) && next.ValueKind == JsonValueKind.Number)
        {
          double share = (time - from.Time) / (to.Time - from.Time);
          values[key] = value.GetDouble() + (next.GetDouble() - value.GetDouble()) * share;
        }
        else
        {
          values[key] = value.ValueKind switch
          {
            JsonValueKind.Number => value.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => value.ToString()
          };
        }
      }

      return values;
    }

    private class RecordedSession
    {
      public IRacingSdkSessionInfo SessionInfo { get; set; }
      public List<Keyframe> Keyframes { get; set; }
    }

    private class Keyframe
    {
      public double Time { get; set; }
      public Dictionary<string, JsonElement> Values { get; set; }
      public Dictionary<string, JsonElement> State;
    }
  }

  public class IRacingSdkData
  {
    internal volatile Dictionary<string, object> Values = new Dictionary<string, object>();

    public IReadOnlyDictionary<string, object> TelemetryDataProperties => Values;

    public IRacingSdkSessionInfo SessionInfo { get; internal set; }

    public object GetValue(string name) => Values[name];

    public int GetInt(string name) => (int)Math.Floor(Convert.ToDouble(Values[name]));

    public float GetFloat(string name) => Convert.ToSingle(Values[name]);

    public bool GetBool(string name) => Convert.ToBoolean(Values[name]);
  }

  public class IRacingSdkSessionInfo
  {
    public WeekendInfoModel WeekendInfo { get; set; }
    public DriverInfoModel DriverInfo { get; set; }
    public SessionInfoModel SessionInfo { get; set; }

    public class WeekendInfoModel
    {
      public int TrackID { get; set; }
      public int Official { get; set; }
    }

    public class DriverInfoModel
    {
      public List<DriverModel> Drivers { get; set; }
    }

    public class DriverModel
    {
      public int CarIdx { get; set; }
      public int UserID { get; set; }
      public int CarID { get; set; }
    }

    public class SessionInfoModel
    {
      public List<SessionModel> Sessions { get; set; }
    }

    public class SessionModel
    {
      public string SessionName { get; set; }
      public string SessionType { get; set; }
      public string SessionSubType { get; set; }
    }
  }
}
