/*
 * A window that localizes its labels when built and, on a button click, checks both fields before
 * posting them through HttpUtil. The reply callback stores the session in settings, then replaces
 * this window with a new main window.
 */
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using fenvolix;
using fenvolix.Properties;
using fenvolix.Utils;

namespace WpfApp
{
    /// <summary>
    /// 登录窗口。登录成功后保存令牌与用户信息，打开主窗口并关闭其他窗口；其他方式关闭则退出程序。
    /// </summary>
    public partial class LoginPage : Window
    {
        public LoginPage(Window owner)
        {
            InitializeComponent();
            Owner = owner;
            // Closing this window ends the app, as closing the main window does, unless
            // SystemInfoUtils.CloseExit was cleared first.
            Closing += SystemInfoUtils.MainWindow_Closing;

            Title = LanguageManager.GetLanguageByKey("LoginPage_Title");
            AccountLabel.Text = LanguageManager.GetLanguageByKey("LoginPage_Account");
            PasswordLabel.Text = LanguageManager.GetLanguageByKey("LoginPage_Password");
            LoginButton.Content = LanguageManager.GetLanguageByKey("LoginPage_Login");
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            // Only the account is trimmed, so an all-space account counts as empty below; the
            // password is sent exactly as typed.
            string account = AccountBox.Text.Trim();
            string password = PasswordBox.Password;
            if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(password))
            {
                MessageManager.Warning(LanguageManager.GetLanguageByKey("LoginPage_EmptyField"));
                return;
            }

            JObject loginParam = new JObject();
            loginParam["account"] = account;
            loginParam["password"] = password;
            HttpUtil.HttpPost("/meInfo/login", loginParam, res =>
            {
                JToken loginResult = JToken.Parse(res);
                Settings.Default.Token = loginResult["token"].ToString();
                Settings.Default.UserInfo = loginResult["userInfo"].ToString(Formatting.None);
                Settings.Default.Save();

                // The new main window is shown before the others close and is passed to
                // CloseAllActivityWin. Every other window, this one included, then closes without
                // shutting the app down.
                var mainWindow = new MainWindow();
                mainWindow.Show();
                WindowUtils.CloseAllActivityWin(mainWindow);
            });
        }
    }
}
