/*
 * Keeps one language ResourceDictionary, loaded from /Resources/Languages/{code}.xaml, merged into
 * the application's resources, and stores the chosen code in Settings.Default.Language. Reading
 * Instance the first time loads the saved language, and ChangeLanguage saves a new code, swaps the
 * dictionary and restarts the application. GetLanguageByKey reads strings from the merged
 * resources, and GetSystemLanguageCode maps the OS UI culture to en, zh-CN or zh-TW.
 */
using HandyControl.Controls;
using System.Windows;

namespace fenvolix.Utils
{
    public class LanguageManager
    {
        /// <summary>
        /// The instance is created on the first read of Instance, and its constructor uses
        /// Application.Current, so the WPF application must already exist.
        /// </summary>
        private static LanguageManager _instance;
        private ResourceDictionary _currentLanguageResource;

        public static LanguageManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new LanguageManager();
                }
                return _instance;
            }
        }

        private LanguageManager()
        {
            // 获取当前设置的语言
            _currentLanguageResource = new ResourceDictionary();
            _currentLanguageResource.Source = new System.Uri($"/Resources/Languages/{Properties.Settings.Default.Language}.xaml", System.UriKind.Relative);
            // 应用语言资源
            Application.Current.Resources.MergedDictionaries.Add(_currentLanguageResource);
        }

        /// <summary>
        /// It passes the code already saved, so ChangeLanguage's equality check returns early and
        /// the dictionary in use stays the one the constructor added.
        /// </summary>
        public void LoadDefaultLanguage()
        {
            ChangeLanguage(Properties.Settings.Default.Language);
        }

        public void ChangeLanguage(string languageCode)
        {
            try
            {
                // 如果语言没有变化，直接返回
                if (languageCode == Properties.Settings.Default.Language)
                    return;

                // 更新设置
                Properties.Settings.Default.Language = languageCode;
                // The code is saved before the restart below so that the new process's constructor
                // loads it.
                Properties.Settings.Default.Save();

                // 移除旧的语言资源
                if (_currentLanguageResource != null)
                {
                    // Removing the old dictionary keeps only one language merged, so keys that
                    // appear in both files resolve to the new one.
                    Application.Current.Resources.MergedDictionaries.Remove(_currentLanguageResource);
                }

                // 加载并应用新的语言资源
                _currentLanguageResource = new ResourceDictionary();
                _currentLanguageResource.Source = new System.Uri($"/Resources/Languages/{languageCode}.xaml", System.UriKind.Relative);
                Application.Current.Resources.MergedDictionaries.Add(_currentLanguageResource);

                // 提示切换成功并重启应用
                MessageManager.Info("语言切换成功");

                WindowUtils.RestartApplication();
            }
            catch (System.Exception ex)
            {
               // If a failure happens after Save, the new code stays persisted even though the
               // swap or restart did not finish.
               HandyControl.Controls.MessageBox.Show("切换语言失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public static string GetLanguageByKey(string key)
        {
            // Literal backslash-n sequences in a resource string become real line breaks, so a
            // value written as Line1\nLine2 shows on two lines; a missing key yields null from the
            // indexer, so ToString throws.
            return Application.Current.Resources[key].ToString().Replace(@"\n",System.Environment.NewLine);
        }


        /// <summary>
        /// 获取系统语言代码并映射为应用支持的语言标识
        /// </summary>
        public static string GetSystemLanguageCode()
        {
            try
            {
   
                // Lowercasing lets the exact comparisons below ignore case: en-GB gives en, zh-SG
                // gives zh-CN, zh-HK gives zh-TW, and fr-FR or the empty invariant name falls
                // through to en.
                string systemLang = System.Globalization.CultureInfo.CurrentUICulture.Name.ToLower();
                System.Console.WriteLine("系统语言：" + systemLang);
                // 英语系统
                if (systemLang.StartsWith("en"))
                {
                    return "en";
                }
                // 简体中文系统
                if (systemLang == "zh-cn" || systemLang == "zh-hans" || systemLang == "zh-sg")
                {
                    return "zh-CN";
                }

                // 繁体中文系统
                if (systemLang == "zh-tw" || systemLang == "zh-hant" ||
                    systemLang == "zh-hk" || systemLang == "zh-mo")
                {
                    return "zh-TW";
                }

                // 中文系统默认显示简体
                if (systemLang.StartsWith("zh"))
                {
                    return "zh-CN";
                }

     
                return "en";
            }
            catch
            {
                // 出现异常时默认简体中文
                return "zh-CN";
            }
        }
    }
}
