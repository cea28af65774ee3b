// 替身：代替直播平台的服务端（HTTP 接口与弹幕 WebSocket）。只在 127.0.0.1 上供本机的 App 与测试使用，
// 端口由 --urls 指定，--test-wallet true 只由测试传入；用户与直播间来自旁边的数据文件（users.json、rooms.json）。
using LiveServer;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5080");

var app = builder.Build();
var store = LiveStore.Load(AppContext.BaseDirectory);

app.UseWebSockets();
app.MapAccount(store);
app.MapCoHost(store);
app.MapWallet(store, testWallet: builder.Configuration.GetValue<bool>("test-wallet"));
app.MapDanmaku(store);
app.MapPush(store);

app.Run();
