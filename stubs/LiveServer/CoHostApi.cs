// 本文件替代直播平台服务端的连麦接口（/srv/rtc/…）：每个直播间在内存中保存连麦状态
// （锁定、接收类型、等候模式、是否开启、嘉宾密码、等候 / 麦上 / 拒绝名单、静音），
// 经 HTTP 做出的状态变化以 RTC 事件推到弹幕 WebSocket（DanmakuHub）。
// 观众 / 嘉宾的连麦动作经 POST /stub/audience/{roomId}/rtc/{action} 进入（request / cancel / video / nickname）。
using System.Collections.Concurrent;
using static LiveServer.Reply;

namespace LiveServer;

public static class CoHostApi
{
    private sealed class RtcUser
    {
        public string Id = "";
        public string Nickname = "";
        public int Role; // 1 嘉宾 2 观众；主播为 0
        public bool IsAdmin;
        public bool Muted;
        public object ToJson() => new { id = Id, nickname = Nickname, avatar = "", role = Role, isAdmin = IsAdmin, muted = Muted };
    }

    private sealed class RtcRoom
    {
        public bool IsStart, LockMode, WaitingMode = true;
        public int AcceptType = 3; // 1 嘉宾 2 观众 3 全部
        public string Password = NewPassword();
        public readonly List<RtcUser> Waiting = new(), Mike = new(), Forbidden = new();
    }

    public sealed record ConfigBody(bool? LockMode, int? AcceptType, bool? WaitingMode);
    public sealed record RtcAction(string UserId, string? Nickname, string? Password, bool Blind);

    private delegate IResult Handler(User user, RtcRoom rtc, bool isAdmin, List<(string Op, object Data)> events);

    private static readonly ConcurrentDictionary<int, RtcRoom> Rooms = new();

