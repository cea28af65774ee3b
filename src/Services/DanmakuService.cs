/*
 * Keeps one shared WebSocket connection for live-room chat, subscribes it to one room at a time,
 * and turns incoming frames into chat messages, room statistics or RTC events. SubscribeAsync
 * connects on demand, which needs SetUserNumericId first because the URL is WsHost plus that id.
 * It then sends an unsubscribe for any earlier room and a subscribe for the new one. A receive
 * loop gathers whole frames, inflates binary ones, splits them into JSON objects and routes each
 * one through ParseDanmakuMessage; a failed connect or a loop exit while a room is set starts a
 * reconnect loop that resubscribes. Parsed chat messages go into a concurrent queue that a 50 ms
 * dispatcher timer drains into Messages, and the token in _cts is shared by the connect, receive
 * and reconnect paths, so cancelling it stops all of them.
 */
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Windows.Threading;
using FenlaRex.Diagnostics;
using FenlaRex.Localization;
using FenlaRex.Models;

namespace FenlaRex.Services;

public sealed class DanmakuService : IDisposable
{
    /// <summary>
    /// The singleton is built on first access to Instance, and the constructor captures the
    /// Dispatcher of whichever thread makes that access.
    /// </summary>
    private static readonly Lazy<DanmakuService> _instance =
        new(() => new DanmakuService());

    public static DanmakuService Instance => _instance.Value;

    private static readonly string WsHost = EnvironmentConfig.WsHost;

    /// <summary>
    /// This is the dispatcher the timer ticks on and that language and clear updates are posted to,
    /// so Messages is changed only through it.
    /// </summary>
    private readonly Dispatcher _dispatcher;
    private readonly DispatcherTimer _dispatchTimer;

    /// <summary>
    /// Replaced on every connect and reconnect; each receive loop keeps its own reference, so
    /// replacing this field does not redirect a running loop.
    /// </summary>
    private ClientWebSocket? _ws;
    /// <summary>
    /// One token covers the current connection's receive and reconnect loops; EnsureConnectedAsync
    /// swaps in a fresh one before each new connect.
    /// </summary>
    private CancellationTokenSource? _cts;
    private string? _numericUserId;
    /// <summary>
    /// Besides naming the room, a non-null value is what allows the receive and reconnect loops to
    /// reconnect; setting it to null stops reconnection.
    /// </summary>
    private string? _subscribedRoomId;
    private bool _disposed;
    /// <summary>
    /// True only while ConnectAsync runs, so a concurrent EnsureConnectedAsync waits instead of
    /// opening a second socket.
    /// </summary>
    private bool _connecting;

    public ObservableCollection<DanmakuMessage> Messages { get; } = new();
    public bool IsConnected { get; private set; }
    public event Action<bool>? ConnectionStateChanged;
    public event Action<RoomStats>? RoomStatsUpdated;
    public event Action<string, string>? RtcEventReceived; // operateType, dataJson

    /// <summary>
    /// When a message would make the collection larger than this, the oldest entries are removed.
    /// </summary>
    public const int MaxMessages = 200;
    /// <summary>
    /// The reconnect loop waits this long before every attempt, including the first one.
    /// </summary>
    private const int ReconnectDelayMs = 3000;

    /// <summary>
    /// The receive path fills this queue, and only the timer tick on the dispatcher empties it into
    /// Messages.
    /// </summary>
    private readonly ConcurrentQueue<DanmakuMessage> _messageQueue = new();

    // 当前订阅的直播间ID
    public string? CurrentRoomId => _subscribedRoomId;

    private DanmakuService()
    {
        _dispatcher = Dispatcher.CurrentDispatcher;

        // Background priority and a 50 ms interval batch bursts of messages into at most twenty
        // flushes per second.
        _dispatchTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(50)
        };
        _dispatchTimer.Tick += OnDispatchTick;
        _dispatchTimer.Start();

