/*
 * Creates one CoreWebView2Environment on demand and shares it with every caller that gets it,
 * using an app-specific user data folder. GetEnvironmentAsync returns the cached environment,
 * awaits an initialization task already in flight, or starts one under _lock.
 * InitializeEnvironmentAsync runs the creation directly when called on the UI thread, and
 * otherwise on a new STA thread that pumps messages. InitializeEnvironmentInternalAsync picks the
 * folder and calls CoreWebView2Environment.CreateAsync. On failure the shared state is cleared so
 * a later call can start over, a message containing RPC_E_CHANGED_MODE gets one attempt dispatched
 * to the UI thread, and at most MAX_RETRY_COUNT recursive retries follow.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using System.Threading;

namespace fenvolix.Utils
{
    /// <summary>
    /// WebView2环境管理器，确保整个应用程序中WebView2环境的线程安全访问
    /// </summary>
    public static class WebView2EnvironmentManager
    {
        /// <summary>
        /// Cached result; once set, GetEnvironmentAsync returns it on the first check without
        /// taking the lock.
        /// </summary>
        private static CoreWebView2Environment _environment;
        /// <summary>
        /// Guards the check-and-start of _initTask, so callers passing through the lock together
        /// create a single task between them.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Set when a task is started and cleared only on failure; together with _initTask it keeps
        /// another caller from starting a second task.
        /// </summary>
        private static bool _isInitialized = false;
        private static Task<CoreWebView2Environment> _initTask = null;
        /// <summary>
        /// _retryCount is only ever incremented, so after two retries in total across all calls, a
        /// later failure throws without retrying.
        /// </summary>
        private const int MAX_RETRY_COUNT = 2;
        private static int _retryCount = 0;
        /// <summary>
        /// Makes the UI-thread fallback for RPC_E_CHANGED_MODE happen at most once in the process.
        /// </summary>
        private static bool _triedUiThreadInit = false;

        /// <summary>
        /// 获取WebView2环境，确保在正确的线程上初始化
        /// </summary>
        public static async Task<CoreWebView2Environment> GetEnvironmentAsync()
        {
            try
            {
                // 如果已经初始化完成，直接返回
                if (_environment != null)
                {
                    return _environment;
                }

                // 如果有另一个线程正在初始化，等待它完成
                var sharedTask = _initTask;
                // The task is copied to a local so the failure handling below compares against the
                // exact task awaited, even if another caller has replaced _initTask meanwhile.
                if (sharedTask != null)
                {
                    try
                    {
                        // If the shared task fails, the error is logged and, unless a retry has
                        // already replaced it, both fields are cleared. Execution then falls
                        // through so this caller can start a fresh initialization or await the
                        // retry.
                        return await sharedTask;
                    }
                    catch (Exception ex)
                    {
                        SystemInfoUtils.SaveErrInfo(ex);
                        // 如果任务失败，重置初始化状态
                        lock (_lock)
                        {
                            // Clears the state only if no other caller has already started a newer
                            // task after this one failed.
                            if (_initTask == sharedTask)
                            {
                                _initTask = null;
                                _isInitialized = false;
                            }
                        }
                    }
                }

                // 开始初始化新的环境
                lock (_lock)
                {
                    // Example: two callers arrive together; the first sets both fields and starts
                    // the task, the second finds _initTask set, skips this block and awaits the
                    // same task below.
                    if (_environment == null && _initTask == null && !_isInitialized)
                    {
                        _isInitialized = true;
                        _initTask = InitializeEnvironmentAsync();
                    }
                }

                // 等待初始化完成
                if (_initTask != null)
                {
                    // The field is read again outside the lock, so this caller awaits whichever
                    // task is current at that moment.
                    try
                    {
                        _environment = await _initTask;
                        return _environment;
                    }
                    catch (Exception ex)
                    {
                        SystemInfoUtils.SaveErrInfo(ex);

                        // 重置状态，允许重试
                        _isInitialized = false;
                        // Clearing both fields lets the recursive retry below, or any later call,
                        // pass the check under the lock and start a new task.
                        _initTask = null;

                        // 检查是否是RPC_E_CHANGED_MODE错误
                        if (ex.Message.Contains("RPC_E_CHANGED_MODE") && !_triedUiThreadInit && Application.Current != null)
                        {
                            // 尝试强制在UI线程上初始化
                            _triedUiThreadInit = true;
                            // Bypasses InitializeEnvironmentAsync's thread choice and runs
                            // creation on the UI thread through the dispatcher; the result comes
                            // back through a TaskCompletionSource.
                            try
                            {
                                // 创建一个新的TaskCompletionSource来在UI线程上初始化
                                var tcs = new TaskCompletionSource<CoreWebView2Environment>();

                                // 在UI线程上调用初始化方法
                                Application.Current.Dispatcher.BeginInvoke(new Action(async () =>
                                {
                                    // The lambda is async void, so without this try/catch an
                                    // exception would never reach tcs and the await on tcs.Task
                                    // would not complete.
                                    try
                                    {
                                        var result = await InitializeEnvironmentInternalAsync();
                                        tcs.SetResult(result);
                                    }
                                    catch (Exception innerEx)
                                    {
                                        tcs.SetException(innerEx);
                                    }
                                }));

                                _environment = await tcs.Task;
                                return _environment;
                            }
                            catch (Exception uiEx)
                            {
                                // A failed UI-thread attempt falls through to the ordinary retry
                                // check below.
                                SystemInfoUtils.SaveErrInfo(uiEx);
                            }
                        }

                        // 如果重试次数未超过限制，则重试
                        if (_retryCount < MAX_RETRY_COUNT)
                        {
                            // Example: first failure moves _retryCount from 0 to 1 and recurses,
                            // second moves it to 2 and recurses, third finds 2 < 2 false and
                            // throws.
                            _retryCount++;
                            return await GetEnvironmentAsync();
                        }

                        // 如果重试失败，抛出异常
                        throw new Exception($"WebView2环境初始化失败，已重试{_retryCount}次: {ex.Message}", ex);
                    }
                }

                // Reached when the task that the lock above found was cleared before this check,
                // because the caller that started it saw it fail.
                throw new Exception("WebView2环境初始化失败: 初始化任务未正确创建");
            }
            catch (Exception ex)
            {
                // Exceptions thrown from the inner catch blocks also land here, so a failure after
                // retries is wrapped again and messages nest across each recursion level.
                SystemInfoUtils.SaveErrInfo(ex);
                throw new Exception("环境初始化失败: " + ex.Message + "\n请关闭程序重新打开运行程序重试。", ex);
            }
        }

        /// <summary>
        /// 在专用STA线程上初始化WebView2环境
        /// </summary>
        private static async Task<CoreWebView2Environment> InitializeEnvironmentAsync()
        {
            // Creation runs on the UI thread when called there; any other caller, including a
            // thread-pool thread, gets a dedicated STA thread.
            try
            {
                // 检查当前应用程序和线程状态
                if (Application.Current != null && Thread.CurrentThread == Application.Current.Dispatcher.Thread) // UI线程
                {
                    // 如果已经在UI线程上，直接初始化
                    return await InitializeEnvironmentInternalAsync();
                }
                else
                {
                    // 创建一个新的TaskCompletionSource来在STA线程上初始化
                    var tcs = new TaskCompletionSource<CoreWebView2Environment>();

                    // 创建并启动一个新的STA线程
                    Thread staThread = new(() =>
                    {
                        // Everything on the STA thread is reported through tcs, since an exception
                        // escaping a thread's start method would not reach the awaiting caller.
                        try
                        {
                            // 创建一个新的SynchronizationContext以确保异步操作正确完成
                            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());

                            // 在STA线程上执行初始化
                            Task<CoreWebView2Environment> initTask = InitializeEnvironmentInternalAsync();
                            // The plain SynchronizationContext set above posts the init method's
                            // continuations to the thread pool, but the creation itself completes
                            // through this thread's message queue. The thread therefore pumps
                            // messages until the task ends, instead of blocking.
                            var frame = new DispatcherFrame();
                            // When initTask ends, whether it succeeded or failed, a callback
                            // posted to this thread's dispatcher clears frame.Continue, which lets
                            // PushFrame return.
                            initTask.ContinueWith(_ => frame.Dispatcher.BeginInvoke(new Action(() => frame.Continue = false)));
                            Dispatcher.PushFrame(frame); // 等待初始化完成

                            // 设置结果
                            tcs.SetResult(initTask.Result);
                        }
                        catch (Exception ex)
                        {
                            // initTask.Result wraps a fault in AggregateException; unwrapping
                            // passes the original exception on, so GetEnvironmentAsync's
                            // RPC_E_CHANGED_MODE message check sees its text.
                            if (ex is AggregateException aggEx && aggEx.InnerException != null)
                            {
                                tcs.SetException(aggEx.InnerException);
                            }
                            else
                            {
                                tcs.SetException(ex);
                            }
                        }
                    });

                    // 设置线程为STA
                    staThread.SetApartmentState(ApartmentState.STA);
                    // SetApartmentState must be called before Start, as .NET rejects it on a
                    // thread that has already started.
                    staThread.Start();

                    // 等待初始化完成
                    return await tcs.Task;
                }
            }
            catch (Exception ex)
            {
                // Rethrowing with a bare throw keeps the original stack trace for
                // GetEnvironmentAsync.
                SystemInfoUtils.SaveErrInfo(ex);
                throw;
            }
        }

        /// <summary>
        /// 内部方法，实际创建WebView2环境
        /// </summary>
        private static async Task<CoreWebView2Environment> InitializeEnvironmentInternalAsync()
        {
            string userDataFolder = "";
            try
            {
                // Default options are passed unchanged to CreateAsync.
                var options = new CoreWebView2EnvironmentOptions();

                // 使用应用程序特定的用户数据文件夹
                userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "obnorex-win",
                    "WebView2Data"
                );

                // 确保文件夹存在
                try
                {
                    // Folders are tried in order: local application data, then common application
                    // data, then the temp path, each only after the previous one failed to be
                    // created.
                    if (!Directory.Exists(userDataFolder))
                    {
                        Directory.CreateDirectory(userDataFolder);
                    }
                }
                catch (Exception folderEx)
                {
                    SystemInfoUtils.SaveErrInfo(folderEx);

                    // 尝试使用备用目录
                    userDataFolder = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "obnorex-win-webview2-backup"
                    );

                    try
                    {
                        if (!Directory.Exists(userDataFolder))
                        {
                            Directory.CreateDirectory(userDataFolder);
                        }
                    }
                    catch (Exception backupEx)
                    {
                        SystemInfoUtils.SaveErrInfo(backupEx);

                        // 如果还是失败，使用临时目录
                        userDataFolder = Path.Combine(
                            Path.GetTempPath(),
                            "obnorex-win-webview2-temp"
                        );

                        // The last fallback has no handler of its own, so a failure here goes to
                        // the outer catch below.
                        if (!Directory.Exists(userDataFolder))
                        {
                            Directory.CreateDirectory(userDataFolder);
                        }
                    }
                }

                // 创建WebView2环境，使用默认的Edge运行时
                return await CoreWebView2Environment.CreateAsync(
                    null, // 使用默认的WebView2运行时
                    userDataFolder,
                    options
                );
            }
            catch (Exception ex)
            {
                // The message text decides the error: one containing 0x8007139F, or "webview2" or
                // "runtime" in any case, gets reinstall advice; anything else gets the generic
                // advice to run as administrator.
                SystemInfoUtils.SaveErrInfo(ex);

                // 检查是否是运行时未找到的错误
                if (ex.Message.Contains("0x8007139F") ||
                    ex.Message.Contains("HRESULT: 0x8007139F") ||
                    ex.Message.ToLower().Contains("webview2") ||
                    ex.Message.ToLower().Contains("runtime"))
                {
                    // Both thrown exceptions keep the original as InnerException.
                    throw new Exception("WebView2运行时可能未正确安装。请尝试重新安装WebView2运行时或以管理员身份运行应用程序。", ex);
                }

                throw new Exception("环境初始化失败: " + ex.Message + "\n请关闭程序后右键图标选择以【管理员身份运行】重新打开运行程序重试。", ex);
            }
        }
    }
}
