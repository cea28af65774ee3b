// 替身：代替直播平台服务端的登录（/srv/user/loginByApp）与主播直播间列表（/srv/activity/activityListOfApp）。
using static LiveServer.Reply;

namespace LiveServer;

public static class AccountEndpoints
{
    public sealed record LoginBody(string? Username, string? Password);

    public static void MapAccount(this WebApplication app, LiveStore store)
    {
        app.MapPost("/srv/user/loginByApp", (LoginBody body) =>
        {
            var user = store.CheckCredentials(body.Username, body.Password);
            if (user == null)
                return Fail(1001, "账号或密码错误");

            return Ok(new
            {
                id = user.Id,
                username = user.Username,
                nickname = user.Nickname,
                appToken = store.IssueToken(user),
                avatarUrl = user.AvatarUrl,
                uuid = user.Uuid
            });
        });

        // range：0 全部，1 未结束（未开播与直播中），2 已结束。只列出当前主播自己的直播间。
        app.MapGet("/srv/activity/activityListOfApp", (HttpRequest request, int range, int pageNum, int pageSize, string? title) =>
        {
            var user = store.UserOf(request);
            if (user == null)
                return Unauthorized;

            var matched = store.Rooms
                .Where(r => r.OwnerId == user.Id)
                .Where(r => range switch { 1 => r.LiveStatus != 2, 2 => r.LiveStatus == 2, _ => true })
                .Where(r => string.IsNullOrEmpty(title) || r.Title.Contains(title, StringComparison.OrdinalIgnoreCase))
                .ToList();

            pageNum = Math.Max(1, pageNum);
            pageSize = Math.Max(1, pageSize);
            var pages = (matched.Count + pageSize - 1) / pageSize;
            var list = matched.Skip((pageNum - 1) * pageSize).Take(pageSize).Select(r => new
            {
                id = r.Id,
                title = r.Title,
                liveStatus = r.LiveStatus,
                isPay = r.IsPay,
                bannerUrl = r.BannerUrl,
                startTime = r.StartTime,
                activityStatistics = new { participantsNum = r.ParticipantsNum, onlineNum = r.OnlineNum }
            });

            return Ok(new { list, pageNum, pageSize, total = matched.Count, pages, hasNextPage = pageNum < pages });
        });
    }
}
