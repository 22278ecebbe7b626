/*
 * A window that holds one TranslatePage in its frame at a time, swapped by mode buttons whose Tag
 * names the cost type, plus a remaining-time line fetched from the backend. The constructor
 * registers it as the application's main window and opens the high-precision page. Loaded then
 * re-arms exit-on-close, fetches the balance without a popup and checks for updates.
 */
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using fenvolix.Pages;
using fenvolix.Utils;

namespace fenvolix
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // 打开期间它就是 Application.Current.MainWindow（MessageManager、UpdateWindow 依赖）
            Application.Current.MainWindow = this;
            Closing += SystemInfoUtils.MainWindow_Closing;

            Title = LanguageManager.GetLanguageByKey("MainWindow_Title");
            HighPrecisionButton.Content = LanguageManager.GetLanguageByKey("MainWindow_HighPrecision");
            StandardButton.Content = LanguageManager.GetLanguageByKey("MainWindow_Standard");
            RecognitionButton.Content = LanguageManager.GetLanguageByKey("MainWindow_Recognition");
            MultiLanguageButton.Content = LanguageManager.GetLanguageByKey("MainWindow_MultiLanguage");
            MultiLanguage2Button.Content = LanguageManager.GetLanguageByKey("MainWindow_MultiLanguage2");

            // 默认高精度翻译
            MainFrame.Content = new TranslatePage(this, "11");
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // 切换界面语言时 CloseAllActivityWin 会把它置为 false，新主窗口关闭时须能退出程序
            SystemInfoUtils.CloseExit = true;
            UpdateBalance(false);
            UpdateWindow.CheckUpdate(false, this);
        }

        // 切换模式：按钮的 Tag 即 costType
        private void ModeButton_Click(object sender, RoutedEventArgs e)
        {
            // Every mode button must carry a Tag, or this ToString throws.
            string costType = ((Button)sender).Tag.ToString();
            if (MainFrame.Content is TranslatePage currentPage)
            {
                // Only a running, unpaused translation blocks the switch; a paused or idle page is
                // replaced by a fresh one.
                if (currentPage.IsTranslating && !currentPage.IsPaused)
                {
                    MessageManager.Warning(LanguageManager.GetLanguageByKey("MainWindow_SwitchModeNotAllowed"));
                    return;
                }
                // Clicking the current mode keeps the existing page rather than rebuilding it.
                if (currentPage.CostType == costType)
                {
                    return;
                }
            }
            MainFrame.Content = new TranslatePage(this, costType);
        }

        /// <summary>
        /// 查询剩余时长并显示在窗口上，isHint 为 true 时同时弹出提示。
        /// </summary>
        public void UpdateBalance(bool isHint)
        {
            // The callback puts remainingMinutes into the localized template's {0}; for example, a
            // reply of {"remainingMinutes": 42} puts 42 into the line.
            HttpUtil.HttpPost("/meInfo/getBalance", "{}", res =>
            {
                BalanceText.Text = string.Format(LanguageManager.GetLanguageByKey("MainWindow_Balance"), JToken.Parse(res)["remainingMinutes"]);
                if (isHint)
                {
                    MessageManager.Info(BalanceText.Text);
                }
            });
        }
    }
}
