// 本文件替代直播平台服务端的计费 / 钱包接口（GET /srv/trxorder/getTotalAmount）。
// 计费替身：一律按未付费应答（可用余额 rechargeSurplus = 0 分）；只有测试自己的调用（POST /stub/test/wallet，仅 --test-wallet true 时映射）能设定别的余额。
using System.Collections.Concurrent;
using static LiveServer.Reply;

namespace LiveServer;

public static class WalletApi
{
    private static readonly ConcurrentDictionary<int, long> Balances = new();

    /// <summary>用户可用余额（分）；未经测试设定时为 0。</summary>
    public static long BalanceOf(int userId) => Balances.GetValueOrDefault(userId);

    public static void MapWallet(this WebApplication app, LiveStore store, bool testWallet)
    {
        app.MapGet("/srv/trxorder/getTotalAmount", (HttpRequest req) =>
            store.UserOf(req) is { } user ? Ok(new { rechargeSurplus = BalanceOf(user.Id) }) : Unauthorized);

        // 仅供测试（测试夹具以 --test-wallet true 启动时才映射）：为 appToken 对应的用户设定余额（分）。应用不调用此接口。
        if (!testWallet) return;
        app.MapPost("/stub/test/wallet", (HttpRequest req, long amount) =>
        {
            if (store.UserOf(req) is not { } user) return Unauthorized;
            Balances[user.Id] = amount;
            return Results.Json(new { code = 0, msg = "" });
        });
    }
}
