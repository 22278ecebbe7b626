/*
 * Static WPF helpers that close windows, rename a media file together with its same-named .txt
 * file, copy text to the clipboard, decode Base64 images, measure latency to speech regions and
 * restart the main window. GetRegionCodes keeps the server's region list in a static cache.
 * OpenLatencyTestWindow reads that list, probes each region's endpoint every two seconds and keeps
 * the last five samples per region. After the third round it posts the region with the lowest
 * average to the server. A separate timer reports a failure when no probe has succeeded within
 * four seconds. CopyTextToClipboard tries three copy routes in turn and reads the clipboard back
 * after each one to confirm the text arrived.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using HandyControl.Controls;
using System.IO;
using System;
using Newtonsoft.Json.Linq;
using Window = HandyControl.Controls.Window;

using System.Runtime.InteropServices;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Diagnostics;

namespace fenvolix.Utils
{
    /// <summary>
    /// All members are static, so the latency run, the last detection time, the open latency window
    /// and the region cache are shared by every caller in the process.
    /// </summary>
    public static class WindowUtils
    {
        // 剪贴板相关常量和方法
        private const uint CF_UNICODETEXT = 13;
        /// <summary>
        /// SetClipboardData takes only memory from GlobalAlloc with the moveable flag; a fixed
        /// block cannot be handed to the clipboard.
        /// </summary>
        private const uint GMEM_MOVEABLE = 0x0002;

        /// <summary>
        /// Clipboard entry points. OpenClipboard must succeed before EmptyClipboard or
        /// SetClipboardData is called, and CopyTextToClipboardWin32 pairs each successful open with
        /// CloseClipboard in a finally block.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool OpenClipboard(IntPtr hWndNewOwner);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool CloseClipboard();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool EmptyClipboard();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetClipboardData(uint uFormat, IntPtr data);

        /// <summary>
        /// The clipboard takes a global memory handle, not a managed buffer, so the text is written
        /// into a block from GlobalAlloc and reached through GlobalLock and GlobalUnlock.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalAlloc(uint uFlags, UIntPtr dwBytes);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalUnlock(IntPtr hMem);

        /// <summary>
        /// Called only on paths where the clipboard has not taken the block, so the handle is
        /// released exactly once on those paths.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalFree(IntPtr hMem);

        /// <summary>
        /// Token source of the latest latency run. Each new run cancels the previous source before
        /// storing its own, so only one run keeps probing.
        /// </summary>
        private static CancellationTokenSource latencyCts;
        /// <summary>
        /// Set when a best region has been posted to the server. Together with DetectionTimeLimit
        /// it lets hidden runs skip probing when a recent result exists.
        /// </summary>
        private static DateTime? lastDetectionTime = null;
        /// <summary>
        /// Checked only when the window is not shown; a visible run always probes, however recent
        /// the last result is.
        /// </summary>
        private static readonly TimeSpan DetectionTimeLimit = TimeSpan.FromMinutes(5);

        // 缓存区域代码字典
        private static Dictionary<string, string> _cachedRegionCodes;

        // 获取区域代码
        private static Dictionary<string, string> GetRegionCodes()
        {
            // Only the list parsed from the server response is stored in the cache. The fixed
            // fallback list is never cached, so after a failed request the next call asks the
            // server again.
            if (_cachedRegionCodes != null)
            {
                return _cachedRegionCodes;
            }

            // The method returns whatever this variable refers to when HttpPost returns. That is
            // the filled dictionary if the success callback ran, or the fixed list if the failure
            // callback ran.
            Dictionary<string, string> regionCodes = new Dictionary<string, string>();
            HttpUtil.HttpPost("/meInfo/getAzureVoiceRegionList", "{}",
                res =>
                {
                    // The response is read as a JSON array of objects, and each object must carry
                    // both a regionCode and a regionExplain field.
                    var list = JArray.Parse(res);
                    foreach (var item in list)
                    {
                        var regionCode = item["regionCode"]?.ToString();
                        var regionExplain = item["regionExplain"]?.ToString();
                        if (!string.IsNullOrEmpty(regionCode) && !string.IsNullOrEmpty(regionExplain))
                        {
                            // The dictionary is keyed by the display text, with the region code as
                            // the value. An entry missing either field is skipped, and a repeated
                            // display text keeps the last code it was given.
                            regionCodes[regionExplain] = regionCode;
                        }
                    }
                    _cachedRegionCodes = regionCodes;
                },
                res =>
                {
                    // Fallback table of five fixed display names and their region codes, used when
                    // the request fails.
                    regionCodes = new Dictionary<string, string>
                    {
                        { "东亚", "eastasia" },
                        { "西欧", "westeurope" },
                        { "北欧", "northeurope" },
                        { "东南亚", "southeastasia" },
                        { "美国东部", "eastus" }
                    };
                }
            );
            // The latency probe uses the keys for on-screen labels and the values to build each
            // endpoint host name.
            return regionCodes;
        }

        /// <summary>
        /// 关闭全部活动窗口
        /// </summary>
        /// <param name="excludeWindow"></param>
        public static void CloseAllActivityWin(System.Windows.Window excludeWindow)
        {
            // The window list is copied with ToList before any window closes, because closing a
            // window changes Application.Current.Windows. The excluded window is skipped by
            // reference comparison.
            Application.Current.Windows.Cast<System.Windows.Window>()
                .Where(w => w != excludeWindow)
                .ToList()
                .ForEach(w =>
                {
                    // The flag is cleared before every Close, so any close handler that reads
                    // SystemInfoUtils.CloseExit sees false.
                    SystemInfoUtils.CloseExit = false;
                    w.Close();
                });
        }
        
        /// <summary>
        /// 弹出重命名窗口
        /// </summary>
        /// <param name="currentFilePath">当前编辑的文件</param>
        /// <param name="onSuccess">成功后的回调</param>
        public static void ShowRenameWindow(string currentFilePath, Action onSuccess = null)
        {
            // Every exception raised while the dialog is built or shown is logged, reported and
            // saved here, so the caller never receives one.
            try
            {
                // A null or empty path returns at once without opening the dialog.
                if (string.IsNullOrEmpty(currentFilePath))
                {
                    return;
                }

                // The directory and the original extension are captured once. For "C:\a\song.mp3"
                // renamed to "clip", the targets are "C:\a\clip.mp3" and "C:\a\clip.txt".
                var directory = Path.GetDirectoryName(currentFilePath);
                var mp3Extension = Path.GetExtension(currentFilePath);
                var txtExtension = ".txt";
                
                // HandyControl window, through the Window alias, with a fixed size and no
                // resizing. It is centred on its owner, which is set further down.
                var renameWindow = new Window
                {
                    Title =LanguageManager.GetLanguageByKey("WindowUtils_RenameTitle"),
                    Width = 500,
                    Height = 320,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    WindowStyle = WindowStyle.SingleBorderWindow,
                    ResizeMode = ResizeMode.NoResize,
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F5F5F5")),
                    ShowInTaskbar = false,
                    BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E0E0E0")),
                    BorderThickness = new Thickness(1)
                };

                var mainGrid = new Grid
                {
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F5F5F5")),
                    Margin = new Thickness(0)
                };

                var card = new Border
                {
                    Background = Brushes.White,
                    Margin = new Thickness(0),
                    CornerRadius = new CornerRadius(10),
                    Effect = new DropShadowEffect
                    {
                        BlurRadius = 10,
                        ShadowDepth = 1,
                        Opacity = 0.1
                    }
                };

                var contentStack = new StackPanel
                {
                    Margin = new Thickness(0),
                    Background = Brushes.White
                };

                var formPanel = new StackPanel
                {
                    Margin = new Thickness(25),
                    Background = Brushes.White
                };

                formPanel.Children.Add(new TextBlock
                {
                    Text = LanguageManager.GetLanguageByKey("WindowUtils_NewFileName"),
                    Margin = new Thickness(0, 0, 0, 8),
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#666666"))
                });

                // Prefilled with the current name without its extension, so the user edits only
                // the base name; the extension is added back on confirm.
                var textBox = new HandyControl.Controls.TextBox
                {
                    Text = Path.GetFileNameWithoutExtension(currentFilePath),
                    Margin = new Thickness(0, 0, 0, 20),
                    Height = 36,
                    Padding = new Thickness(10, 0, 10, 0),
                    BorderThickness = new Thickness(1),
                    BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E0E0E0")),
                    Background = Brushes.White,
                    VerticalContentAlignment = VerticalAlignment.Center
                };
                formPanel.Children.Add(textBox);

                formPanel.Children.Add(new TextBlock
                {
                    Text = LanguageManager.GetLanguageByKey("WindowUtils_FilePath"),
                    Margin = new Thickness(0, 0, 0, 5),
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#666666"))
                });

                var pathText = new TextBlock
                {
                    Text = directory,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#007AFF")),
                    Cursor = Cursors.Hand,
                    Margin = new Thickness(0, 0, 0, 25)
                };
                // Clicking the folder path opens Explorer at that folder. A failure is logged and
                // reported, and the dialog stays open.
                pathText.MouseLeftButtonDown += (s, e) =>
                {
                    try
                    {
                        System.Diagnostics.Process.Start("explorer.exe", directory);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"打开文件夹错误: {ex.Message}");
                        MessageManager.Error("打开文件夹失败");
                        SystemInfoUtils.SaveErrInfo(ex);
                    }
                };
                formPanel.Children.Add(pathText);

                var buttonGrid = new Grid
                {
                    Height = 60,
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFF")),
                    Margin = new Thickness(0)
                };

                var buttonPanel = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 20, 0)
                };

                var confirmButton = new System.Windows.Controls.Button
                {
                    Content = LanguageManager.GetLanguageByKey("WindowUtils_Confirm"),
                    Width = 100,
                    Height = 36,
                    Margin = new Thickness(0, 0, 10, 0),
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#007AFF")),
                    Foreground = Brushes.White,
                    BorderThickness = new Thickness(0),
                    Cursor = Cursors.Hand
                };

                var cancelButton = new System.Windows.Controls.Button
                {
                    Content = LanguageManager.GetLanguageByKey("WindowUtils_Cancel"),
                    Width = 100,
                    Height = 36,
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFF")),
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#666666")),
                    BorderThickness = new Thickness(1),
                    BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E0E0E0")),
                    Cursor = Cursors.Hand
                };

                buttonPanel.Children.Add(confirmButton);
                buttonPanel.Children.Add(cancelButton);
                buttonGrid.Children.Add(buttonPanel);

                contentStack.Children.Add(formPanel);
                contentStack.Children.Add(buttonGrid);

                card.Child = contentStack;
                mainGrid.Children.Add(card);
                renameWindow.Content = mainGrid;

                // The owner is the application's main window, which CenterOwner uses to position
                // the dialog.
                renameWindow.Owner = Application.Current.MainWindow;

                confirmButton.Click += (s, e) =>
                {
                    // Surrounding spaces are removed. An empty result shows a warning and keeps
                    // the dialog open without touching any file.
                    var newName = textBox.Text.Trim();
                    if (string.IsNullOrEmpty(newName))
                    {
                        MessageManager.Warning(LanguageManager.GetLanguageByKey("WindowUtils_FileNameEmpty"));
                        return;
                    }

                    try
                    {
                        var newFilePath_mp3 = Path.Combine(directory, newName + mp3Extension);
                        var newFilePath_txt = Path.Combine(directory, newName + txtExtension);
                        // The companion path is the current path with its extension swapped, for
                        // example "song.mp3" becomes "song.txt".
                        var txtFilePath = Path.ChangeExtension(currentFilePath, ".txt");

                        // Each move runs only when its source exists, so a missing main file does
                        // not stop the .txt file being renamed. File.Move throws when the target
                        // already exists; the catch below reports that and leaves the dialog open.
                        if (File.Exists(currentFilePath))
                        {
                            File.Move(currentFilePath, newFilePath_mp3);
                        }

                        if (File.Exists(txtFilePath))
                        {
                            File.Move(txtFilePath, newFilePath_txt);
                        }

                        // The window closes before onSuccess runs, so the callback sees the dialog
                        // already gone.
                        MessageManager.Success(LanguageManager.GetLanguageByKey("WindowUtils_RenameSuccess"));
                        renameWindow.Close();

                        onSuccess?.Invoke();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"重命名文件错误: {ex.Message}");
                        MessageManager.Error(string.Format(LanguageManager.GetLanguageByKey("WindowUtils_RenameFailed"), ex.Message));
                        SystemInfoUtils.SaveErrInfo(ex);
                    }
                };

                cancelButton.Click += (s, e) => renameWindow.Close();
                // ShowDialog blocks until the window closes, and the button handlers above run
                // while it waits.
                renameWindow.ShowDialog();

                // Runs only after ShowDialog returns, once the rename window has closed.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"创建重命名窗口错误: {ex.Message}");
                MessageManager.Error(LanguageManager.GetLanguageByKey("WindowUtils_OpenRenameWindowFailed"));
                SystemInfoUtils.SaveErrInfo(ex);
            }
        }

        /// <summary>
        /// Win32 API直接操作剪贴板
        /// </summary>
        private static bool CopyTextToClipboardWin32(string text)
        {
            // Null or empty text gives false before the clipboard is opened.
            if (string.IsNullOrEmpty(text))
                return false;

            try
            {
                // 使用Win32 API直接操作剪贴板
                // Opened with this process's main window: with no window, EmptyClipboard leaves the
                // clipboard without an owner and SetClipboardData fails.
                if (!OpenClipboard(Process.GetCurrentProcess().MainWindowHandle))
                    return false;

                try
                {
                    if (!EmptyClipboard())
                        return false;

                    // 分配全局内存
                    IntPtr hGlobal = GlobalAlloc(GMEM_MOVEABLE, (UIntPtr)((text.Length + 1) * 2));
                    // The block requested above holds UTF-16 text plus a terminator: (Length + 1)
                    // * 2 bytes, so "abc" needs 8 bytes.
                    if (hGlobal == IntPtr.Zero)
                        return false;

                    try
                    {
                        // A failed lock means nothing can be written, so the block is released
                        // before returning.
                        IntPtr ptr = GlobalLock(hGlobal);
                        if (ptr == IntPtr.Zero)
                        {
                            GlobalFree(hGlobal);
                            return false;
                        }

                        try
                        {
                            // 复制文本数据
                            Marshal.Copy(text.ToCharArray(), 0, ptr, text.Length);
                            // The two-byte terminator goes right after the characters, at byte
                            // offset Length * 2, which is offset 6 for "abc".
                            Marshal.WriteInt16(ptr, text.Length * 2, 0);
                        }
                        finally
                        {
                            // The block is unlocked before it is passed to SetClipboardData, which
                            // expects an unlocked handle.
                            GlobalUnlock(hGlobal);
                        }

                        // 设置剪贴板数据
                        if (SetClipboardData(CF_UNICODETEXT, hGlobal) == IntPtr.Zero)
                        {
                            // A zero return means the clipboard did not take the handle, so it is
                            // still this method's to free.
                            GlobalFree(hGlobal);
                            return false;
                        }

                        // After this return the system owns the block, and it must not be freed.
                        return true;
                    }
                    catch
                    {
                        // The block is freed on every failure, here when an exception escapes.
                        // Once SetClipboardData has succeeded the system owns the memory, and it
                        // must not be freed.
                        GlobalFree(hGlobal);
                        throw;
                    }
                }
                finally
                {
                    // Runs on every exit after a successful open, including each early return
                    // false inside the try.
                    CloseClipboard();
                }
            }
            catch
            {
                // Any exception becomes false, so CopyTextToClipboard can move on to its next
                // route.
                return false;
            }
        }

        /// <summary>
        /// WPF剪贴板方式
        /// </summary>
        private static bool CopyTextToClipboardWPF(string text)
        {
            try
            {
                // The WPF Clipboard class needs the UI thread, so a call from a worker thread is
                // marshalled through the dispatcher and waits until it finishes.
                if (Application.Current.Dispatcher.CheckAccess())
                {
                    Clipboard.SetText(text);
                }
                else
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Clipboard.SetText(text);
                    });
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 使用DataObject方式
        /// </summary>
        private static bool CopyTextToClipboardDataObject(string text)
        {
            try
            {
                if (Application.Current.Dispatcher.CheckAccess())
                {
                    var dataObject = new DataObject();
                    dataObject.SetData(DataFormats.UnicodeText, text);
                    // Passing true keeps the data on the clipboard after the application exits.
                    Clipboard.SetDataObject(dataObject, true);
                }
                else
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        var dataObject = new DataObject();
                        dataObject.SetData(DataFormats.UnicodeText, text);
                        Clipboard.SetDataObject(dataObject, true);
                    });
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 复制文本到剪贴板，支持重试机制
        /// </summary>
        /// <param name="text">要复制的文本</param>
        /// <param name="maxRetries">最大重试次数</param>
        /// <param name="retryDelay">重试间隔（毫秒）</param>
        public static bool CopyTextToClipboard(string text, int maxRetries = 3, int retryDelay = 100)
        {
            // Null or empty text gives false before any route is tried or any wait happens.
            if (string.IsNullOrEmpty(text))
                return false;

            // 定义多种剪贴板操作方法
            var copyMethods = new Func<string, bool>[]
            {
                CopyTextToClipboardWPF,
                CopyTextToClipboardDataObject,
                CopyTextToClipboardWin32
            };

            // Each round tries WPF, then DataObject, then Win32. A route succeeds only when it
            // returns true and the read-back matches. With the defaults of 3 and 100 there are at
            // most nine attempts and two 100 ms waits. A maxRetries of zero or less returns false
            // without trying.
            for (int retry = 0; retry < maxRetries; retry++)
            {
                // 尝试每种方法
                foreach (var method in copyMethods)
                {
                    try
                    {
                        // A route that returns true but fails the read-back counts as failed, and
                        // the next route is tried.
                        if (method(text))
                        {
                            // 验证复制是否成功
                            if (VerifyClipboardContent(text))
                            {
                                return true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from one route are logged and saved but do not stop the
                        // routes that follow.
                        Console.WriteLine($"复制方法失败: {ex.Message}");
                        SystemInfoUtils.SaveErrInfo(ex);
                    }
                }

                // 如果所有方法都失败，等待一段时间后重试
                if (retry < maxRetries - 1)
                {
                    // Blocks the calling thread for retryDelay milliseconds. There is no wait
                    // after the last round.
                    System.Threading.Tasks.Task.Delay(retryDelay).Wait();
                    
                    // 清空剪贴板准备重试
                    try
                    {
                        // The clipboard is cleared on the UI thread before the next round; a
                        // failed clear is ignored and the retry goes ahead.
                        if (Application.Current.Dispatcher.CheckAccess())
                        {
                            Clipboard.Clear();
                        }
                        else
                        {
                            Application.Current.Dispatcher.Invoke(() => Clipboard.Clear());
                        }
                    }
                    catch { /* 清空失败也继续重试 */ }
                }
            }

            // Reached only when every route failed in every round.
            return false;
        }

        /// <summary>
        /// 验证剪贴板内容是否正确
        /// </summary>
        private static bool VerifyClipboardContent(string expectedText)
        {
            try
            {
                // Read on the UI thread, which the Clipboard class requires. Any exception during
                // the read gives false.
                string clipboardText = null;
                
                if (Application.Current.Dispatcher.CheckAccess())
                {
                    clipboardText = Clipboard.GetText();
                }
                else
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        clipboardText = Clipboard.GetText();
                    });
                }

                // The comparison is exact and case-sensitive, so text changed in any way by
                // another program fails the check.
                return clipboardText == expectedText;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// base64转换为图片
        /// </summary>
        public static BitmapImage Base64ToBitmapImage(string base64)
        {
            // Invalid Base64 makes FromBase64String throw a FormatException, which is not caught
            // here.
            byte[] byteArray = Convert.FromBase64String(base64);
            using (var ms = new MemoryStream(byteArray))
            {
                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                // OnLoad decodes the whole image during EndInit, so the image stays usable after
                // the using block disposes the stream.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.StreamSource = ms;
                bitmapImage.EndInit();
                // A frozen image is read-only and can be used from threads other than the one that
                // created it.
                bitmapImage.Freeze();
                return bitmapImage;
            }
        }
        
        /// <summary>
        /// The visible latency window, if one is open. The window's Closed handler sets this back
        /// to null.
        /// </summary>
        private static System.Windows.Window latencyTestWindow;
        
        public static void OpenLatencyTestWindow(bool showWindow = true)
        {
            // Only hidden runs are throttled. A hidden call three minutes after the last detection
            // returns at once; the same call six minutes after it probes again.
            if (!showWindow && lastDetectionTime.HasValue && (DateTime.Now - lastDetectionTime.Value) < DetectionTimeLimit)
            {
                Console.WriteLine(DetectionTimeLimit.TotalMinutes + "分钟内检测过延迟数据，不在重复检测");
                return;
            }

            // When a window is already showing, it is brought to the front and no second run
            // starts.
            if (latencyTestWindow != null && latencyTestWindow.IsVisible)
            {
                latencyTestWindow.Activate();
                latencyTestWindow.Topmost = true;
                return;
            }

            // The previous run is cancelled and a new source is made. The closures below capture
            // the local cts, so a later call that replaces latencyCts cancels this run instead of
            // redirecting it.
            latencyCts?.Cancel();
            latencyCts = new CancellationTokenSource();
            var cts = latencyCts;
            // Set to true by the first successful probe and never reset. The round loop and the
            // four-second timer both read it.
            bool connection = false;

            var regionCodes = GetRegionCodes();

            // Every per-run table is keyed by the region's display name. bestRegionFound makes
            // sure the best-region step runs at most once per run.
            var regionBlocks = new Dictionary<string, TextBlock>();
            var progressBlocks = new Dictionary<string, ProgressBar>();
            var latencyStats = new Dictionary<string, List<long>>();
            bool bestRegionFound = false;

            // A hidden run builds no controls, so every UI update below is guarded by showWindow.
            if (showWindow)
            {
                latencyTestWindow = new System.Windows.Window
                {
                    Title = LanguageManager.GetLanguageByKey("WindowUtils_LatencyTestTitle"),
                    SizeToContent = SizeToContent.WidthAndHeight,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    ResizeMode = ResizeMode.NoResize,
                    ShowInTaskbar = false,
                    Topmost = true,
                    Background = new SolidColorBrush(Color.FromRgb(250, 250, 250)),
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(0),
                    MinWidth = 400,
                    MinHeight = 300
                };

                // Three auto-sized rows hold the title, the region list and the tip. The title
                // must stay Children[0], because later code finds it by that index.
                var mainGrid = new Grid { Margin = new Thickness(24), MinWidth = 360 };
                mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var title = new TextBlock
                {
                    Text = LanguageManager.GetLanguageByKey("WindowUtils_RegionLatency"),
                    FontSize = 18,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(0, 180, 42)),
                    Margin = new Thickness(0, 0, 0, 20),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left
                };
                mainGrid.Children.Add(title);
                Grid.SetRow(title, 0);

                var listPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical, Margin = new Thickness(0, 0, 0, 20) };
                mainGrid.Children.Add(listPanel);
                Grid.SetRow(listPanel, 1);

                var tip = new TextBlock
                {
                    Text = LanguageManager.GetLanguageByKey("WindowUtils_LatencyTestTip"),
                    FontSize = 13,
                    Foreground = new SolidColorBrush(Color.FromRgb(255, 60, 60)),
                    Margin = new Thickness(0, 16, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                };
                mainGrid.Children.Add(tip);
                Grid.SetRow(tip, 2);

                latencyTestWindow.Content = mainGrid;

                // Closing the window cancels this run's probes and clears the static field, so the
                // next call builds a new window.
                latencyTestWindow.Closed += (s, e2) =>
                {
                    cts.Cancel();
                    latencyTestWindow = null;
                };

                // The window is shown first, and the region rows are added to the visible list
                // after it.
                latencyTestWindow.Show();

                // Each region gets one row with its name, a progress bar and a value text, and an
                // empty sample list.
                foreach (var kv in regionCodes)
                {
                    latencyStats[kv.Key] = new List<long>();
                    var row = new Grid
                    {
                        Margin = new Thickness(0, 5, 0, 5)
                    };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });

                    var regionText = new TextBlock
                    {
                        Text = kv.Key,
                        FontSize = 15,
                        Foreground = new SolidColorBrush(Color.FromRgb(60, 60, 60)),
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                        TextWrapping = TextWrapping.NoWrap,
                        Margin = new Thickness(0, 2, 0, 2)
                    };
                    row.Children.Add(regionText);
                    Grid.SetColumn(regionText, 0);

                    // The bar stays indeterminate until the first result arrives. Its maximum of
                    // 2000 matches the clamp used when results are shown.
                    var progress = new ProgressBar
                    {
                        IsIndeterminate = true,
                        Height = 12,
                        Minimum = 0,
                        Maximum = 2000,
                        Margin = new Thickness(8, 4, 8, 4),
                        Foreground = new SolidColorBrush(Color.FromRgb(80, 160, 255)),
                        Background = new SolidColorBrush(Color.FromRgb(230, 230, 230)),
                        VerticalAlignment = System.Windows.VerticalAlignment.Center
                    };
                    row.Children.Add(progress);
                    Grid.SetColumn(progress, 1);
                    progressBlocks[kv.Key] = progress;

                    var valueText = new TextBlock
                    {
                        Text = LanguageManager.GetLanguageByKey("WindowUtils_Testing"),
                        FontSize = 15,
                        Foreground = new SolidColorBrush(Color.FromRgb(80, 160, 255)),
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                        MinWidth = 70,
                        Margin = new Thickness(0, 2, 0, 2)
                    };
                    row.Children.Add(valueText);
                    Grid.SetColumn(valueText, 2);
                    regionBlocks[kv.Key] = valueText;

                    listPanel.Children.Add(row);
                }
            }
            else
            {
                // A hidden run only prepares the sample lists, because no controls exist.
                foreach (var kv in regionCodes)
                {
                    latencyStats[kv.Key] = new List<long>();
                }
            }

            // Runs the probe rounds on a thread-pool thread, so the caller returns at once.
            System.Threading.Tasks.Task.Run(async () =>
            {
                // Counts finished rounds, so the best region is chosen at the end of the third
                // one.
                int stableCount = 0;
                while (!cts.IsCancellationRequested)
                {
                    // Each round starts one probe per region without waiting for it. Because
                    // rounds are two seconds apart, a slow probe can overlap with the next round.
                    foreach (var kv in regionCodes)
                    {
                        string region = kv.Key;
                        string url = "https://" + kv.Value + ".api.cognitive.microsoft.com/";
                        _ = System.Threading.Tasks.Task.Run(async () =>
                        {
                            // Latency is the time until any response arrives, because GetAsync
                            // does not throw on an HTTP error status. A network failure or a
                            // cancellation gives -1.
                            long latency = -1;
                            try
                            {
                                var sw = System.Diagnostics.Stopwatch.StartNew();
                                using (var httpClient = new System.Net.Http.HttpClient())
                                {
                                    await httpClient.GetAsync(url, cts.Token);
                                    sw.Stop();
                                    latency = sw.ElapsedMilliseconds;
                                }
                            }
                            catch
                            {
                                latency = -1;
                            }
                            // Results are applied on the UI thread, which owns the controls and
                            // the sample lists. A run cancelled in the meantime changes nothing.
                            await Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                if (cts.IsCancellationRequested) return;
                                if (latency >= 0)
                                {
                                    if (showWindow)
                                    {
                                        regionBlocks[region].Text = $"{latency} ms";
                                        // Under 200 ms is green, 200 to 499 ms is amber and 500 ms
                                        // or more is red; 350 ms shows amber.
                                        regionBlocks[region].Foreground = new SolidColorBrush(
                                            latency < 200 ? Color.FromRgb(0, 180, 42) :
                                            latency < 500 ? Color.FromRgb(255, 180, 0) :
                                            Color.FromRgb(255, 60, 60));
                                        progressBlocks[region].IsIndeterminate = false;
                                        // The bar is clamped to its maximum, so a 2600 ms result
                                        // fills it at 2000.
                                        progressBlocks[region].Value = Math.Min(latency, 2000);
                                        progressBlocks[region].Foreground = new SolidColorBrush(
                                            latency < 200 ? Color.FromRgb(0, 180, 42) :
                                            latency < 500 ? Color.FromRgb(255, 180, 0) :
                                            Color.FromRgb(255, 60, 60));
                                        // Until a best region is chosen, each success puts the
                                        // default title text and colour back.
                                        if (!bestRegionFound)
                                        {
                                            var title = (latencyTestWindow.Content as Grid)?.Children[0] as TextBlock;
                                            if (title != null)
                                            {
                                                title.Text = LanguageManager.GetLanguageByKey("WindowUtils_RegionLatency");
                                                title.Foreground = new SolidColorBrush(Color.FromRgb(0, 180, 42));
                                            }
                                        }
                                    }
                                    // Only the last five samples are kept; adding a sixth drops
                                    // the oldest.
                                    latencyStats[region].Add(latency);
                                    if (latencyStats[region].Count > 5)
                                        latencyStats[region].RemoveAt(0);
                                    connection = true;
                                }
                                else
                                {
                                    // Failed probes update the display but add nothing to the
                                    // samples, so the samples only ever hold successful timings.
                                    if (showWindow)
                                    {
                                        regionBlocks[region].Text = LanguageManager.GetLanguageByKey("WindowUtils_TestFailed");
                                        regionBlocks[region].Foreground = new SolidColorBrush(Color.FromRgb(200, 0, 0));
                                        progressBlocks[region].IsIndeterminate = false;
                                        progressBlocks[region].Value = 0;
                                        progressBlocks[region].Foreground = new SolidColorBrush(Color.FromRgb(200, 0, 0));
                                    }
                                }
                            });
                        });
                    }
                    // The selection runs once, at the end of the third round and only if some
                    // probe has succeeded. The third round's probes have just been started, so
                    // their results may not be counted yet.
                    stableCount++;
                    if (stableCount >= 3 && !bestRegionFound && connection)
                    {
                        bestRegionFound = true;
                        // Regions without a successful sample are left out, and the lowest average
                        // wins. For samples 120, 140 and 160 the average is 140. The samples are
                        // read on the UI thread, where the probes add and remove them.
                        var avg = await Application.Current.Dispatcher.InvokeAsync(() => latencyStats
                            .Where(kv => kv.Value.Count > 0)
                            .Select(kv => new { Region = kv.Key, AverageLatency = kv.Value.Average() })
                            .OrderBy(x => x.AverageLatency)
                            .ToList());

                        if (avg.Any())
                        {
                            // The list is ordered by average, so the first entry is the region
                            // with the lowest mean latency.
                            var bestRegion = avg.First();
                            await Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                if (cts.IsCancellationRequested) return;

                                // 保存最佳区域的regionCode
                                var jsonData = new JObject();
                                // The display name is turned back into its region code before it
                                // is posted to the server.
                                jsonData["regionCode"] = regionCodes[bestRegion.Region];
                                HttpUtil.HttpPost("/meInfo/updateRegionCode", jsonData, null, null);
                                
                                // Recorded before the hidden-run check, so hidden and visible runs
                                // both reset the throttle window.
                                lastDetectionTime = DateTime.Now;
                                
                                // A hidden run stops as soon as the result is saved. A visible run
                                // keeps probing until its window closes.
                                if (!showWindow)
                                {
                                    cts.Cancel();
                                    return;
                                }
                                
                                // 存在延迟均失败的区域时，标题显示网络受限提示
                                if (latencyStats.Any(region => region.Value.Count == 0 || region.Value.All(latency => latency < 0)))
                                {
                                    // Failed probes are never stored, so a region counts here only
                                    // when none of its probes has succeeded yet.
                                    var title = (latencyTestWindow.Content as Grid)?.Children[0] as TextBlock;
                                    if (title != null)
                                    {
                                        title.Text = LanguageManager.GetLanguageByKey("WindowUtils_NetworkRestricted");
                                        title.Foreground = new SolidColorBrush(Color.FromRgb(255, 180, 0));
                                    }
                                }
                                // The average is shown with no decimals, so 140.4 is displayed as
                                // "140".
                                MessageManager.Info(string.Format(LanguageManager.GetLanguageByKey("WindowUtils_DetectionComplete"), bestRegion.Region, bestRegion.AverageLatency.ToString("F0")));
                            });
                        }
                        else
                        {
                            // Reached when no region has any sample. The failure is reported, the
                            // run is cancelled and the window is closed.
                            await Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                if (cts.IsCancellationRequested) return;

                                if (showWindow)
                                {
                                    var title = (latencyTestWindow.Content as Grid)?.Children[0] as TextBlock;
                                    if (title != null)
                                    {
                                        title.Text = LanguageManager.GetLanguageByKey("WindowUtils_NetworkConnectionFailed");
                                        title.Foreground = new SolidColorBrush(Color.FromRgb(254, 0, 0));
                                    }
                                }
                                HandyControl.Controls.MessageBox.Show(LanguageManager.GetLanguageByKey("WindowUtils_NetworkConnectionFailed"), LanguageManager.GetLanguageByKey("WindowUtils_NetworkConnectionFailedTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                                cts.Cancel();
                                if (latencyTestWindow != null)
                                {
                                    latencyTestWindow.Close();
                                }
                            });
                        }
                    }

                    // Cancelling the token ends this wait with an exception, which ends the loop.
                    // The while check covers cancellation that happens between rounds.
                    await System.Threading.Tasks.Task.Delay(2000, cts.Token);
                }
            });

            // A separate timer that checks for a total failure four seconds after the run starts.
            System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    await System.Threading.Tasks.Task.Delay(4000, cts.Token);
                    // The failure is reported only when no probe has succeeded, no region has been
                    // chosen and the run is still active, for example when every endpoint is
                    // unreachable.
                    if (!bestRegionFound && !cts.IsCancellationRequested && !connection)
                    {
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            if (cts.IsCancellationRequested) return;

                            if (showWindow)
                            {
                                var title = (latencyTestWindow.Content as Grid)?.Children[0] as TextBlock;
                                if (title != null)
                                {
                                    title.Text = LanguageManager.GetLanguageByKey("WindowUtils_NetworkConnectionFailed");
                                    title.Foreground = new SolidColorBrush(Color.FromRgb(254, 0, 0));
                                }
                            }

                            HandyControl.Controls.MessageBox.Show(LanguageManager.GetLanguageByKey("WindowUtils_NetworkConnectionFailed"), LanguageManager.GetLanguageByKey("WindowUtils_NetworkConnectionTimeout"), MessageBoxButton.OK, MessageBoxImage.Warning);
                            cts.Cancel();
                            if (latencyTestWindow != null)
                            {
                                latencyTestWindow.Close();
                            }
                        });
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    // Cancellation during the wait is expected and ignored. Any other exception is
                    // saved to the error log.
                    SystemInfoUtils.SaveErrInfo(ex);
                }
            });
        }

        // 重启应用程序
        public static void RestartApplication()
        {
            //创建一个新窗口并显示，之后关闭MainWindow窗口
            var window = new MainWindow();
            // The new main window is shown before any other window closes, so the application
            // keeps a window open the whole time.
            if (window != null)
            {
                //显示新窗口
                window.Show();
                //新窗口总在最上方显示
                window.WindowState = WindowState.Normal;
                // Turning Topmost on and then off brings the window to the front without keeping
                // it above other windows.
                window.Topmost = true;
                window.Topmost = false;
                window.Focus();
                // Every other window closes, including the old main window, and each one is closed
                // with CloseExit set to false.
                CloseAllActivityWin(window);
            }
        }
    }
}
