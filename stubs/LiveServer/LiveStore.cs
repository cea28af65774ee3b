// 替身：代替直播平台服务端的账号与直播间数据。启动时从数据文件加载，登录时签发 appToken（只存在内存里）。
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace LiveServer;

public sealed class User
{
    public int Id { get; set; }
    public string Username { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Password { get; set; } = "";
    public string Nickname { get; set; } = "";
    public string Uuid { get; set; } = "";
    public string AvatarUrl { get; set; } = "";
}

public sealed class Room
{
    public int Id { get; set; }
    public int OwnerId { get; set; }
    public string Title { get; set; } = "";
    /// <summary>0 未开播，1 直播中，2 已结束。</summary>
    public int LiveStatus { get; set; }
    /// <summary>0 免费，1 Pro，2 旗舰，3 全景。</summary>
    public int IsPay { get; set; }
    public string BannerUrl { get; set; } = "";
    public int ParticipantsNum { get; set; }
    public int OnlineNum { get; set; }
    /// <summary>开播时间，Unix 毫秒。</summary>
    public long? StartTime { get; set; }
}

public sealed class LiveStore
{
    private static readonly JsonSerializerOptions FileJson = new(JsonSerializerDefaults.Web);

    private readonly ConcurrentDictionary<string, User> _tokens = new();

    public IReadOnlyList<User> Users { get; }
    public IReadOnlyList<Room> Rooms { get; }

    private LiveStore(IReadOnlyList<User> users, IReadOnlyList<Room> rooms)
    {
        Users = users;
        Rooms = rooms;
    }

    public static LiveStore Load(string dir) => new(
        JsonSerializer.Deserialize<List<User>>(File.ReadAllText(Path.Combine(dir, "users.json")), FileJson) ?? new(),
        JsonSerializer.Deserialize<List<Room>>(File.ReadAllText(Path.Combine(dir, "rooms.json")), FileJson) ?? new());

    /// <summary>账号可以是用户名或手机号；密码不符返回 null。</summary>
    public User? CheckCredentials(string? account, string? password)
    {
        var name = account?.Trim() ?? "";
        var user = Users.FirstOrDefault(u => name.Length > 0 && (u.Username == name || u.Phone == name));
        return user != null && user.Password == password ? user : null;
    }

    /// <summary>为登录成功的用户签发新的 appToken。</summary>
    public string IssueToken(User user)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        _tokens[token] = user;
        return token;
    }

    /// <summary>请求头 appToken 对应的用户；未登录或已失效为 null。</summary>
    public User? UserOf(HttpRequest request) =>
        request.Headers["appToken"].ToString() is { Length: > 0 } appToken && _tokens.TryGetValue(appToken, out var user) ? user : null;

    public Room? FindRoom(int id) => Rooms.FirstOrDefault(r => r.Id == id);
}

/// <summary>平台接口的应答外壳 {code, msg, data}；登录失效另以 HTTP 401 应答。</summary>
public static class Reply
{
    public static IResult Unauthorized => Results.Json(new { code = 401, msg = "登录已失效，请重新登录" }, statusCode: StatusCodes.Status401Unauthorized);
    public static IResult Ok(object? data) => Results.Json(new { code = 0, msg = "", data });
    public static IResult Fail(int code, string msg) => Results.Json(new { code, msg });
}
