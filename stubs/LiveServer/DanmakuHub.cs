// 本文件替代直播平台服务端的弹幕 WebSocket（EnvironmentConfig.WsHost + 用户数字 ID，即 /ws/trtc/{userId}）。
// 客户端发送 {"subscribe":true|false,"roomId":"v1-activity:<房间号>"}；服务端按房间推送：
// 评论 / 礼物（COMMENT，data 为 CommentDecoder 格式的字符串，整条消息 zlib 压缩后以二进制帧发送）、
// 点赞（LIKE）、进房（ENTER_ACTIVITY）、房间统计（STATISTICS）与连麦事件（RTC，文本帧）。
// 观众侧动作经 POST /stub/audience/{roomId}/{action} 进入（enter / comment / gift / like）。
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using static LiveServer.Reply;

namespace LiveServer;

public static class DanmakuHub
{
    private sealed class Client
    {
        public string? RoomId;
        public readonly SemaphoreSlim SendLock = new(1, 1);
    }

    private sealed class RoomCounters
    {
        public readonly HashSet<long> Viewers = new();
        public int Enters, Likes, Comments, LastCommentId;
    }

    public sealed record AudienceAction(long UserId, string? Nickname, string? Content, string? GiftName, int Count, int GiftPrice);

    private static readonly ConcurrentDictionary<WebSocket, Client> Clients = new();
    private static readonly ConcurrentDictionary<string, RoomCounters> Counters = new();

    public static void MapDanmaku(this WebApplication app, LiveStore store)
    {
        app.Map("/ws/trtc/{userId}", async (HttpContext ctx, string userId) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest)
            {
                ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            var client = new Client();
            Clients[ws] = client;
            try
            {
                var buffer = new byte[4096];
                while (ws.State == WebSocketState.Open)
                {
                    var result = await ws.ReceiveAsync(buffer, ctx.RequestAborted);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    if (result.MessageType != WebSocketMessageType.Text || !result.EndOfMessage) continue;
                    try
                    {
                        using var doc = JsonDocument.Parse(buffer.AsMemory(0, result.Count));
                        var subscribe = doc.RootElement.TryGetProperty("subscribe", out var s) && s.ValueKind == JsonValueKind.True;
                        var eventName = doc.RootElement.TryGetProperty("roomId", out var r) ? r.GetString() ?? "" : "";
                        // 事件名形如 v1-activity:123 / beta-activity:123，取冒号后的房间号
                        client.RoomId = subscribe ? eventName[(eventName.LastIndexOf(':') + 1)..] : null;
                    }
                    catch (JsonException) { }
                }
                if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
                    await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
            finally
            {
                Clients.TryRemove(ws, out _);
            }
        });

        // 观众侧动作（替身入口，应用本身不调用）
        app.MapPost("/stub/audience/{roomId:int}/{action}", async (int roomId, string action, AudienceAction a) =>
        {
            if (store.FindRoom(roomId) is not { } room) return Fail(404, "直播间不存在");
            var rid = roomId.ToString();
            var c = Counters.GetOrAdd(rid, _ => new RoomCounters());
            var nick = a.Nickname ?? "";
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            switch (action)
            {
                case "enter":
                    lock (c) { c.Enters++; c.Viewers.Add(a.UserId); }
                    await PushAsync(rid, new { businessType = "ENTER_ACTIVITY", operateType = "ENTER_ACTIVITY", data = new { id = a.UserId, nickname = nick } });
                    break;
                case "comment":
                case "gift":
                    int id;
                    lock (c) { id = ++c.LastCommentId; if (action == "comment") c.Comments++; }
                    var encoded = action == "comment"
                        ? EncodeComment(0, id, roomId, a.UserId, nick, now, (3, a.Content))
                        : EncodeComment(7, id, roomId, a.UserId, nick, now,
                            (1, "1"), (1, a.GiftName), (1, a.GiftName), (1, Math.Max(1, a.Count).ToString()), (1, a.GiftPrice.ToString()));
                    await PushAsync(rid, new { businessType = "COMMENT", operateType = "COMMENT", data = encoded }, compress: true);
                    break;
                case "like":
                    lock (c) c.Likes += Math.Max(1, a.Count);
                    await PushAsync(rid, new { businessType = "LIKE", operateType = "LIKE", data = new { userId = a.UserId, nickname = nick, content = "点赞" } });
                    break;
                default:
                    return Fail(400, "未知动作");
            }
            object stats;
            lock (c) stats = new { onlineNum = room.OnlineNum + c.Viewers.Count, likeNum = c.Likes, commentNum = c.Comments, shareNum = 0, participantsNum = room.ParticipantsNum + c.Enters, inviteNum = 0 };
            await PushAsync(rid, new { businessType = "STATISTICS", operateType = "STATISTICS", data = stats });
            return Results.Json(new { code = 0, msg = "" });
        });
    }

    /// <summary>连麦事件：{businessType:"RTC", operateType, data}。</summary>
    public static Task PushRtcAsync(string roomId, string operateType, object data) =>
        PushAsync(roomId, new { businessType = "RTC", operateType, data });

    /// <summary>
    /// 评论编码（CommentDecoder 的逆过程）：首位为 mediaType，随后每个字段按固定位数写值长度（十六进制），最后依次拼接字段值。
    /// 基础字段：id, activityId, userId, type, officialFlag, check, nickname(2 位), ctime(秒), businessCardOpenStatus；
    /// extra 为该 mediaType 的字段（位数, 值）。
    /// </summary>
    public static string EncodeComment(int mediaType, long id, long activityId, long userId, string nickname, long ctime,
        params (int Size, string? Value)[] extra)
    {
        var fields = new List<(int Size, string? Value)>
        {
            (1, id.ToString()), (1, activityId.ToString()), (1, userId.ToString()), (1, mediaType.ToString()),
            (1, "0"), (1, "1"), (2, nickname), (1, ctime.ToString()), (1, "0"),
        };
        fields.AddRange(extra);
        var keys = new StringBuilder();
        var values = new StringBuilder();
        foreach (var (size, value) in fields)
        {
            var v = value ?? "";
            var max = (1 << (4 * size)) - 1;
            if (v.Length > max) v = v[..max];
            keys.Append(v.Length.ToString("x" + size));
            values.Append(v);
        }
        return mediaType + keys.ToString() + values;
    }

    private static async Task PushAsync(string roomId, object message, bool compress = false)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(message);
        var payload = json;
        if (compress)
        {
            using var ms = new MemoryStream();
            using (var z = new ZLibStream(ms, CompressionLevel.Fastest)) z.Write(json);
            payload = ms.ToArray();
        }
        var type = compress ? WebSocketMessageType.Binary : WebSocketMessageType.Text;
        foreach (var (ws, client) in Clients)
        {
            if (client.RoomId != roomId || ws.State != WebSocketState.Open) continue;
            await client.SendLock.WaitAsync();
            try { await ws.SendAsync(payload, type, true, CancellationToken.None); }
            catch (WebSocketException) { }
            finally { client.SendLock.Release(); }
        }
    }
}
