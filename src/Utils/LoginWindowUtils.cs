/*
 * Reuses an open LoginPage or creates one, then closes the other windows through
 * WindowUtils.CloseAllActivityWin; only a newly created window clears the saved session.
 * IsLoginRequired reports whether a token is saved.
 */
using HandyControl.Controls;
using System.Linq;
using System.Windows;
using WpfApp;
using fenvolix.Properties;

namespace fenvolix.Utils
{
    public static class LoginWindowUtils
    {
        public static LoginPage CreateLoginWindow(bool isHint)
        {
            var existingLoginWindow = Application.Current.Windows
                .OfType<LoginPage>()
                .FirstOrDefault();

            // Reusing an open login window leaves Token and UserInfo untouched and shows no expiry
            // message, even when isHint is true.
            if (existingLoginWindow != null)
            {
                existingLoginWindow.Activate();
                WindowUtils.CloseAllActivityWin(existingLoginWindow);
                return existingLoginWindow;
            }
            else
            {
                var loginPage = new LoginPage(null);
                loginPage.Show();
                loginPage.Activate();
                // Clearing the token makes IsLoginRequired return true, and because it no longer
                // matches HttpUtil's cached token, the next request rebuilds its headers.
                Settings.Default.Token = null;
                Settings.Default.UserInfo = null;
                Settings.Default.Save();
                WindowUtils.CloseAllActivityWin(loginPage);
                if (isHint)
                {
                        HandyControl.Controls.MessageBox.Show("登录已过期，请重新登陆(电脑和电脑不能同时登陆)", "登陆过期提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                return loginPage;
            }
        }

        public static bool IsLoginRequired()
        {
            if (string.IsNullOrEmpty(Settings.Default.Token))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