    public static void MapCoHost(this WebApplication app, LiveStore store)
    {
        var rtc = app.MapGroup("/srv/rtc");

        rtc.MapGet("/config/{activityId}", (HttpRequest req, string activityId) => Handle(store, req, activityId, false, (user, r, isAdmin, _) =>
            Ok(new { isAdmin, isStart = r.IsStart, lockMode = r.LockMode, waitingMode = r.WaitingMode, acceptType = r.AcceptType, id = RtcUserId(user) })));

        rtc.MapPut("/config/{activityId}", (HttpRequest req, string activityId, ConfigBody body) => Handle(store, req, activityId, true, (_, r, _, events) =>
        {
            if (body.AcceptType is < 1 or > 3) return Fail(400, "acceptType 无效");
            if (body.LockMode is { } lockMode) r.LockMode = lockMode;
            if (body.WaitingMode is { } waitingMode) r.WaitingMode = waitingMode;
            if (body.AcceptType is { } acceptType && acceptType != r.AcceptType)
            {
                r.AcceptType = acceptType;
                events.Add(("ACCEPT_TYPE", new { acceptType }));
            }
            return Ok(null);
        }));

        rtc.MapPost("/start-rtc/{activityId}", (HttpRequest req, string activityId) => Handle(store, req, activityId, true, (user, r, _, events) =>
        {
            if (r.IsStart) return Fail(1, "连麦已开启");
            // 计费：余额为 0（未付费）时不允许开启连麦
            if (WalletApi.BalanceOf(user.Id) <= 0) return Fail(1, "账户余额不足，无法开启连麦");
            r.IsStart = true;
            r.Mike.Add(new RtcUser { Id = RtcUserId(user), Nickname = user.Nickname, IsAdmin = true });
            events.Add(("START", new { lockMode = r.LockMode, acceptType = r.AcceptType }));
            return Ok(null);
        }));

        rtc.MapPost("/stop-rtc/{activityId}", (HttpRequest req, string activityId) => Handle(store, req, activityId, true, (_, r, _, events) =>
        {
            if (!r.IsStart) return Ok(null);
            r.IsStart = false;
            r.Waiting.Clear();
            r.Mike.Clear();
            events.Add(("END", new { isAbnormalEnd = false }));
            return Ok(null);
        }));

        rtc.MapGet("/getPassword/{activityId}", (HttpRequest req, string activityId) =>
            Handle(store, req, activityId, true, (_, r, _, _) => Ok(new { password = r.Password })));

        rtc.MapPut("/updatePassword/{activityId}", (HttpRequest req, string activityId) => Handle(store, req, activityId, true, (_, r, _, _) =>
        {
            var old = r.Password;
            while (r.Password == old) r.Password = NewPassword();
            return Ok(new { password = r.Password });
        }));

        rtc.MapGet("/waitingUsers/{activityId}", (HttpRequest req, string activityId) =>
            Handle(store, req, activityId, true, (_, r, _, _) => Ok(r.Waiting.Select(u => u.ToJson()))));
        rtc.MapGet("/mikeUsers/{activityId}", (HttpRequest req, string activityId) =>
            Handle(store, req, activityId, true, (_, r, _, _) => Ok(r.Mike.Select(u => u.ToJson()))));
        rtc.MapGet("/forbidUsers/{activityId}", (HttpRequest req, string activityId) =>
            Handle(store, req, activityId, true, (_, r, _, _) => Ok(r.Forbidden.Select(u => u.ToJson()))));

        // 上麦（flag=1，从等候名单批准）/ 下麦（flag=0）
        rtc.MapPost("/mike/{activityId}/{flag:int}", (HttpRequest req, string activityId, int flag, string targetId) => Handle(store, req, activityId, true, (_, r, _, events) =>
        {
            if (!r.IsStart) return Fail(1, "连麦未开启");
            if (flag == 1)
            {
                if (Take(r.Waiting, targetId) is not { } u) return Fail(1, "该用户不在等候名单");
                r.Mike.Add(u);
                events.Add(("ENTER_RTC", new { userId = u.Id, nickname = u.Nickname, role = u.Role, isEnter = true }));
            }
            else
            {
                if (Find(r.Mike, targetId) is not { IsAdmin: false } u) return Fail(1, "该用户不在麦上");
                r.Mike.Remove(u);
                events.Add(("ENTER_RTC", new { userId = u.Id, nickname = u.Nickname, role = u.Role, isEnter = false }));
            }
            return Ok(null);
        }));

        // 移出并拒绝：从等候 / 麦上移除，加入拒绝名单
        rtc.MapPost("/remove-user/{activityId}/{userId}", (HttpRequest req, string activityId, string userId) => Handle(store, req, activityId, true, (user, r, _, events) =>
        {
            if (userId == RtcUserId(user)) return Fail(1, "不能移除主播");
            var u = Take(r.Waiting, userId) ?? Take(r.Mike, userId) ?? new RtcUser { Id = userId };
            if (Find(r.Forbidden, userId) is null) r.Forbidden.Add(u);
            events.Add(("FORBID_RTC", new { userId, isForbid = true }));
            return Ok(null);
        }));

        // 从拒绝名单恢复
        rtc.MapPost("/allow-user/{activityId}/{userId}", (HttpRequest req, string activityId, string userId) => Handle(store, req, activityId, true, (_, r, _, events) =>
        {
            if (Take(r.Forbidden, userId) is null) return Fail(1, "该用户不在拒绝名单");
            events.Add(("FORBID_RTC", new { userId, isForbid = false }));
            return Ok(null);
        }));

        // 单人静音（flag=1）/ 取消静音（flag=0）
        rtc.MapPost("/nosay-one/{activityId}/{flag:int}", (HttpRequest req, string activityId, int flag, string targetId) => Handle(store, req, activityId, true, (_, r, _, events) =>
        {
            if (Find(r.Mike, targetId) is not { IsAdmin: false } u) return Fail(1, "该用户不在麦上");
            u.Muted = flag == 1;
            events.Add(("SOUND_SWITCH", new { userId = u.Id, muted = u.Muted }));
            return Ok(null);
        }));

        // 麦上成员心跳；余额不高于 30 元（3000 分）时推送余额预警 NSF
        rtc.MapPost("/on-line/{activityId}", (HttpRequest req, string activityId, string targetId) => Handle(store, req, activityId, false, (user, r, _, events) =>
        {
            if (!r.IsStart) return Fail(1, "连麦未开启");
            if (Find(r.Mike, targetId) is null) return Fail(1, "该用户不在麦上");
            var surplus = WalletApi.BalanceOf(user.Id);
            if (surplus <= 3000) events.Add(("NSF", new { surplus }));
            return Ok(null);
        }));

        // 观众 / 嘉宾侧动作（替身入口，应用本身不调用）
        app.MapPost("/stub/audience/{roomId:int}/rtc/{action}", async (int roomId, string action, RtcAction a) =>
        {
            if (store.FindRoom(roomId) is null) return Fail(404, "直播间不存在");
            var r = Rooms.GetOrAdd(roomId, _ => new RtcRoom());
            var events = new List<(string Op, object Data)>();
            IResult result;
            lock (r) result = AudienceAction(r, action, a, events);
            await PushAsync(roomId, events);
            return result;
        });
    }

