// 替身：代替直播平台服务端的开播接口——TRTC 进房凭证（/srv/rtc/getUserSig）与 RTMP 推流地址（/srv/rtc/getStreamingUrl）。
// 凭证与推流密钥用本进程启动时生成的服务端密钥做 HMAC-SHA256；推流地址指向本机（rtmp://127.0.0.1/live/...）。
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using static LiveServer.Reply;

namespace LiveServer;

public static class PushEndpoints
{
    /// <summary>本替身的 TRTC 应用号。</summary>
    public const uint SdkAppId = 1600000001;
    private const int SigValidSeconds = 24 * 3600;
    private static readonly byte[] ServerSecret = RandomNumberGenerator.GetBytes(32);

    public static void MapPush(this WebApplication app, LiveStore store)
    {
        // clientType=win：Windows 推流端的 RTC 账号带 _win 后缀，与手机端同一用户区分开
        app.MapGet("/srv/rtc/getUserSig/{roomId:int}", (HttpRequest request, int roomId, string? clientType) =>
            OwnedRoom(store, request, roomId, (user, room) =>
            {
                var userId = clientType == "win" ? CoHostApi.RtcUserId(user) : user.Id.ToString();
                var expire = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + SigValidSeconds;
                var userSig = UserSig(userId, room.Id, expire);
                return Ok(new { userId, userSig, userSigWin = userSig, sdkAppId = SdkAppId, streamId = $"{SdkAppId}_{room.Id}_{userId}_main" });
            }));

        app.MapGet("/srv/rtc/getStreamingUrl/{roomId:int}", (HttpRequest request, int roomId) =>
            OwnedRoom(store, request, roomId, (_, room) =>
            {
                var stream = $"room_{room.Id}";
                var txTime = (DateTimeOffset.UtcNow.ToUnixTimeSeconds() + SigValidSeconds).ToString("X");
                // Tencent Cloud live push makes txSecret the MD5 hex of key, stream name and
                // txTime; this stub uses the first half of an HMAC-SHA256 instead.
                var txSecret = Convert.ToHexStringLower(Hmac(stream + txTime), 0, 16);
                return Ok(new { streamingUrl = $"rtmp://127.0.0.1/live/{stream}?txSecret={txSecret}&txTime={txTime}" });
            }));
    }

    /// <summary>
    /// 进房签名：base64url(JSON{ver, sdkAppId, userId, roomId, expire, sig})，
    /// sig = HMAC-SHA256(服务端密钥, "sdkAppId\nuserId\nroomId\nexpire")，只对这个用户、这个直播间、在有效期内成立。
    /// </summary>
    private static string UserSig(string userId, int roomId, long expire)
    {
        // Tencent's UserSig signs lines prefixed "TLS." and zlib-compresses its JSON; this stub
        // signs text bound to the room and leaves the JSON uncompressed.
        var sig = Convert.ToBase64String(Hmac($"{SdkAppId}\n{userId}\n{roomId}\n{expire}"));
        return Base64Url.EncodeToString(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { ver = "2.0", sdkAppId = SdkAppId, userId, roomId, expire, sig }));
    }

    private static byte[] Hmac(string text) => HMACSHA256.HashData(ServerSecret, Encoding.UTF8.GetBytes(text));

    // 登录态与直播间归属：未登录 401，直播间不存在或不属于当前主播时按业务错误返回
    private static IResult OwnedRoom(LiveStore store, HttpRequest request, int roomId, Func<User, Room, IResult> ok)
    {
        var user = store.UserOf(request);
        if (user == null) return Unauthorized;
        var room = store.FindRoom(roomId);
        if (room == null) return Fail(404, "直播间不存在");
        if (room.OwnerId != user.Id) return Fail(403, "无权在该直播间开播");
        return ok(user, room);
    }
}
