/*
 * On startup, fills in the interface language from the system on first run, loads that language's
 * dictionary, then opens either the login window or the main window, as LoginWindowUtils decides.
 */
using System.Windows;
using fenvolix.Properties;
using fenvolix.Utils;

namespace fenvolix
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // 首次启动按系统语言设置界面语言
            if (string.IsNullOrEmpty(Settings.Default.Language))
            {
                Settings.Default.Language = LanguageManager.GetSystemLanguageCode();
                // Saved at once so the detected code is kept for later runs.
                Settings.Default.Save();
            }
            // 合并当前语言的字典
            LanguageManager.Instance.LoadDefaultLanguage();

            if (LoginWindowUtils.IsLoginRequired())
            {
                LoginWindowUtils.CreateLoginWindow(false);
            }
            else
            {
                new MainWindow().Show();
            }
        }
    }
}