    private static IResult AudienceAction(RtcRoom r, string action, RtcAction a, List<(string Op, object Data)> events)
    {
        switch (action)
        {
            case "request":
                if (!r.IsStart) return Fail(1, "连麦未开启");
                if (r.LockMode) return Fail(1, "连麦已锁定");
                if (Find(r.Forbidden, a.UserId) is not null) return Fail(1, "已被拒绝连麦");
                if (Find(r.Mike, a.UserId) is not null) return Fail(1, "已在麦上");
                if (!string.IsNullOrEmpty(a.Password) && a.Password != r.Password) return Fail(1, "嘉宾密码错误");
                var role = string.IsNullOrEmpty(a.Password) ? 2 : 1;
                if (r.AcceptType != 3 && r.AcceptType != role) return Fail(1, role == 1 ? "当前仅接受观众连麦" : "当前仅接受嘉宾连麦");
                var u = Find(r.Waiting, a.UserId);
                if (u is null) r.Waiting.Add(u = new RtcUser { Id = a.UserId });
                u.Nickname = a.Nickname ?? "";
                u.Role = role;
                events.Add(("WAITING_RTC", new { userId = u.Id, nickname = u.Nickname, role, isEnter = true }));
                return Ok(null);
            case "cancel":
                if (Take(r.Waiting, a.UserId) is { } w)
                    events.Add(("WAITING_RTC", new { userId = w.Id, nickname = w.Nickname, role = w.Role, isEnter = false }));
                else if (Find(r.Mike, a.UserId) is { IsAdmin: false } m)
                {
                    r.Mike.Remove(m);
                    events.Add(("ENTER_RTC", new { userId = m.Id, nickname = m.Nickname, role = m.Role, isEnter = false }));
                }
                else return Fail(1, "未在连麦中");
                return Ok(null);
            case "video":
                if (Find(r.Mike, a.UserId) is null) return Fail(1, "该用户不在麦上");
                events.Add(("VIDEO_SWITCH", new { userId = a.UserId, blind = a.Blind }));
                return Ok(null);
            case "nickname":
                if (string.IsNullOrEmpty(a.Nickname)) return Fail(400, "昵称为空");
                foreach (var x in r.Waiting.Concat(r.Mike).Concat(r.Forbidden).Where(x => x.Id == a.UserId)) x.Nickname = a.Nickname;
                events.Add(("UPDATE_NICKNAME_RTC", new Dictionary<string, string> { [a.UserId] = a.Nickname }));
                return Ok(null);
            default:
                return Fail(400, "未知动作");
        }
    }

    /// <summary>鉴权（appToken）、直播间、主播权限校验后在该房间的连麦状态上执行 handler，再推送其产生的 RTC 事件。</summary>
    private static async Task<IResult> Handle(LiveStore store, HttpRequest req, string activityId, bool adminOnly, Handler handler)
    {
        if (store.UserOf(req) is not { } user) return Unauthorized;
        if (!int.TryParse(activityId, out var roomId) || store.FindRoom(roomId) is not { } room)
            return Fail(404, "直播间不存在");
        var isAdmin = room.OwnerId == user.Id;
        if (adminOnly && !isAdmin) return Fail(403, "无权管理该直播间的连麦");
        var r = Rooms.GetOrAdd(roomId, _ => new RtcRoom());
        var events = new List<(string Op, object Data)>();
        IResult result;
        lock (r) result = handler(user, r, isAdmin, events);
        await PushAsync(roomId, events);
        return result;
    }

    private static async Task PushAsync(int roomId, List<(string Op, object Data)> events)
    {
        foreach (var (op, data) in events)
            await DanmakuHub.PushRtcAsync(roomId.ToString(), op, data);
    }

    /// <summary>主播在 RTC 房间里的账号：用户数字 ID + "_win"（Windows 端）。</summary>
    public static string RtcUserId(User user) => user.Id + "_win";

    private static string NewPassword() => Random.Shared.Next(100000, 1000000).ToString();

    private static RtcUser? Find(List<RtcUser> list, string id) => list.FirstOrDefault(u => u.Id == id);

    private static RtcUser? Take(List<RtcUser> list, string id)
    {
        var u = Find(list, id);
        if (u is not null) list.Remove(u);
        return u;
    }

}
