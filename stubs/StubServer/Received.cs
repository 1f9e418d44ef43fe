// Part of the stub server stand-in (see Program.cs).
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace StubServer;

/// <summary>
/// What the stand-ins received, printed as it arrives and kept for the tests to read.
/// </summary>
public static class Received
{
    public static ConcurrentQueue<(string Path, JsonObject Body)> Requests { get; } = new();

    public static void Add(string path, JsonObject body)
    {
        Requests.Enqueue((path, body));
        Console.WriteLine($"[stub] {path} {body.ToJsonString()}");
    }
}
