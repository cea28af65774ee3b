/*
 * Runs LoginViewModel's login command against the server double in three cases: a successful
 * login, blank input rejected locally, and a wrong password rejected by the server. Each test
 * subscribes to LoginSucceeded before it runs LoginCommand. It then checks the session it got, the
 * view model's error and loading flags, and the session kept in AppSettings.Current.
 * AppSettings.Current is shared by the whole process, so the tests that check persistence call
 * ClearSession first, which stops an earlier login from leaking in.
 */
using FenlaRex.Models;
using FenlaRex.Localization;
using FenlaRex.ViewModels;
using Xunit;

namespace FenlaRex.Tests;

/// <summary>
/// Joins the "LiveServer" collection, so these tests share that collection's server fixture with
/// the other server-backed classes.
/// </summary>
[Collection("LiveServer")]
public class LoginTests
{
    [Fact]
    public async Task SuccessfulLoginSavesSessionAndNotifiesApp()
    {
        AppSettings.Current.ClearSession();
        var vm = new LoginViewModel { Username = "demo" };
        UserSession? session = null;
        vm.LoginSucceeded += s => session = s;

        // The password goes in as the command parameter, not as a view-model property.
        await vm.LoginCommand.ExecuteAsync("demo123");

        Assert.NotNull(session);
        Assert.Equal(10001, session!.UserId);
        Assert.Equal("演示主播", session.DisplayName);
        Assert.False(string.IsNullOrEmpty(session.AppToken));
        Assert.False(vm.HasError);
        Assert.True(AppSettings.Current.HasPersistedSession);
        Assert.Equal(session.AppToken, AppSettings.Current.SessionAppToken);

        // 账号与登录用户写入了磁盘（token 在 Linux 上无 DPAPI，不落盘）
        AppSettings.Load();
        Assert.Equal("demo", AppSettings.Current.SavedUsername);
        Assert.Equal(10001, AppSettings.Current.SessionUserId);
    }

    [Fact]
    public async Task EmptyAccountOrPasswordIsRejectedBeforeTheServer()
    {
        // The expected texts come from I18n.T, so the language is reset first in case another test
        // left it switched.
        I18n.Initialize("zh-CN");
        // A username of only whitespace counts as an empty account.
        var vm = new LoginViewModel { Username = " " };
        var succeeded = false;
        vm.LoginSucceeded += _ => succeeded = true;

        await vm.LoginCommand.ExecuteAsync("demo123");
        Assert.True(vm.HasError);
        Assert.Equal(I18n.T("Login.NeedAccount"), vm.ErrorMessage);

        vm.Username = "demo";
        // Editing the username clears the previous error at once, before any new attempt.
        Assert.False(vm.HasError);
        await vm.LoginCommand.ExecuteAsync("");
        Assert.Equal(I18n.T("Login.NeedPassword"), vm.ErrorMessage);
        Assert.False(succeeded);
    }

    [Fact]
    public async Task WrongPasswordShowsTheServersMessage()
    {
        AppSettings.Current.ClearSession();
        var vm = new LoginViewModel { Username = "demo" };
        var succeeded = false;
        vm.LoginSucceeded += _ => succeeded = true;

        await vm.LoginCommand.ExecuteAsync("wrong");

        Assert.True(vm.HasError);
        // The text is the server's own message, shown unchanged.
        Assert.Equal("账号或密码错误", vm.ErrorMessage);
        // The loading flag has to drop again after a failed request.
        Assert.False(vm.IsLoading);
        Assert.False(succeeded);
        Assert.False(AppSettings.Current.HasPersistedSession);
    }
}
