/*
 * Shows the update prompt and runs an update: it checks the server for a newer version, downloads
 * the installer to the temp folder, launches it and closes the application. CheckUpdate posts the
 * current version and, when the reply's updateFlag is "2", fills a modal UpdateWindow from the
 * reply's fields. The "update now" button drives StartUpdate, which reuses or downloads the
 * installer and asks whether to install; StartInstallation then launches that file. The two share
 * _tempFilePath, so installation has to follow StartUpdate. An update type of "2" removes every
 * in-window way to postpone.
 */
using HandyControl.Controls;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows;
using fenvolix.Utils;
using MessageBox = HandyControl.Controls.MessageBox;
using Application = System.Windows.Application;
using Window = System.Windows.Window;
using fenvolix.Constants;

namespace fenvolix
{
    public partial class UpdateWindow : Window
    {
        /// <summary>
        /// Set by CheckUpdate from the reply's "url" field and read only when the download starts.
        /// </summary>
        private string _updateUrl;
        private string _updateType;
        /// <summary>
        /// Filled in by StartUpdate and read by StartInstallation, so StartInstallation has to run
        /// after StartUpdate has set it.
        /// </summary>
        private string _tempFilePath;

        /// <summary>
        /// The setter changes LaterBtn, so it only works once InitializeComponent has run; the
        /// object initializer in CheckUpdate runs after the constructor, which meets that. "2"
        /// hides the button; any other value, null included, shows it.
        /// </summary>
        public string UpdateType
        {
            get { return _updateType; }
            set
            {
                _updateType = value;
                // 根据更新类型显示/隐藏稍后更新按钮
                if (value == "2")
                {
                    LaterBtn.Visibility = Visibility.Collapsed;
                }
                else
                {
                    LaterBtn.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Becomes part of the installer file name, e.g. "1.2.0" gives
        /// "&lt;temp&gt;\fenvolix_1.2.0.exe"; a null version gives "fenvolix_.exe".
        /// </summary>
        public string LastVersion { get; set; }

        public string UpdateUrl
        {
            get { return _updateUrl; }
            set { _updateUrl = value; }
        }

        /// <summary>
        /// Has no backing field; the text lives in the UpdateNotesText control.
        /// </summary>
        public string UpdateNotes
        {
            get { return UpdateNotesText.Text; }
            set { UpdateNotesText.Text = value; }
        }

        public UpdateWindow()
        {
            InitializeComponent();
            // 初始化进度条
            DownloadProgress.Minimum = 0;
            // A 0–100 range matches WebClient's ProgressPercentage, so the percentage can be
            // assigned to Value unchanged.
            DownloadProgress.Maximum = 100;
            DownloadProgress.Value = 0;
            // 确保进度条使用确定模式
            DownloadProgress.IsIndeterminate = false;
        }

        private void UpdateNowBtn_Click(object sender, RoutedEventArgs e)
        {
            StartUpdate();
        }

        private void LaterBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Because this is async void, any exception that escapes cannot be seen by the caller; the
        /// outer catch reports it and restores the buttons and progress area.
        /// </summary>
        private async void StartUpdate()
        {
            try
            {
                DownloadProgressGrid.Visibility = Visibility.Visible;
                // Disabled for the whole run so a second click cannot start another download to
                // the same file; each exit path that does not close the application turns it back
                // on.
                UpdateNowBtn.IsEnabled = false;

                // 重置进度条为0
                DownloadProgress.Value = 0;
                DownloadProgress.IsIndeterminate = false; // 确保进度条使用确定模式

                DownloadStatus.Text = LanguageManager.GetLanguageByKey("UpdateWindow_PreparingDownload");

                // 安装包临时文件路径
                _tempFilePath = Path.Combine(Path.GetTempPath(), "fenvolix_" + LastVersion + ".exe");
                Console.WriteLine("下载文件路径: " + _tempFilePath); // 添加调试日志

                // 检查是否需要重新下载
                bool needDownload = true;
                // An existing file is reused only if it is at least 1 MiB and was created within
                // 168 hours. Examples: an 800 KB file is deleted; a 5 MB file created 48 hours ago
                // is reused; a 5 MB file created 192 hours ago is deleted.
                if (File.Exists(_tempFilePath))
                {
                    FileInfo fileInfo = new FileInfo(_tempFilePath);
                    // 检查文件大小是否合理（大于1MB）
                    // 检查文件创建时间是否在最近7天内
                    TimeSpan fileAge = DateTime.Now - fileInfo.CreationTime;
                    if (fileInfo.Length < 1024 * 1024 || fileAge.TotalHours > 168) // 168小时 = 7天
                    {
                        try
                        {
                            // 文件无效或过期，删除后重新下载
                            File.Delete(_tempFilePath);
                            Console.WriteLine("删除无效或过期的更新文件: " + _tempFilePath);
                        }
                        catch (Exception ex)
                        {
                            // The failure is only logged; needDownload stays true, so the download
                            // still goes to the same path.
                            Console.WriteLine("删除文件失败: " + ex.Message);
                            SystemInfoUtils.SaveErrInfo(ex); // 保存异常到文件
                                                             // 删除失败不影响继续下载
                        }
                    }
                    else
                    {
                        // 文件有效，跳过下载
                        needDownload = false;
                    }
                }

                if (needDownload)
                {
                    using (WebClient client = new WebClient())
                    {
                        // Dispatcher.Invoke moves the bar and text update onto the UI thread
                        // whichever thread raises the event; a failure there is logged and does
                        // not stop the download.
                        client.DownloadProgressChanged += (s, e) =>
                        {
                            // 在UI线程中更新进度
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                try
                                {
                                    DownloadProgress.Value = e.ProgressPercentage;
                                    DownloadStatus.Text = string.Format(
                                        LanguageManager.GetLanguageByKey("UpdateWindow_DownloadProgress"),
                                        e.ProgressPercentage);
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine("更新进度条失败: " + ex.Message);
                                    SystemInfoUtils.SaveErrInfo(ex); // 保存异常到文件
                                }
                            });
                        };

                        // Awaiting here lets the window stay responsive; the code after it resumes
                        // on the UI thread, where it changes controls directly.
                        await client.DownloadFileTaskAsync(new Uri(_updateUrl), _tempFilePath);
                    }

                    MessageManager.Success(LanguageManager.GetLanguageByKey("UpdateWindow_DownloadComplete"));
                }
                else
                {
                    // 文件已存在，直接更新进度条
                    DownloadProgress.Value = 100;
                    // A reused file skips the event-driven progress, so the bar is set straight to
                    // 100%.
                    DownloadStatus.Text = string.Format(
                        LanguageManager.GetLanguageByKey("UpdateWindow_DownloadProgress"),
                        100);
                }

                // 询问是否立即安装
                if (MessageBox.Show(LanguageManager.GetLanguageByKey("UpdateWindow_InstallConfirm"), LanguageManager.GetLanguageByKey("UpdateWindow_InstallConfirmTitle"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // When installation cannot start, StartInstallation resets the progress area
                    // and button itself.
                    StartInstallation();
                }
                else
                {
                    // Choosing No leaves the installer in the temp folder, so a later run within
                    // the 168-hour limit reuses it without downloading.
                    DownloadProgressGrid.Visibility = Visibility.Collapsed;
                    UpdateNowBtn.IsEnabled = true;
                    MessageManager.Info(LanguageManager.GetLanguageByKey("UpdateWindow_InstallLaterHint"));
                }
            }
            catch (Exception ex)
            {
                // Covers failures in the reuse check, the download and the install prompt; the
                // partly written file is not removed here.
                MessageManager.Error(string.Format(LanguageManager.GetLanguageByKey("UpdateWindow_UpdateFailed"), ex.Message));
                DownloadProgressGrid.Visibility = Visibility.Collapsed;
                UpdateNowBtn.IsEnabled = true;
                SystemInfoUtils.SaveErrInfo(ex); // 保存异常到文件
            }
        }

        /// <summary>
        /// Launches the installer at _tempFilePath. On success it hides both windows and closes the
        /// main window; on every failure it shows an error with the file path and re-enables the
        /// update button.
        /// </summary>
        private void StartInstallation()
        {
            try
            {

                Console.WriteLine("安装文件目录：" + _tempFilePath);

                // 运行安装包
                if (!File.Exists(_tempFilePath))
                {
                    // The file can be gone if it was removed between the download and this call.
                    MessageManager.Error(LanguageManager.GetLanguageByKey("UpdateWindow_InstallFileNotFound"));
                    DownloadProgressGrid.Visibility = Visibility.Collapsed;
                    UpdateNowBtn.IsEnabled = true;
                    return;
                }

                try
                {
                    ProcessStartInfo psi = new ProcessStartInfo();
                    psi.FileName = _tempFilePath;
                    // With shell execution the .exe opens as if the user had double-clicked it.
                    psi.UseShellExecute = true;

                    // Only a non-null process counts as a start; a null result or an exception
                    // falls through to the error message below. The 2-second wait runs before the
                    // main window is closed.
                    if (Process.Start(psi) != null)
                    {
                        Hide();
                        Application.Current.MainWindow.Hide();
                        // 添加短暂延时确保安装程序启动
                        Thread.Sleep(2000);
                        // 关闭应用
                        Application.Current.MainWindow.Close();
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("启动安装程序失败: " + ex.Message);
                    SystemInfoUtils.SaveErrInfo(ex); // 保存异常到文件
                }

                // Reached when the installer did not start; the message includes the path so the
                // file can be found.
                MessageManager.Error(string.Format(LanguageManager.GetLanguageByKey("UpdateWindow_StartInstallFailed"), _tempFilePath));
                DownloadProgressGrid.Visibility = Visibility.Collapsed;
                UpdateNowBtn.IsEnabled = true;

            }
            catch (Exception ex)
            {
                // Catches failures outside the launch attempt, such as in the existence check or
                // while hiding and closing windows.
                MessageManager.Error(string.Format(LanguageManager.GetLanguageByKey("UpdateWindow_StartInstallFailed"), _tempFilePath));
                DownloadProgressGrid.Visibility = Visibility.Collapsed;
                UpdateNowBtn.IsEnabled = true;
                SystemInfoUtils.SaveErrInfo(ex); // 保存异常到文件
            }
        }

        /// <summary>
        /// isHint controls only the "already latest" message, so a check with isHint false stays
        /// silent when there is no update; failures are reported either way.
        /// </summary>
        public static void CheckUpdate(bool isHint, Window owner)
        {
            try
            {
                JObject jsonData = new JObject();
                jsonData["appVer"] = GlobalConstants.Instance.AppVer;

                // The request body is just {"appVer": <current version>}; the lambda handles the
                // reply text.
                HttpUtil.HttpPost("/system/chkAppUpd", jsonData, res =>
                {
                    JToken jsonObject = JObject.Parse(res);
                    // The JObject indexer gives null for an absent key, so a reply without
                    // updateFlag, or without any of the four fields read below, throws
                    // NullReferenceException from ToString.
                    string updateFlag = jsonObject["updateFlag"].ToString();


                    //更新
                    if ("2" == updateFlag)
                    {
                        string updateType = jsonObject["updateType"].ToString();
                        string lastVer = jsonObject["lastVer"].ToString();
                        string url = jsonObject["url"].ToString();
                        string verExplain = jsonObject["verExplain"].ToString();

                        MessageManager.Info(string.Format(LanguageManager.GetLanguageByKey("UpdateWindow_NewVersionFoundHint"), lastVer));

                        UpdateWindow updateWindow = new UpdateWindow
                        {
                            UpdateType = updateType,
                            LastVersion = lastVer,
                            UpdateUrl = url,
                            ShowInTaskbar = false,
                            ResizeMode = ResizeMode.NoResize,
                            Owner = owner,
                            UpdateNotes = $"{string.Format(LanguageManager.GetLanguageByKey("UpdateWindow_CurrentVersion"), GlobalConstants.Instance.AppVer)}\n{string.Format(LanguageManager.GetLanguageByKey("UpdateWindow_LatestVersion"), lastVer)}\n\n{LanguageManager.GetLanguageByKey("UpdateWindow_UpdateContent")}\n{verExplain}"
                        };
                        // For type "2" the window's Closing event also goes through
                        // SystemInfoUtils.MainWindow_Closing, in addition to the hidden "later"
                        // button.
                        if ("2" == updateType)
                        {
                            updateWindow.Closing += SystemInfoUtils.MainWindow_Closing;
                        }

                        // Modal, so the owner window stays blocked until the update window closes.
                        updateWindow.ShowDialog();
                    }
                    else
                    {
                        // Any updateFlag other than "2" counts as "no update".
                        if (isHint)
                        {
                            MessageManager.Info(string.Format(LanguageManager.GetLanguageByKey("UpdateWindow_AlreadyLatestVersion"), GlobalConstants.Instance.AppVer));
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                MessageManager.Error(string.Format(LanguageManager.GetLanguageByKey("UpdateWindow_CheckUpdateFailed"), ex.Message));
                SystemInfoUtils.SaveErrInfo(ex); // 保存异常到文件
            }
        }
    }
}
