/*
 * Drives the login form: the constructor prefills the account from AppSettings, and edits to the
 * account or password clear any shown error and re-evaluate the login command. LoginAsync
 * validates the input, calls AuthService, and on success persists the account and session before
 * raising LoginSucceeded. IsLoading disables the command during a request and is reset in a
 * finally block.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FenlaRex.Diagnostics;
using FenlaRex.Localization;
using FenlaRex.Models;
using FenlaRex.Services;

namespace FenlaRex.ViewModels;

/// <summary>
/// 登录页 ViewModel：
/// - 输入用户名/密码 → 调用 AuthService 登录
/// - 成功：通知 App 关闭登录窗口、打开主窗口
/// - 失败：输出错误文本并保持输入框以便重试
/// </summary>
public partial class LoginViewModel : ObservableObject
{
    private readonly AuthService _authService = new();

    [ObservableProperty]
    private string _username = "";

    [ObservableProperty]
    private bool _rememberUsername = true;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _errorMessage = "";

    [ObservableProperty]
    private bool _hasError;

    /// <summary>登录成功时通知 App 关闭登录窗、打开主窗口</summary>
    public event System.Action<UserSession>? LoginSucceeded;

    public LoginViewModel()
    {
        var settings = AppSettings.Current;
        // The saved account is restored only when remembering is on and the stored name is not
        // blank.
        RememberUsername = settings.RememberUsername;
        if (RememberUsername && !string.IsNullOrWhiteSpace(settings.SavedUsername))
            Username = settings.SavedUsername;
    }

    /// <summary>
    /// 由 LoginWindow code-behind 在每次密码框内容变化时调用，刷新「登录」按钮可用性与错误态。
    /// 密码本身不是 ObservableProperty，避免裸明文进入 PropertyChanged 事件参数。
    /// </summary>
    public void NotifyPasswordChanged()
    {
        ClearError();
        LoginCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanAttemptLogin))]
    private async Task LoginAsync(string? password)
    {
        // Validation runs before IsLoading is set, so an empty account or a whitespace-only
        // password shows a message without sending a request or toggling the command.
        if (string.IsNullOrWhiteSpace(Username))
        {
            ShowError(I18n.T("Login.NeedAccount"));
            return;
        }
        if (string.IsNullOrWhiteSpace(password))
        {
            ShowError(I18n.T("Login.NeedPassword"));
            return;
        }

        IsLoading = true;
        ErrorMessage = "";
        HasError = false;

        try
        {
            var (success, session, error) = await _authService.LoginAsync(Username, password);
            if (!success || session == null)
            {
                ShowError(error);
                return;
            }

            // Settings and session are persisted, and ApiAuth reset, before the event fires, so
            // handlers that open the main window run after this state is written.
            SaveRememberedUsername();
            AppSettings.Current.SaveSession(session);
            ApiAuth.Reset();

            LoginSucceeded?.Invoke(session);
        }
        catch (System.Exception ex)
        {
            // The exception is logged with its details, but the user sees only the generic
            // localized failure text.
            FileLogger.Error("登录异常", ex);
            ShowError(I18n.T("Login.Failed"));
        }
        finally
        {
            IsLoading = false;
        }
    }

    private bool CanAttemptLogin() => !IsLoading;

    /// <summary>保存「记住账号」相关设置到 AppSettings。</summary>
    private void SaveRememberedUsername()
    {
        var settings = AppSettings.Current;
        settings.RememberUsername = RememberUsername;
        // Unchecking the option erases any stored name, while a checked one stores it trimmed,
        // e.g. " user1 " is saved as "user1".
        settings.SavedUsername = RememberUsername ? Username.Trim() : "";
        settings.Save();
    }

    private void ShowError(string message)
    {
        ErrorMessage = message;
        HasError = true;
    }

    private void ClearError()
    {
        // Does nothing when no error is shown, so typing in a form with no error leaves the error
        // fields alone.
        if (!HasError) return;
        ErrorMessage = "";
        HasError = false;
    }

    /// <summary>用户编辑账号输入框时回到无错误态。</summary>
    partial void OnUsernameChanged(string value)
    {
        ClearError();
        LoginCommand.NotifyCanExecuteChanged();
    }

    /// <summary>进入/退出登录请求时通知命令的 CanExecute 重新求值。</summary>
    partial void OnIsLoadingChanged(bool value) => LoginCommand.NotifyCanExecuteChanged();
}
