/*
 * Keeps the one-shot exit-on-close flag shared by the windows' Closing handler, appends exceptions
 * to a per-user log file, and checks the registry for the Visual C++ runtime. A cleared flag lets
 * exactly one close pass without shutdown and then re-arms itself.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Win32;

namespace fenvolix.Utils
{
    public static class SystemInfoUtils
    {
        /// <summary>
        /// 为 true 时关闭主窗口即退出程序。WindowUtils.CloseAllActivityWin 在关闭每个窗口前清除它，
        /// 使这些关闭不结束程序。
        /// </summary>
        public static bool CloseExit = true;

        private static readonly string ErrLogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "fenvolix", "error.log");

        /// <summary>
        /// 把异常追加到错误日志文件，自身从不抛出异常。
        /// </summary>
        public static void SaveErrInfo(Exception ex)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ErrLogPath));
                // Writes one local-time entry per exception. Because ex.ToString() includes the
                // stack trace, an entry can span several lines.
                File.AppendAllText(ErrLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex}{Environment.NewLine}");
            }
            catch (Exception logEx)
            {
                Console.WriteLine("保存错误日志失败: " + logEx.Message);
            }
        }

        // 主窗口（及强制更新窗口、登录窗口）的关闭事件
        public static void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            if (CloseExit)
            {
                Application.Current.Shutdown();
            }
            else
            {
                // Re-arms the flag so only this one close is exempt; CloseAllActivityWin must
                // clear it again before each further window.
                CloseExit = true;
            }
        }

        /// <summary>
        /// 检查语音 SDK 所需的 Visual C++ 运行库是否已安装；未安装且 isHint 时提示用户。
        /// </summary>
        public static bool CheckVc_redist(bool isHint)
        {
            // For example "x64", which is the subkey name under Runtimes.
            string arch = RuntimeInformation.ProcessArchitecture.ToString().ToLower();
            bool installed = false;
            try
            {
                foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                {
                    using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\" + arch))
                    {
                        // Both the 64-bit and the 32-bit views are read. A missing key or value
                        // counts as 0, and once installed is true it stays true.
                        installed |= Convert.ToInt32(key?.GetValue("Installed") ?? 0) == 1;
                    }
                }
            }
            catch (Exception ex)
            {
                // A registry error leaves installed false, so the runtime is then treated as
                // missing.
                Console.WriteLine("检查VC运行库失败: " + ex.Message);
                SaveErrInfo(ex);
            }

            if (!installed && isHint)
            {
                HandyControl.Controls.MessageBox.Show(LanguageManager.GetLanguageByKey("SystemInfo_VcRedistMissing"), LanguageManager.GetLanguageByKey("SystemInfo_VcRedistMissingTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return installed;
        }
    }
}
