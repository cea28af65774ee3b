/*
 * Shows the login form and passes the PasswordBox text as the parameter of LoginCommand, because
 * the password cannot be bound.
 */
using System.Windows;
using FenlaRex.ViewModels;

namespace FenlaRex;

/// <summary>登录窗口：密码框不是依赖属性，密码由这里交给 LoginCommand（回车即默认按钮）。</summary>
public partial class LoginWindow : Window
{
    private readonly LoginViewModel _vm;

    public LoginWindow(LoginViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        // 已记住账号时直接输入密码
        Loaded += (_, _) => (string.IsNullOrEmpty(vm.Username) ? (UIElement)txtAccount : pwdPassword).Focus();
    }

    private void PwdPassword_PasswordChanged(object sender, RoutedEventArgs e) => _vm.NotifyPasswordChanged();

    private void BtnLogin_Click(object sender, RoutedEventArgs e)
    {
        // CanExecute is checked with the same password before Execute, so the button cannot bypass
        // the view model's checks.
        if (_vm.LoginCommand.CanExecute(pwdPassword.Password))
            _vm.LoginCommand.Execute(pwdPassword.Password);
    }
}