        // Dispose removes this handler again.
        I18n.LanguageChanged += OnUiLanguageChanged;
    }

    /// <summary>
    /// Must be called before SubscribeAsync; while it is blank, ConnectAsync only logs a warning
    /// and no reconnect loop is started.
    /// </summary>
    public void SetUserNumericId(string numericUserId)
    {
        _numericUserId = numericUserId;
    }

    public async Task SubscribeAsync(string roomId)
    {
        if (string.IsNullOrWhiteSpace(roomId)) return;

        // The same room while disconnected falls through, so calling this again re-establishes the
        // connection.
        if (_subscribedRoomId == roomId && IsConnected) return;

        // If the connect attempt throws, ConnectAsync swallows the error and starts a reconnect
        // loop, and the sends below do nothing on a closed socket; the room id set below still
        // lets that loop resubscribe about 3 seconds later.
        await EnsureConnectedAsync();

        // This must run before _subscribedRoomId is overwritten, because SendUnsubscribeAsync
        // reads that field to build the event name.
        if (_subscribedRoomId != null)
            await SendUnsubscribeAsync();

        _subscribedRoomId = roomId;
        await SendSubscribeAsync(roomId);
    }

    /// <summary>
    /// This tears down the whole connection, not just the room subscription. The unsubscribe is
    /// sent first, while the socket may still be open.
    /// </summary>
    public async Task UnsubscribeAsync()
    {
        await SendUnsubscribeAsync();
        // The room id is cleared before the socket is aborted, so the exiting receive loop finds
        // no room and does not reconnect.
        _subscribedRoomId = null;

        try { _cts?.Cancel(); } catch { }
        try { _ws?.Abort(); } catch { }
        try { _ws?.Dispose(); } catch { }
        _ws = null;
        IsConnected = false;
        try { ConnectionStateChanged?.Invoke(false); } catch { }

        // The collection clear is posted to the dispatcher, while the pending queue is emptied
        // right away.
        ClearMessages();
    }

    // ---- 连接管理 ----

    private async Task EnsureConnectedAsync()
    {
        // Both the flag and the socket state must agree before the connect is skipped.
        if (IsConnected && _ws?.State == WebSocketState.Open) return;
        if (_connecting)
        {
            await WaitForConnectionAsync();
            return;
        }

        // A new token is created before the old one is cancelled, so loops tied to the old
        // connection stop. The old source is disposed only after the new connect attempt ends.
        var oldCts = _cts;
        try
        {
            _cts = new CancellationTokenSource();
            oldCts?.Cancel();
            await ConnectAsync(_cts.Token);
        }
        finally
        {
            oldCts?.Dispose();
        }
    }

    /// <summary>
    /// Polls up to 50 times at 100 ms, about 5 seconds in total. It returns as soon as the service
    /// is connected or the socket is no longer in the Connecting state, and it returns without
    /// error when time runs out.
    /// </summary>
    private async Task WaitForConnectionAsync()
    {
        for (int i = 0; i < 50; i++)
        {
            if (IsConnected || _ws?.State != WebSocketState.Connecting)
                return;
            await Task.Delay(100);
        }
    }

    private async Task ConnectAsync(CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_numericUserId)) {
            FileLogger.Warn("弹幕: 未设置用户数字 ID，无法连接");
            return;
        }

        _connecting = true;
        try
        {
            // Any previous socket is disposed before a new ClientWebSocket is created for this
            // attempt.
            _ws?.Dispose();
            _ws = new ClientWebSocket();

            var url = WsHost + _numericUserId;
            FileLogger.Info($"弹幕: 连接 {url}");

            await _ws.ConnectAsync(new Uri(url), ct);

            // A cancel that lands during the handshake discards the new socket instead of marking
            // the service as connected.
            if (ct.IsCancellationRequested) { try { _ws.Dispose(); } catch { } _ws = null; return; }

            IsConnected = true;
            ConnectionStateChanged?.Invoke(true);
            FileLogger.Info("弹幕: WebSocket 已连接");

            // The receive loop runs without being awaited and shares this token.
            _ = ReceiveLoopAsync(ct);
        }
        catch (Exception ex)
        {
            IsConnected = false;
            ConnectionStateChanged?.Invoke(false);
            FileLogger.Warn($"弹幕: 连接失败 - {ex.Message}");
            // The reconnect loop uses the same token and only retries while a room id is set.
            _ = ReconnectLoopAsync(ct);
        }
        finally
        {
            _connecting = false;
        }
    }

    /// <summary>
    /// Does nothing unless the socket is open. The room id is mapped through
    /// EnvironmentConfig.GetEventName and sent as {"subscribe":true,"roomId":eventName}.
    /// </summary>
    private async Task SendSubscribeAsync(string roomId)
    {
        if (_ws?.State != WebSocketState.Open) return;
        var eventName = EnvironmentConfig.GetEventName(roomId);
        var subMsg = JsonSerializer.Serialize(new { subscribe = true, roomId = eventName });
        await SendTextAsync(subMsg);
        FileLogger.Info($"弹幕: 订阅直播间 {roomId} (event={eventName})");
    }

    private async Task SendUnsubscribeAsync()
    {
        if (_ws?.State != WebSocketState.Open) return;
        // With no room subscribed, the unsubscribe frame carries an empty roomId.
        var roomId = _subscribedRoomId ?? "";
        var eventName = _subscribedRoomId != null ? EnvironmentConfig.GetEventName(roomId) : "";
        var unsubMsg = JsonSerializer.Serialize(new { subscribe = false, roomId = eventName });
        await SendTextAsync(unsubMsg);
        FileLogger.Info($"弹幕: 取消订阅 (event={eventName})");
    }

    /// <summary>
    /// Failures are logged, not thrown, so subscribe and unsubscribe callers carry on. The send
    /// uses CancellationToken.None, so cancelling _cts does not interrupt a frame in progress.
    /// </summary>
    private async Task SendTextAsync(string text)
    {
        if (_ws?.State != WebSocketState.Open) return;
        try
        {
            FileLogger.Info($"弹幕: 发送 -> {Truncate(text, 500)}");
            var bytes = new ArraySegment<byte>(Encoding.UTF8.GetBytes(text));
            await _ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (Exception ex)
        {
            FileLogger.Warn($"弹幕: 发送失败 - {ex.Message}");
        }
    }

    // ---- 接收循环 ----

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        // The loop reads from the socket captured here, so a later replacement of _ws does not
        // affect it.
        var ws = _ws;
        if (ws == null) return;

        // A message larger than 8192 bytes arrives in several reads, which are appended to ms
        // until EndOfMessage.
        var buffer = new byte[8192];

        try
        {
            while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                using var ms = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await ws.ReceiveAsync(buffer, ct);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        FileLogger.Info("弹幕: 服务器关闭连接");
                        break;
                    }
                    ms.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);

                // A close frame leaves the inner loop first, and this check then ends the outer
                // loop.
                if (result.MessageType == WebSocketMessageType.Close)
                    break;

                var data = ms.ToArray();

                try
                {
                    string json;
                    // Binary frames are treated as compressed text, and their first 32 bytes are
                    // logged as hex.
                    if (result.MessageType == WebSocketMessageType.Binary)
                    {
                        FileLogger.Info($"弹幕: 收到二进制 {data.Length} 字节, 前32字节: {BitConverter.ToString(data, 0, Math.Min(32, data.Length))}");
                        json = DecompressZlib(data);
                        FileLogger.Info($"弹幕: 解压后 ({json.Length} chars) [结构] {Truncate(json.Replace("\n", "⏎").Replace("\r", "␍"), 800)}");
                    }
                    else
                    {
                        json = Encoding.UTF8.GetString(data);
                        FileLogger.Info($"弹幕: 收到文本 ({json.Length} chars): {Truncate(json, 500)}");
                    }

                    // A failure in a single message is logged, and the loop goes on to the next
                    // frame.
                    ProcessTextMessage(json);
                }
                catch (Exception ex)
                {
                    FileLogger.Warn($"弹幕: 消息处理失败 - {ex.Message} | {ex.StackTrace}");
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            if (!ct.IsCancellationRequested)
                FileLogger.Warn($"弹幕: 接收循环异常 - {ex.Message}");
        }

        // Every way out of the loop reports the connection as lost.
        IsConnected = false;
        ConnectionStateChanged?.Invoke(false);

        // Reconnects only when the exit was not a cancel and a room is still set; UnsubscribeAsync
        // clears the room, so it never triggers this.
        if (!ct.IsCancellationRequested && _subscribedRoomId != null)
        {
            _ = ReconnectLoopAsync(ct);
        }
    }

    // ---- zlib 解码 ----

    private static string DecompressZlib(byte[] data)
    {
        // Input shorter than two bytes gives an empty string, which ProcessTextMessage ignores.
        if (data.Length < 2) return "";

        // Every decoder is tried in a fixed order, and each non-empty output is kept together with
        // a label; raw Deflate at offset 2 skips a two-byte zlib header, while ZLibStream expects
        // that header.
        var results = new List<(string Text, string Method)>();

        // 尝试多种跳过偏移 + DeflateStream / ZLibStream
        TryDecompress(0, "Deflate-skip0");
        TryDecompress(0, "ZLibStream", useZlib: true);
        TryDecompress(2, "Deflate-skip2");
        TryDecompress(1, "Deflate-skip1");

        // GZip 方式
        try
        {
            using var ms = new MemoryStream(data);
            using var gz = new GZipStream(ms, CompressionMode.Decompress);
            using var reader = new StreamReader(gz, Encoding.UTF8);
            var text = reader.ReadToEnd();
            if (!string.IsNullOrEmpty(text))
                results.Add((text, "GZip"));
        }
        catch { }

        // When every decoder fails, an empty string is returned and the frame is dropped.
        if (results.Count == 0)
        {
            FileLogger.Warn($"弹幕: 所有解压方式均失败 ({data.Length} bytes), 前16字节: {BitConverter.ToString(data, 0, Math.Min(16, data.Length))}");
            return "";
        }

        // 优先选择能解析为有效 JSON 的：以 { 开头
        var jsonResult = results.FirstOrDefault(r => r.Text.TrimStart().StartsWith("{"));
        // FirstOrDefault on a tuple list yields (null, null) when nothing matches, so a null Text
        // means no candidate started with {.
        if (jsonResult.Text != null)
        {
            FileLogger.Info($"弹幕: 解压成功 [{jsonResult.Method}] ({jsonResult.Text.Length} chars)");
            return jsonResult.Text;
        }

        // 缺 {：补全
        var r0 = results[0];
        FileLogger.Info($"弹幕: 解压成功 [{r0.Method}] ({r0.Text.Length} chars, 补全{{)");
        // Uses the first candidate in try order. For example, output "a":1} becomes {"a":1}.
        var trimmed = r0.Text.TrimStart();
        if (!trimmed.StartsWith("{"))
            return "{" + trimmed;
        return trimmed;

        // Reads the whole stream as UTF-8 starting at skip; any exception or empty output is
        // ignored, so the next decoder still gets tried.
        void TryDecompress(int skip, string method, bool useZlib = false)
        {
            try
            {
                using var ms = new MemoryStream(data, skip, data.Length - skip);
                Stream s = useZlib
                    ? new ZLibStream(ms, CompressionMode.Decompress)
                    : new DeflateStream(ms, CompressionMode.Decompress);
                using var reader = new StreamReader(s, Encoding.UTF8);
                var text = reader.ReadToEnd();
                if (!string.IsNullOrEmpty(text))
                    results.Add((text, method));
            }
            catch { }
        }
    }

    // ---- 消息解析 ----

    private void ProcessTextMessage(string text)
    {
        if (string.IsNullOrEmpty(text)) return;

        // A payload may hold several messages, one per line. Lines starting with { may also hold
        // several objects back to back; other lines are still passed on and parsed as JSON, and a
        // parse failure is only logged.
        var lines = text.Split('\n');
        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            if (string.IsNullOrEmpty(trimmed)) continue;

            if (trimmed.StartsWith("{"))
            {
                var jsonObjects = SplitJsonObjects(trimmed);
                foreach (var obj in jsonObjects)
                {
                    if (!string.IsNullOrWhiteSpace(obj))
                        OnMessageReceived(obj);
                }
            }
            else
            {
                OnMessageReceived(trimmed);
            }
        }
    }

    /// <summary>
    /// Tracks brace depth and cuts out each top-level object. For example, {"a":1}{"b":{}} yields
    /// {"a":1} and {"b":{}}. Braces inside string values are counted too, and text outside objects
    /// or an unclosed last object is not returned.
    /// </summary>
    private static List<string> SplitJsonObjects(string text)
    {
        var result = new List<string>();
        int depth = 0;
        int start = 0;

        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '{')
            {
                if (depth == 0) start = i;
                depth++;
            }
            else if (text[i] == '}')
            {
                depth--;
                if (depth == 0 && start < i)
                {
                    result.Add(text.Substring(start, i - start + 1));
                }
            }
        }

        return result;
    }

    private void OnMessageReceived(string json)
    {
        try
        {
            // Routing order is fixed: id-only messages are skipped, RTC events go to their own
            // event, and everything else goes through ParseDanmakuMessage.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // 跳过仅含 id 的 dup 消息
            if (root.TryGetProperty("id", out _) && root.EnumerateObject().Count() == 1)
            {
                FileLogger.Info($"弹幕: 收到 id-only 消息: {json}");
                return;
            }

            // 检查是否为 RTC 连麦事件
            if (root.TryGetProperty("businessType", out var btEl) &&
                string.Equals(btEl.GetString(), "RTC", StringComparison.OrdinalIgnoreCase))
            {
                // A missing operateType becomes "" and a missing data field becomes "{}". The raw
                // JSON of data is passed on, so subscribers parse it themselves.
                var opType = root.TryGetProperty("operateType", out var opEl)
                    ? opEl.GetString() ?? ""
                    : "";
                var dataJson = root.TryGetProperty("data", out var dataEl)
                    ? dataEl.GetRawText()
                    : "{}";
                FileLogger.Info($"连麦 WS: {opType} {Truncate(dataJson, 300)}");
                RtcEventReceived?.Invoke(opType, dataJson);
                return;
            }

            // Each return of ParseDanmakuMessage has at most one non-null half; both null means
            // the message is dropped.
            var (message, roomStats) = ParseDanmakuMessage(root);

            if (roomStats != null)
            {
                // Room stats are raised directly and do not go through the message queue.
                RoomStatsUpdated?.Invoke(roomStats);
                return;
            }

            if (message != null)
            {
                // A queued message shows up in Messages on the next timer tick, at most 50 ms
                // later.
                EnqueueMessage(message);
            }
        }
        catch (Exception ex)
        {
            FileLogger.Warn($"弹幕: JSON 解析失败 - {ex.Message} | raw={Truncate(json, 300)}");
        }
    }

    /// <summary>
    /// Truncate("abcdef", 3) gives "abc...", and a string no longer than max is returned unchanged.
    /// </summary>
    private static string Truncate(string s, int max) =>
        s.Length > max ? s[..max] + "..." : s;

    /// <summary>
    /// Static and free of service state. A missing type part becomes empty, so a message with only
    /// businessType COMMENT has fullType "COMMENT.".
    /// </summary>
    public static (DanmakuMessage? Message, RoomStats? Stats) ParseDanmakuMessage(JsonElement el)
    {
        var bt = el.TryGetProperty("businessType", out var btEl) ? btEl.GetString() ?? "" : "";
        var ot = el.TryGetProperty("operateType", out var otEl) ? otEl.GetString() ?? "" : "";
        var fullType = bt + "." + ot;

        // This is only a starting type; gift comments override it later.
        var danmakuType = bt switch
        {
            "COMMENT" => DanmakuType.Normal,
            "GIFT" => DanmakuType.Gift,
            "ENTER_ROOM" or "ENTER" => DanmakuType.EnterRoom,
            "LIKE" => DanmakuType.Like,
            _ => DanmakuType.System
        };

        // 忽略的消息类型
        if (fullType == "REPLAY.REPLAY_SET" ||
            fullType == "VIDEO_LIVE.VIDEO_LIVE_SAVE" ||
            bt == "PRODUCT")
        {
            return (null, null);
        }

        // 直播开始 / 结束 — VIDEO_LIVE 事件中 data 可能不是 Object，提前处理
        if (fullType == "VIDEO_LIVE.PUBLISH")
            return (new DanmakuMessage { TextKey = "Danmaku.LiveStarted", Type = DanmakuType.System }, null);
        if (fullType == "VIDEO_LIVE.PUBLISH_DONE")
            return (new DanmakuMessage { TextKey = "Danmaku.LiveEnded", Type = DanmakuType.System }, null);

        // Without a data field, the message shows only its type, for example "[LIKE.X]".
        if (!el.TryGetProperty("data", out var dataEl))
        {
            return (new DanmakuMessage { Content = $"[{fullType}]", Type = danmakuType }, null);
        }

        // 进入活动
        if (fullType == "ENTER_ACTIVITY.ENTER_ACTIVITY")
        {
            // Nickname is read only when data is an object; an empty nickname drops the message.
            // An id of 0 or below leaves UserId empty.
            var nick = dataEl.ValueKind == JsonValueKind.Object ? (dataEl.TryGetProperty("nickname", out var n) ? n.GetString() ?? "" : "") : "";
            if (string.IsNullOrEmpty(nick)) return (null, null);
            var id = dataEl.TryGetProperty("id", out var uid) ? uid.GetInt64() : 0L;
            return (new DanmakuMessage { UserId = id > 0 ? id.ToString() : "",
                Nickname = nick, Content = "进入直播间", Type = DanmakuType.EnterRoom }, null);
        }

        // 签到
        if (fullType == "SIGN.SIGN_SUCCESS")
        {
            // Same handling as entering the room, but typed as Sign and given a localized text
            // key.
            var nick = dataEl.ValueKind == JsonValueKind.Object ? (dataEl.TryGetProperty("nickname", out var n) ? n.GetString() ?? "" : "") : "";
            if (string.IsNullOrEmpty(nick)) return (null, null);
            var id = dataEl.TryGetProperty("id", out var uid) ? uid.GetInt64() : 0L;
            return (new DanmakuMessage { UserId = id > 0 ? id.ToString() : "",
                Nickname = nick, Content = "签到成功", TextKey = "Danmaku.SignedIn", Type = DanmakuType.Sign }, null);
        }

        // 房间统计
        if (bt == "STATISTICS" && dataEl.ValueKind == JsonValueKind.Object)
        {
            // Fields that are absent keep their RoomStats defaults. A non-integer value makes
            // GetInt32 throw, and OnMessageReceived logs it as a parse failure.
            var stats = new RoomStats();
            if (dataEl.TryGetProperty("onlineNum", out var on)) stats.OnlineNum = on.GetInt32();
            if (dataEl.TryGetProperty("likeNum", out var lk)) stats.LikeNum = lk.GetInt32();
            if (dataEl.TryGetProperty("commentNum", out var cm)) stats.CommentNum = cm.GetInt32();
            if (dataEl.TryGetProperty("shareNum", out var sh)) stats.ShareNum = sh.GetInt32();
            if (dataEl.TryGetProperty("participantsNum", out var pt)) stats.ParticipantsNum = pt.GetInt32();
            if (dataEl.TryGetProperty("inviteNum", out var iv)) stats.InviteNum = iv.GetInt32();
            return (null, stats);
        }

        // 弹幕评论
        if (bt == "COMMENT" && dataEl.ValueKind == JsonValueKind.String)
        {
            // For comments, data is a string payload that CommentDecoder turns into a dictionary;
            // an empty or undecodable payload drops the message.
            var commentData = dataEl.GetString();
            if (string.IsNullOrEmpty(commentData))
                return (null, null);

            // 动态解码评论（支持礼物等复杂结构）
            var decoded = CommentDecoder.Decode(commentData);
            if (decoded == null)
            {
                FileLogger.Warn($"弹幕: 评论解码失败 raw={Truncate(commentData, 200)}");
                return (null, null);
            }

            var comNick = GetDictString(decoded, "nickname");
            var comContent = GetDictString(decoded, "content");
            // ctime is read only when it is stored as a double and is treated as Unix
            // milliseconds; 0 means the current local time is used instead.
            var ctime = GetDictLong(decoded, "ctime");

            FileLogger.Info($"弹幕: 解码结果 mediaType={decoded.GetValueOrDefault("mediaType")} nickname={comNick} content={Truncate(comContent, 100)}");

            // 礼物处理：mediaType=GIFT，content 里有 giftName
            if (decoded.TryGetValue("content", out var contentObj) &&
                contentObj is Dictionary<string, object> giftDict)
            {
                FileLogger.Info($"弹幕: 礼物字段 giftName={GetDictString(giftDict, "giftName")} aliasName={GetDictString(giftDict, "aliasName")} count={GetDictNumber(giftDict, "count")}");
                var giftName = GetDictString(giftDict, "giftName");
                var count = GetDictNumber(giftDict, "count");
                if (!string.IsNullOrEmpty(giftName))
                {
                    // With count 3 and giftName X, this gives "送了 3个 X"; TextArgs carries the same
                    // two values for the localized GiftSent text.
                    comContent = $"送了 {count}个 {giftName}";
                    danmakuType = DanmakuType.Gift;

                    return (new DanmakuMessage
                    {
                        UserId = GetDictNumber(decoded, "userId"),
                        Nickname = comNick,
                        Content = comContent,
                        TextKey = "Danmaku.GiftSent",
                        TextArgs = new object[] { count, giftName },
                        Type = danmakuType,
                        Timestamp = ctime > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(ctime).LocalDateTime : DateTime.Now
                    }, null);
                }
            }

            // 普通评论
            return (new DanmakuMessage
            {
                UserId = GetDictNumber(decoded, "userId"),
                Nickname = comNick,
                Content = comContent,
                Type = danmakuType,
                Timestamp = ctime > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(ctime).LocalDateTime : DateTime.Now
            }, null);
        }

        // 通用对象内容
        if (dataEl.ValueKind == JsonValueKind.Object)
        {
            // userId goes through ToString, so both numeric and string ids come out as text.
            var nickname = dataEl.TryGetProperty("nickname", out var nickEl) ? nickEl.GetString() ?? "" : "";
            var content = dataEl.TryGetProperty("content", out var contEl) ? contEl.GetString() ?? "" : "";
            var userId = dataEl.TryGetProperty("userId", out var uidEl) ? uidEl.ToString() : "";

            // Empty content is replaced by the type in brackets, so the entry is never blank.
            if (string.IsNullOrEmpty(content))
                content = $"[{fullType}]";

            return (new DanmakuMessage
            {
                UserId = userId,
                Nickname = nickname,
                Content = content,
                Type = danmakuType
            }, null);
        }

        // This covers data that is neither an object nor a comment string. With data 5 and type
        // X.Y, it shows "[X.Y] 5".
        return (new DanmakuMessage { Content = $"[{fullType}] {dataEl}", Type = danmakuType }, null);
    }

    /// <summary>
    /// A missing key or a null value gives "".
    /// </summary>
    private static string GetDictString(Dictionary<string, object> dict, string key) =>
        dict.TryGetValue(key, out var v) && v != null ? v.ToString() ?? "" : "";

    /// <summary>
    /// Doubles are truncated to whole numbers, so 3.0 gives "3" and 2.9 gives "2"; other non-null
    /// values use their own ToString.
    /// </summary>
    private static string GetDictNumber(Dictionary<string, object> dict, string key)
    {
        if (dict.TryGetValue(key, out var v) && v is double d)
            return ((long)d).ToString();
        if (dict.TryGetValue(key, out var v2) && v2 != null)
            return v2.ToString() ?? "";
        return "";
    }

    /// <summary>
    /// Only double values are read; any other type, or a missing key, gives 0.
    /// </summary>
    private static long GetDictLong(Dictionary<string, object> dict, string key)
    {
        if (dict.TryGetValue(key, out var v) && v is double d)
            return (long)d;
        return 0;
    }

    /// <summary>
    /// Each attempt follows a 3 second wait. The loop stops on cancel, when the room is cleared, or
    /// after the first success.
    /// </summary>
    private async Task ReconnectLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Task.Delay throws when the token is cancelled, and that ends the loop.
            try { await Task.Delay(ReconnectDelayMs, ct); }
            catch { break; }

            if (ct.IsCancellationRequested || _subscribedRoomId == null) break;

            FileLogger.Info("弹幕: 尝试重连...");

            try
            {
                _ws?.Dispose();
                _ws = new ClientWebSocket();
                var url = WsHost + _numericUserId;
                await _ws.ConnectAsync(new Uri(url), ct);

                if (ct.IsCancellationRequested || _subscribedRoomId == null)
                {
                    try { _ws.Dispose(); } catch { }
                    _ws = null;
                    break;
                }

                IsConnected = true;
                ConnectionStateChanged?.Invoke(true);
                FileLogger.Info("弹幕: 重连成功，重新订阅");

                // Sends the subscribe for the remembered room on the new socket, then starts a
                // receive loop with the same token.
                await SendSubscribeAsync(_subscribedRoomId);
                _ = ReceiveLoopAsync(ct);
                break;
            }
            catch (Exception ex)
            {
                // A failed attempt reports the disconnect and the loop waits again before the next
                // try.
                IsConnected = false;
                ConnectionStateChanged?.Invoke(false);
                FileLogger.Warn($"弹幕: 重连失败 - {ex.Message}");
            }
        }
    }

    // ---- 消息队列管理 ----

    private void OnUiLanguageChanged(object? sender, EventArgs e)
    {
        // The handler may run on any thread, so the locale refresh of every message is posted to
        // the dispatcher.
        _dispatcher.BeginInvoke(() =>
        {
            foreach (var msg in Messages)
                msg.RaiseLocale();
        });
    }

    private void EnqueueMessage(DanmakuMessage msg)
    {
        _messageQueue.Enqueue(msg);
    }

    private void OnDispatchTick(object? sender, EventArgs e)
    {
        if (_messageQueue.IsEmpty) return;

        // Each tick empties the whole queue, including messages added while it is draining.
        while (_messageQueue.TryDequeue(out var msg))
        {
            AddMessage(msg);
        }
    }

    private void AddMessage(DanmakuMessage msg)
    {
        Messages.Add(msg);
        // Trims from the front, so with 201 messages the one at index 0 is removed.
        while (Messages.Count > MaxMessages)
            Messages.RemoveAt(0);
    }

    private void ClearMessages()
    {
        _dispatcher.BeginInvoke(() => Messages.Clear());
        while (_messageQueue.TryDequeue(out _)) { }
    }

    public void Dispose()
    {
        // A second call does nothing. Cancelling the token stops any receive and reconnect loops,
        // and the timer stops so the queue is no longer drained.
        if (_disposed) return;
        _disposed = true;
        I18n.LanguageChanged -= OnUiLanguageChanged;
        _cts?.Cancel();
        _dispatchTimer.Stop();
        try { _ws?.Dispose(); } catch { }
    }
}
