using System.Net.Http;
using System.Net.WebSockets;
using FenlaRex.Diagnostics;

namespace FenlaRex.Services;

public static class EnvironmentConfig
{
    public static bool IsBeta { get; } = DetermineEnvironment();

    public static string HttpBaseUrl => IsBeta
        ? "https://beta.livehost.example"
        : "https://live.livehost.example";

    public static string WsHost => IsBeta
        ? "wss://ws0.livehost.example/ws/trtc/"
        : "wss://ws1.livehost.example/ws/trtc/";

    public static string EventPrefix => IsBeta ? "beta-" : "";

    public static string GetEventName(string roomId) =>
        IsBeta ? $"beta-activity:{roomId}" : $"v1-activity:{roomId}";

    private static bool DetermineEnvironment() => false;
}
