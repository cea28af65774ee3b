/*
 * Picks server addresses and event names for a beta or live environment; IsBeta is computed once,
 * on first use of the class, and every other member branches on it.
 */
using System.Net.Http;
using System.Net.WebSockets;
using FenlaRex.Diagnostics;

namespace FenlaRex.Services;

public static class EnvironmentConfig
{
    public static bool IsBeta { get; } = DetermineEnvironment();

    // 环境变量 FENLAREX_HTTP_BASE / FENLAREX_WS_HOST 可把服务端指向本机替身（stubs/LiveServer）；未设置时用线上地址。
    public static string HttpBaseUrl => Environment.GetEnvironmentVariable("FENLAREX_HTTP_BASE") ?? (IsBeta
        ? "https://beta.livehost.example"
        : "https://live.livehost.example");

    /// <summary>
    /// Both URL properties re-read their environment variable on each access, though
    /// LiveRoomService copies HttpBaseUrl once into a static field.
    /// </summary>
    public static string WsHost => Environment.GetEnvironmentVariable("FENLAREX_WS_HOST") ?? (IsBeta
        ? "wss://ws0.livehost.example/ws/trtc/"
        : "wss://ws1.livehost.example/ws/trtc/");

    public static string EventPrefix => IsBeta ? "beta-" : "";

    public static string GetEventName(string roomId) =>
        IsBeta ? $"beta-activity:{roomId}" : $"v1-activity:{roomId}";

    private static bool DetermineEnvironment() => false;
}
