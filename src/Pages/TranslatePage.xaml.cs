/*
 * Captures system or microphone audio and streams it to the Speech SDK for continuous recognition
 * or translation. It shows live and final results and records each session to an MP3 file and a
 * text file. Pause, resume and stop go through HandleTranslationStateChange, which serializes
 * transitions, tears resources down with ReleaseResourcesAsync and brings them back with
 * StartSystemAudioTranslation. Each capture buffer is resampled to 16 kHz 16-bit mono and pushed
 * both to the recognizer's input stream and to the MP3 writer, which a shared lock guards. A
 * backend reached over HTTP supplies the service key and region, receives a keepup every 30
 * seconds and is told when a session ends, and repeated failures there pause the session.
 * _costType picks the mode: "5" only recognizes, "15" and "24" auto-detect the source language,
 * and the rest translate from one fixed source language.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.CognitiveServices.Speech.Translation;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using fenvolix.Utils;
using Microsoft.CognitiveServices.Speech.Audio;
using Microsoft.CognitiveServices.Speech;
using NAudio.Wave.SampleProviders;
using NAudio.Lame;
using System.Windows.Shell;
using System.Runtime;
using Newtonsoft.Json.Linq;
using System.Text;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Dsp;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using System.Net.Http;
using System.Windows.Input;
using Microsoft.Win32;
using fenvolix.Pages;
using System.Threading;
using System.Runtime.CompilerServices;

namespace fenvolix.Pages
{
    public partial class TranslatePage : Page
    {
        #region 字段声明
        /// <summary>
        /// Static, so every instance of the page shares it and the most recently constructed page's
        /// window wins. It is used to swap the page in and out of the main window's frame, to hide
        /// and show that window, and to refresh the balance after a keepup.
        /// </summary>
        private static MainWindow _mainWin;
        /// <summary>
        /// Only one of the two recognizers is live at a time: this one in mode "5",
        /// _translationRecognizer in every other mode. Both are created in
        /// StartSystemAudioTranslation and disposed and nulled in ReleaseResourcesAsync.
        /// </summary>
        private SpeechRecognizer _speechRecognizer;
        private TranslationRecognizer _translationRecognizer;
        /// <summary>
        /// At most one of the two capture objects exists, chosen in SetupAudioCapture by the
        /// IsComputerAudioSelected setting. HandleAudioData takes the input wave format from
        /// whichever one is non-null.
        /// </summary>
        private WasapiLoopbackCapture _wasapiLoopbackCapture;
        private WasapiCapture _wasapiCapture;
        /// <summary>
        /// Set in InitializeTranslation and cleared only by a stop. It stays true across a pause,
        /// which _isPaused tracks. Together they give the start button its three actions: start,
        /// pause and resume.
        /// </summary>
        private bool _isTranslating;
        private bool _isPaused;
        private bool _isProcessingAudio = false;
        private bool _isClosing = false;
        /// <summary>
        /// Quick check that drops an overlapping transition request at once. The semaphore below
        /// backs it up with a bounded 100 ms wait.
        /// </summary>
        private bool _isStateTransitioning = false;
        private SemaphoreSlim _stateTransitionLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Shared between the capture thread, which writes audio through _currentMp3Writer, and the
        /// release, reopen and flush paths that replace or dispose that writer.
        /// </summary>
        private readonly object _audioWriterLock = new object();
        private string _subscriptionKey;
        private string _region;
        private string _sourceLanguage;
        private string _targetLanguage;
        /// <summary>
        /// Returned by the backend in InitAzure's second request and sent with every keepup and end
        /// call.
        /// </summary>
        private string _keepupKey;
        /// <summary>
        /// Counts failed backend replies in a row. A successful keepup resets it to zero, and
        /// HttpRequestFail compares it against 3 or 10 to decide when to pause.
        /// </summary>
        private int _keepupFailCnt;
        /// <summary>
        /// Mode code passed in by the caller. It is compared as a string throughout against "5",
        /// "7", "11", "15" and "24".
        /// </summary>
        private string _costType;
        private LameMP3FileWriter _currentMp3Writer;
        /// <summary>
        /// Path of the session's MP3. The text log sits beside it with the same name and a .txt
        /// extension. InitializeTranslation nulls it before a fresh start, which forces new files.
        /// </summary>
        private string _currentAudioFilePath;
        private StreamWriter _currentTextWriter;
        /// <summary>
        /// Fed 16 kHz 16-bit mono PCM by HandleAudioData. The recognizer's AudioConfig reads from
        /// it, so both sides must agree on that format.
        /// </summary>
        private PushAudioInputStream _pushStream;
        /// <summary>
        /// Ticks every second while running to advance the elapsed-time display and the no-activity
        /// counter.
        /// </summary>
        private readonly DispatcherTimer _statusTimer;
        /// <summary>
        /// Ticks every 30 seconds and sends a keepup to the backend while a session runs unpaused.
        /// </summary>
        private readonly DispatcherTimer _keepupTimer;
        /// <summary>
        /// Created together with the floating window. It collapses the toolbar 3 seconds after the
        /// mouse leaves that window.
        /// </summary>
        private DispatcherTimer _toolbarHideTimer;
        private bool _isToolbarVisible = true;
        /// <summary>
        /// Counts status ticks since the last live or final result. UpdateIntermediateResult and
        /// AddTranslationResult reset it to 0.
        /// </summary>
        private int _noActivityCounter = 0;
        /// <summary>
        /// Sum of running seconds. The status timer adds to it only while unpaused, and
        /// InitializeTranslation resets it.
        /// </summary>
        private TimeSpan _totalTranslationTime = TimeSpan.Zero;
        /// <summary>
        /// Cleared by any mouse-wheel scroll. It is set again when the view reaches the bottom,
        /// when the state turns to running, or when the history is cleared.
        /// </summary>
        private bool _shouldAutoScroll = true;
        /// <summary>
        /// Given as Name to the entry TextBlocks so that ApplySettings can tell original lines from
        /// translation lines when restyling.
        /// </summary>
        private string _sourceTextName = "sourceText";
        private string _translatedTextName = "translatedText";
        /// <summary>
        /// Built on the first switch to floating mode and reused afterwards. The page is moved
        /// between this window's Content and the main window's frame.
        /// </summary>
        public Window _floatWindow;
        public bool IsTranslating => _isTranslating;
        public bool IsPaused => _isPaused;
        public string CostType => _costType;
        #endregion

        /// <summary>
        /// InitializeComponent must run before anything here touches named controls, and
        /// ApplySettings comes last because it restyles controls the earlier steps have set up. The
        /// timers are created here but stay stopped until InitializeTranslation or
        /// UpdateTranslationStateAsync starts them.
        /// </summary>
        public TranslatePage(MainWindow mainWin, string costType)
        {
            _mainWin = mainWin;

            // Must be stored before InitializeLanguageComboBoxes and ApplySettings run, because
            // both branch on the mode.
            _costType = costType;
            Console.WriteLine("模式类型：" + costType);
            InitializeComponent();
            InitializeLanguageComboBoxes();
            _statusTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _statusTimer.Tick += StatusTimer_Tick;


            _keepupTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(30)
            };
            _keepupTimer.Tick += KeepupTimer_Tick;
            // Sets the idle look: a grey light and waiting texts. The UpdateCurrentTranslation
            // call only clears the history if the localized text contains one of the phrases it
            // checks for, and then scrolls.
            StatusIndicator.Fill = Brushes.Gray;
            StatusTooltip.Text = LanguageManager.GetLanguageByKey("TranslatePage_StatusNotStarted");
            StatusText.Text = LanguageManager.GetLanguageByKey("TranslatePage_StatusWaiting");
            UpdateCurrentTranslation(LanguageManager.GetLanguageByKey("TranslatePage_StatusWaiting"));

            MainScrollViewer.ScrollChanged += MainScrollViewer_ScrollChanged;
            MainScrollViewer.PreviewMouseWheel += MainScrollViewer_PreviewMouseWheel;
            // Loaded can fire again when the page is re-parented between windows, so the work in
            // TranslatePage_Loaded may repeat, including its mode message.
            this.Loaded += TranslatePage_Loaded;
            ApplySettings();
        }

        private void TranslatePage_Loaded(object sender, RoutedEventArgs e)
        {
            // Reload pulls in values that other windows, such as the settings dialog, have saved
            // before the preview colors are read from them.
            Properties.Settings.Default.Reload();
            PreviewSourceText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Properties.Settings.Default.OriginalTextColor));
            PreviewTranslatedText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Properties.Settings.Default.TranslationTextColor));

            // Only the five known mode codes show a message, and any other code shows nothing.
            // Modes "15" and "24" also reveal a mode-specific text block that stays visible
            // afterwards.
            switch (_costType)
            {
                case "11":
                    MessageManager.Success(LanguageManager.GetLanguageByKey("TranslatePage_SelectedHighPrecision"));
                    break;
                case "7":
                    MessageManager.Success(LanguageManager.GetLanguageByKey("TranslatePage_SelectedStandard"));
                    break;
                case "5":
                    MessageManager.Success(LanguageManager.GetLanguageByKey("TranslatePage_SelectedRecognition"));
                    break;
                case "15":
                    MessageManager.Success(LanguageManager.GetLanguageByKey("TranslatePage_SelectedMultiLanguage"));
                    CostType15_TextBlock.Visibility = Visibility.Visible;
                    break;
                case "24":
                    MessageManager.Success(LanguageManager.GetLanguageByKey("TranslatePage_SelectedMultiLanguage2"));
                    CostType24_TextBlock.Visibility = Visibility.Visible;
                    break;
            }
            UpdateAudioSourceDisplay();

            // The false argument is passed through to WindowUtils unchanged, and
            // StartSystemAudioTranslation makes the same call again before each start.
            fenvolix.Utils.WindowUtils.OpenLatencyTestWindow(false);
        }

        /// <summary>
        /// Sets _sourceLanguage, _targetLanguage and their labels from saved settings, adjusted per
        /// mode. Mode "5" hides the target and swap controls and leaves the target empty. Mode "15"
        /// replaces the single source with the saved comma-separated list, such as "en-US,ja-JP",
        /// and its names. Mode "24" stores and shows "Auto". If reading settings throws, the codes
        /// fall back to en-US and zh-Hans, and the labels keep whatever they held.
        /// </summary>
        private void InitializeLanguageComboBoxes()
        {
            try
            {
                // 设置默认语言
                _sourceLanguage = Properties.Settings.Default.SourceLanguage;
                SourceLanguageText.Text = Properties.Settings.Default.SourceLanguageName;
                if (_costType == "5")
                {
                    TargetLanguageButton.Visibility = Visibility.Collapsed;
                    SwitchLanguageButton.Visibility = Visibility.Collapsed;
                    PreviewTranslatedText.Visibility = Visibility.Collapsed;
                    _targetLanguage = string.Empty;
                }
                else
                {
                    TargetLanguageButton.Visibility = Visibility.Visible;
                    _targetLanguage = Properties.Settings.Default.TargetLanguage;
                    TargetLanguageText.Text = Properties.Settings.Default.TargetLanguageName;
                }
                // Runs after the target branch, so mode "15" keeps a normal single target while
                // its source becomes the multi-language list.
                if (_costType == "15")
                {
                    _sourceLanguage = Properties.Settings.Default.SourceLanguages;
                    SourceLanguageText.Text = Properties.Settings.Default.SourceLanguageNames;
                }
                else if (_costType == "24")
                {
                    _sourceLanguage = "Auto";
                    SourceLanguageText.Text = "Auto";
                }
                
            }
            catch (Exception ex)
            {
                Console.WriteLine("初始化语言选择错误: " + ex.Message);
                MessageManager.Error("初始化语言选择失败: " + ex.Message);
                // 使用默认语言
                _sourceLanguage = "en-US";
                _targetLanguage = "zh-Hans";
                fenvolix.Utils.SystemInfoUtils.SaveErrInfo(ex);
            }
        }

        /// <summary>
        /// Returns early when stopped or paused, so the backend only hears from a session that is
        /// actively running.
        /// </summary>
        private void KeepupTimer_Tick(object sender, EventArgs e)
        {
            if (!_isTranslating || _isPaused)
            {
                return;
            }
            Keepup();
        }

        /// <summary>
        /// Runs on the UI thread, since it is a DispatcherTimer tick. A stopped or paused session
        /// leaves the clock and counter untouched.
        /// </summary>
        private void StatusTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (!_isTranslating || _isPaused)
                {
                    return;
                }

                // 更新翻译时长显示
                _totalTranslationTime = _totalTranslationTime.Add(TimeSpan.FromSeconds(1));
                // Each tick adds exactly one second rather than measuring wall time, so a late
                // tick still counts as one. Example: after 3,725 ticks the display reads 01:02:05.
                string timeDisplay = $"{_totalTranslationTime.Hours:D2}:{_totalTranslationTime.Minutes:D2}:{_totalTranslationTime.Seconds:D2}";
                TimeDisplay.Text = timeDisplay;

                // 检查是否长时间没有新的活动（超过15秒）
                _noActivityCounter++;
                // The warning first fires at 15 silent ticks. The modulo check then repeats it
                // only at 30, 45 and so on, and any result resets the count to 0.
                if (_noActivityCounter >= 15)
                {
                    // 显示等待音频输入的提示
                    Dispatcher.Invoke(() =>
                    {
                        // This Invoke is already on the UI thread, so it runs synchronously. The
                        // pause check is repeated inside it.
                        if (!_isPaused)
                        {
                            if (_noActivityCounter % 15 == 0)
                            {
                                StatusIndicator.Fill = Brushes.Gray;
                                StatusTooltip.Text = LanguageManager.GetLanguageByKey("TranslatePage_WaitingAudioInput");
                                StatusText.Text = LanguageManager.GetLanguageByKey("TranslatePage_WaitingAudioInput");
                                MessageManager.Warning(LanguageManager.GetLanguageByKey("TranslatePage_WaitingAudioInput"));
                            }
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"状态监控错误: {ex.Message}");
                fenvolix.Utils.SystemInfoUtils.SaveErrInfo(ex);

            }
        }

        // 释放翻译资源
        private async Task ReleaseResourcesAsync()
        {
            // Order matters. The recognizer stops first so that it no longer reads the push
            // stream, then capture stops so that no further DataAvailable callbacks arrive, then
            // the stream and the file writers close. The audio-source selector is shown again
            // here, and StartSystemAudioTranslation hides it on the next start.
            try
            {
                AudioSourceBorder.Visibility = Visibility.Visible;

                // The mode decides which recognizer field to stop. The other one is null in that
                // mode, because StartSystemAudioTranslation only ever creates the matching one.
                if (_costType == "5")
                {
                    if (_speechRecognizer != null)
                    {
                        // ConfigureAwait(false) lets the rest of this method continue off the UI
                        // thread, while the caller's own await still resumes on its context. Each
                        // member is nulled after disposal, so a second call, such as the one from
                        // EndTranslate's success callback, skips whatever is already gone.
                        await _speechRecognizer.StopContinuousRecognitionAsync().ConfigureAwait(false);
                        _speechRecognizer.Dispose();
                        _speechRecognizer = null;
                    }
                }
                else
                {
                    if (_translationRecognizer != null)
                    {
                        await _translationRecognizer.StopContinuousRecognitionAsync().ConfigureAwait(false);
                        _translationRecognizer.Dispose();
                        _translationRecognizer = null;
                    }
                }


                // StopRecording comes before Dispose for each capture object so that no more
                // buffers are delivered to HandleAudioData while it is torn down.
                if (_wasapiLoopbackCapture != null)
                {
                    _wasapiLoopbackCapture.StopRecording();
                    _wasapiLoopbackCapture.Dispose();
                    _wasapiLoopbackCapture = null;

                }

                if (_wasapiCapture != null)
                {
                    _wasapiCapture.StopRecording();
                    _wasapiCapture.Dispose();
                    _wasapiCapture = null;

                }

                if (_pushStream != null)
                {
                    _pushStream.Dispose();
                    _pushStream = null;
                }

                // Flushing before Dispose lets the encoder write its final frames, so the MP3 on
                // disk is complete before CheckAndDeleteSmallFile measures it. The writer lock
                // keeps a buffer that the capture thread is still writing out of the way.
                lock (_audioWriterLock)
                {
                    if (_currentMp3Writer != null)
                    {
                        // 确保数据写入磁盘
                        _currentMp3Writer.Flush();
                        _currentMp3Writer.Dispose();
                        _currentMp3Writer = null;
                    }
                }

                // Flush, then Dispose, so that entries written by AddTranslationResult are all in
                // the .txt file before CheckAndDeleteSmallFile or the rename window looks at it.
                if (_currentTextWriter != null)
                {
                    _currentTextWriter.Flush();
                    _currentTextWriter.Dispose();
                    _currentTextWriter = null;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("释放资源错误: " + ex.Message);
                fenvolix.Utils.SystemInfoUtils.SaveErrInfo(ex);
                // Rethrown after logging so that the pause or stop branch in
                // HandleTranslationStateChange shows its failure message.
                throw;
            }
            finally
            {
                // Runs whether release succeeded or failed. The collection is fire-and-forget on a
                // pool thread 100 ms later, and its own errors are only logged.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(100);
                        GC.Collect();
                    }
                    catch(Exception ex) 
                    {
                        fenvolix.Utils.SystemInfoUtils.SaveErrInfo(ex);
                    }
                });
            }
        }

        // 检查并删除小文件
        private async Task CheckAndDeleteSmallFile()
        {
            // Runs after ReleaseResourcesAsync during a stop. An MP3 under 1024 bytes is treated
            // as a session without usable audio, and it is deleted with its matching .txt on a
            // background task. Nothing happens when no path is set or the file is gone. Example: a
            // 600-byte MP3 and its log are removed, while a 2048-byte one is kept.
            if (!string.IsNullOrEmpty(_currentAudioFilePath) && File.Exists(_currentAudioFilePath))
            {
                try
                {
                    // 等待一小段时间确保文件写入完成
                    await Task.Delay(200);

                    // The 200 ms wait above runs first so that the size is read after the disposed
                    // writer's last bytes are on disk.
                    FileInfo fileInfo = new FileInfo(_currentAudioFilePath);
                    if (fileInfo.Length < 1024) // 小于1KB
                    {
                        // 使用Task.Run在后台线程执行文件删除，避免锁定问题
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                // 确保垃圾回收，释放可能的文件句柄
                                await Task.Delay(100);
                                GC.Collect();
                                GC.WaitForPendingFinalizers();

                                // 再等待一段时间确保文件句柄释放
                                await Task.Delay(50);

                                // 删除MP3音频文件
                                File.Delete(_currentAudioFilePath);

                                // 如果有对应的文本文件，也删除
                                string textFilePath = Path.ChangeExtension(_currentAudioFilePath, ".txt");
                                // Path.ChangeExtension swaps .mp3 for .txt, which matches the pair
                                // created in CreateNewSessionFile. A missing log is simply
                                // skipped.
                                if (File.Exists(textFilePath))
                                {
                                    File.Delete(textFilePath);
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("删除无效文件错误: " + ex.Message);
                                fenvolix.Utils.SystemInfoUtils.SaveErrInfo(ex);
                            }
                        });
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("检查文件大小错误: " + ex.Message);
                    fenvolix.Utils.SystemInfoUtils.SaveErrInfo(ex);
                }
            }
        }


        private void RenameTranslationFiles()
        {
            // Hands the session's MP3 path to the rename window. HandleTranslationStateChange
            // calls this through the dispatcher as the last step of a stop.
            WindowUtils.ShowRenameWindow(_currentAudioFilePath);
        }

        /// <summary>
        /// Applies "pause", "resume" or "stop", matched case-insensitively; any other action passes
        /// through without effect. Two guards keep transitions from overlapping: the flag returns
        /// at once, and the semaphore returns silently if it cannot be taken within 100 ms. Both
        /// buttons are disabled for the duration and re-enabled in finally, where the semaphore is
        /// also released.
        /// </summary>
        public async Task HandleTranslationStateChange(string action)
        {
            if (_isStateTransitioning)
            {
                return;
            }

            try
            {
                // A caller that loses this race gets no message; its request is simply dropped.
                if (!await _stateTransitionLock.WaitAsync(100))
                {
                    return;
                }
                _isStateTransitioning = true;

                StartButton.IsEnabled = false;
                StopButton.IsEnabled = false;

                try
                {
                    switch (action.ToLower())
                    {
                        // Pause releases every resource but keeps _isTranslating true and
                        // _currentAudioFilePath set, so a later resume can append to the same
                        // files.
                        case "pause":
                            // 检查状态，如果已经暂停则跳过
                            if (!_isTranslating || _isPaused)
                            {
                                break;
                            }
                            try
                            {
                                // 先停止所有Timer
                                _statusTimer.Stop();
                                // The timers stop before release, so no keepup or status tick runs
                                // while the recognizer and capture objects are being disposed.
                                _keepupTimer.Stop();

                                // 完全释放资源
                                await ReleaseResourcesAsync();

                                // Set only after release succeeded. UpdateTranslationStateAsync
                                // then turns the button into "resume" and makes sure the timers
                                // are stopped.
                                _isPaused = true;
                                await UpdateTranslationStateAsync();
                                // EndTranslate tells the backend that the session is no longer
                                // active. It is not awaited, so the success message shows without
                                // waiting for the reply.
                                EndTranslate();

                                MessageManager.Success(_costType == "5" ? LanguageManager.GetLanguageByKey("TranslatePage_PausedRecognition") : LanguageManager.GetLanguageByKey("TranslatePage_PausedTranslation"));
                            }
                            catch (Exception pauseEx)
                            {
                                Console.WriteLine($"暂停翻译错误: {pauseEx.Message}");
                                MessageManager.Error(String.Format(LanguageManager.GetLanguageByKey("TranslatePage_PauseTranslationFail"), pauseEx.Message));
                                // On failure the state is put back to running, and
                                // UpdateTranslationStateAsync restarts both timers to match.
                                _isPaused = false;
                                await UpdateTranslationStateAsync();
                                fenvolix.Utils.SystemInfoUtils.SaveErrInfo(pauseEx);
                            }
                            break;

                        case "resume":
                            // 检查是否在翻译中且已暂停
                            if (!_isTranslating || !_isPaused)
                            {
                                break;
                            }
                            try
                            {
                                // Cleared before starting so that StartSystemAudioTranslation's
                                // loop runs, and so that CreateHistoryFolder sees a continuing
                                // session (translating, not paused, file present) and appends to
                                // the existing MP3 and .txt.
                                _isPaused = false;
                                await StartSystemAudioTranslation();
                                await UpdateTranslationStateAsync();
                                MessageManager.Success(_costType == "5" ? LanguageManager.GetLanguageByKey("TranslatePage_ResumedRecognition") : LanguageManager.GetLanguageByKey("TranslatePage_ResumedTranslation"));
                            }
                            catch (Exception resumeEx)
                            {
                                Console.WriteLine($"翻译失败: {resumeEx.Message}");
                                // Load failures of the native speech library are told apart by
                                // exception type or by message text, including a localized OS
                                // message. They get a dedicated hint instead of the raw error.
                                if (resumeEx is DllNotFoundException ||
                                    (resumeEx.Message != null &&
                                     (resumeEx.Message.Contains("Microsoft.CognitiveServices.Speech.core.dll") ||
                                      resumeEx.Message.Contains("找不到指定的模块") ||
                                      resumeEx.Message.Contains("Unable to load DLL"))))
                                {
                                    MessageManager.Error(LanguageManager.GetLanguageByKey("TranslatePage_RecognitionComponentFail"));
                                }
                                else
                                {
                                    MessageManager.Error(string.Format(LanguageManager.GetLanguageByKey("TranslatePage_OperationFail"), resumeEx.Message));
                                }
                                // A failed resume returns to the paused state, so the button
                                // offers resume again.
                                _isPaused = true;
                                await UpdateTranslationStateAsync();
                                fenvolix.Utils.SystemInfoUtils.SaveErrInfo(resumeEx);
                            }
                            break;

                        case "stop":
                            try
                            {
                                // 先停止所有Timer
                                _statusTimer.Stop();
                                // Stop has no state check, so it works from running and from
                                // paused. A second stop finds everything already null.
                                _keepupTimer.Stop();

                                // 完全释放资源
                                await ReleaseResourcesAsync();

                                // 检查文件大小并在必要时删除小文件
                                await CheckAndDeleteSmallFile();

                                // The flags are cleared only after the files are closed and
                                // checked. HandleAudioData also reads _isTranslating and drops
                                // buffers once it is false.
                                _isTranslating = false;
                                _isPaused = false;

                                // Restores the idle start button and status texts on the UI thread
                                // and hides the stop button. The empty update also hides the
                                // preview.
                                Dispatcher.Invoke(() =>
                                {
                                    StartButton.IsEnabled = true;
                                    StartButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0066FF"));
                                    StartButtonIcon.Text = "▶";
                                    StartButtonText.Text = LanguageManager.GetLanguageByKey("TranslatePage_StartButtonText");
                                    StopButton.Visibility = Visibility.Collapsed;
                                    StatusIndicator.Fill = Brushes.Gray;
                                    StatusTooltip.Text = _costType == "5" ? LanguageManager.GetLanguageByKey("TranslatePage_StoppedRecognition") : LanguageManager.GetLanguageByKey("TranslatePage_StoppedTranslation");
                                    StatusText.Text = _costType == "5" ? LanguageManager.GetLanguageByKey("TranslatePage_StoppedRecognitionHint") : LanguageManager.GetLanguageByKey("TranslatePage_StoppedTranslationHint");

                                    // 清空中间结果显示
                                    UpdateIntermediateResult(string.Empty, string.Empty);
                                });

                                MessageManager.Success(_costType == "5" ? LanguageManager.GetLanguageByKey("TranslatePage_StoppedRecognition") : LanguageManager.GetLanguageByKey("TranslatePage_StoppedTranslation"));
                                // Notifies the backend without waiting for its reply. On success
                                // that callback runs ReleaseResourcesAsync again, whose null
                                // checks skip what is already released.
                                EndTranslate();

                                // Runs last, once the writers are disposed, so the rename window
                                // works on a closed file.
                                Dispatcher.Invoke(new Action(() =>
                                {
                                    RenameTranslationFiles();
                                }));
                            }
                            catch (Exception stopEx)
                            {
                                Console.WriteLine($"停止翻译错误: {stopEx.Message}");
                                MessageManager.Error(String.Format(LanguageManager.GetLanguageByKey("TranslatePage_StopTranslationFail"), stopEx.Message));
                                fenvolix.Utils.SystemInfoUtils.SaveErrInfo(stopEx);
                            }
                            break;
                    }
                }
                finally
                {
                    // Always runs once the semaphore was taken. This restores the buttons and
                    // frees the transition even when a branch threw.
                    _isStateTransitioning = false;
                    StartButton.IsEnabled = true;
                    StopButton.IsEnabled = true;
                    _stateTransitionLock.Release();
                }
            }
            catch (Exception ex)
            {
                // Catches failures that no branch handled, shows them and resets the transition
                // flag.
                Console.WriteLine($"状态变更错误: {ex.Message}");
                MessageManager.Error(String.Format(LanguageManager.GetLanguageByKey("TranslatePage_OperationFail"), ex.Message));
                _isStateTransitioning = false;
                _stateTransitionLock.Release();
                fenvolix.Utils.SystemInfoUtils.SaveErrInfo(ex);
            }
        }

        /// <summary>
        /// Syncs the button face, the status light and both timers with _isPaused. It returns a
        /// Task but contains no await, so it completes synchronously. Paused gives the resume face,
        /// an orange light and stopped timers. Running gives the pause face, a green light,
        /// auto-scroll back on and started timers. It is called after each transition and at the
        /// end of InitializeTranslation.
        /// </summary>
        private async Task UpdateTranslationStateAsync()
        {
            if (_isPaused)
            {
                StartButtonIcon.Text = "▶";
                StartButtonText.Text = LanguageManager.GetLanguageByKey("TranslatePage_ResumeButtonText");
                StartButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0066FF"));
                StatusIndicator.Fill = Brushes.Orange;
                StatusTooltip.Text = _costType == "5" ? LanguageManager.GetLanguageByKey("TranslatePage_PausedRecognition") : LanguageManager.GetLanguageByKey("TranslatePage_PausedTranslation");
                StatusText.Text = _costType == "5" ? LanguageManager.GetLanguageByKey("TranslatePage_PausedRecognition") : LanguageManager.GetLanguageByKey("TranslatePage_PausedTranslation");
                _statusTimer.Stop();
                _keepupTimer.Stop();
            }
            else
            {
                StartButtonIcon.Text = "⏸";
                StartButtonText.Text = LanguageManager.GetLanguageByKey("TranslatePage_PauseButtonText");
                StartButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#B17C00"));
                StatusIndicator.Fill = Brushes.LimeGreen;
                StatusTooltip.Text = _costType == "5" ? LanguageManager.GetLanguageByKey("TranslatePage_Recognizing") : LanguageManager.GetLanguageByKey("TranslatePage_Translating");
                StatusText.Text = _costType == "5" ?  LanguageManager.GetLanguageByKey("TranslatePage_RecognizingHint") : LanguageManager.GetLanguageByKey("TranslatePage_TranslatingHint");
                // 重置自动滚动状态
                _shouldAutoScroll = true;
                _statusTimer.Start();
                _keepupTimer.Start();
            }
        }

        /// <summary>
        /// Drops any old capture object, then builds one for the endpoint from AudioDeviceManager:
        /// a loopback capture when computer audio is selected, otherwise a normal capture.
        /// Recording does not start here; StartSystemAudioTranslation starts it once the recognizer
        /// is running.
        /// </summary>
        private void SetupAudioCapture()
        {
            if (_wasapiLoopbackCapture != null)
            {
                _wasapiLoopbackCapture.Dispose();
                _wasapiLoopbackCapture = null;
            }

            if (_wasapiCapture != null)
            {
                _wasapiCapture.Dispose();
                _wasapiCapture = null;
            }

            using (MMDevice captureDevice = AudioDeviceManager.GetSelectAudioEndpoint())
            {
                // The same setting decides later which capture object StartSystemAudioTranslation
                // starts, so it must not change between the two calls.
                bool isComputerAudioSelected = Properties.Settings.Default.IsComputerAudioSelected;

                if (isComputerAudioSelected)
                {
                    // 系统音频需要使用WasapiLoopbackCapture
                    _wasapiLoopbackCapture = new WasapiLoopbackCapture(captureDevice);
                    // HandleAudioData contains no await, so the capture thread runs each buffer
                    // through it to completion before the next DataAvailable.
                    _wasapiLoopbackCapture.DataAvailable += async (s, e) =>
                        await HandleAudioData(e);  // 使用线程安全的异步处理方法
                }
                else
                {
                    // 麦克风音频使用普通WasapiCapture
                    _wasapiCapture = new WasapiCapture(captureDevice);
                    _wasapiCapture.DataAvailable += async (s, e) =>
                        await HandleAudioData(e);  // 使用线程安全的异步处理方法
                }
            }
        }

        /// <summary>
        /// Shared by both recognizer kinds, since SpeechTranslationConfig derives from
        /// SpeechConfig. The dictation mode and punctuation properties ask the service for
        /// punctuated running text, and profanity comes back masked.
        /// </summary>
        private void ConfigureBaseSettings(SpeechConfig config)
        {
            config.SetProfanity(ProfanityOption.Masked);
            config.EnableDictation();
            config.SetServiceProperty("TranscriptionMode", "Dictation", ServicePropertyChannel.UriQueryParameter);
            config.SetServiceProperty("PunctuationMode", "DictationAndCommand", ServicePropertyChannel.UriQueryParameter);
            config.SetServiceProperty("EnablePunctuation", "true", ServicePropertyChannel.UriQueryParameter);
            // A leading silence of 5 s ends recognition of an utterance with no match. The 500 ms
            // segmentation value sets how long a pause in continuous speech must last before a
            // phrase is finalized and Recognized fires.
            config.SetProperty(PropertyId.SpeechServiceConnection_InitialSilenceTimeoutMs, @"5000");
            config.SetProperty(PropertyId.SpeechServiceConnection_EndSilenceTimeoutMs, @"1500");
            config.SetProperty(PropertyId.Speech_SegmentationSilenceTimeoutMs, @"500");
            // Sentence boundaries and word-level timestamps are requested, and Detailed output
            // below lets results carry that extra data; the handlers here read only Text and
            // Translations.
            config.SetProperty(PropertyId.SpeechServiceResponse_RequestSentenceBoundary, "true");
            config.SetProperty(PropertyId.SpeechServiceResponse_RequestWordLevelTimestamps, "true");
            config.SetProperty(PropertyId.SpeechServiceConnection_EnableAudioLogging, "true");

            config.OutputFormat = OutputFormat.Detailed; // 启用详细输出格式
        }

        /// <summary>
        /// Makes up to three attempts. Each attempt prepares the session files, the config, capture
        /// and the push stream, creates the recognizer for the mode, starts continuous recognition,
        /// then starts capture. A failed attempt shows "retrying (n/3)", waits 1 s, plus 500 ms at
        /// the top of the next attempt, and tries again. The third failure throws, carrying the
        /// attempt count. A pause at any point ends the loop, and OperationCanceledException exits
        /// quietly.
        /// </summary>
        private async Task StartSystemAudioTranslation()
        {
            const int maxRetries = 3;
            int currentRetry = 0;
            fenvolix.Utils.WindowUtils.OpenLatencyTestWindow(false);
            while (currentRetry < maxRetries && !_isPaused)
            {
                try
                {
                    if (currentRetry > 0)
                    {
                        await Task.Delay(500);
                    }
                    if (_isPaused)
                    {
                        break;
                    }

                    // CreateHistoryFolder throws when no folder is writable, and that counts as a
                    // failed attempt here.
                    CreateHistoryFolder();

                    // Hidden while a session runs; ReleaseResourcesAsync shows it again.
                    AudioSourceBorder.Visibility = Visibility.Collapsed;

                    if (_costType == "5")
                    {
                        var config = SpeechConfig.FromSubscription(_subscriptionKey, _region);
                        config.SpeechRecognitionLanguage = _sourceLanguage;

                        ConfigureBaseSettings(config);
                        SetupAudioCapture();

                        // The same format as the resampler output in HandleAudioData and the MP3
                        // writer, so the pushed bytes need no further conversion.
                        _pushStream = AudioInputStream.CreatePushStream(AudioStreamFormat.GetWaveFormatPCM(16000, 16, 1));
                        var audioConfig = AudioConfig.FromStreamInput(_pushStream);

                        try
                        {
                            // The three handlers are attached before the start call, so no early
                            // result is missed.
                            _speechRecognizer = new SpeechRecognizer(config, audioConfig);

                            _speechRecognizer.Recognized += SpeechRecognizer_Recognized;
                            _speechRecognizer.Recognizing += SpeechRecognizer_Recognizing;
                            _speechRecognizer.Canceled += SpeechRecognizer_Canceled;

                            try
                            {
                                // After ConfigureAwait(false) the remaining code may run on a pool
                                // thread, which is why the later UI updates go through
                                // Dispatcher.InvokeAsync.
                                await _speechRecognizer.StartContinuousRecognitionAsync().ConfigureAwait(false);
                            }
                            catch (OperationCanceledException)
                            {
                                break;
                            }
                        }
                        finally
                        {
                            // Disposed in finally as soon as the recognizer has been built from
                            // it, on success and on failure.
                            audioConfig?.Dispose();
                        }
                    }
                    else
                    {
                        var config = GetSpeechTranslationConfig();
                        // Only one target language is added. The Recognized handlers read only the
                        // first translation of each result.
                        config.AddTargetLanguage(_targetLanguage);

                        ConfigureBaseSettings(config);
                        SetupAudioCapture();

                        _pushStream = AudioInputStream.CreatePushStream(AudioStreamFormat.GetWaveFormatPCM(16000, 16, 1));
                        var audioConfig = AudioConfig.FromStreamInput(_pushStream);

                        try
                        {
                            if (_costType == "15")
                            {
                                // Mode "15" limits detection to the saved comma-separated codes;
                                // for example, "en-US,ja-JP" gives two candidates.
                                var autoDetectConfig = AutoDetectSourceLanguageConfig
                                    .FromLanguages(Properties.Settings.Default.SourceLanguages.Split(','));
                                _translationRecognizer = new TranslationRecognizer(config, autoDetectConfig, audioConfig);
                            }
                            else if (_costType == "24")
                            {
                                // Mode "24" lets the service detect any language, and it pairs
                                // with the endpoint config from GetSpeechTranslationConfig.
                                var autoDetectConfig = AutoDetectSourceLanguageConfig.FromOpenRange();
                                _translationRecognizer = new TranslationRecognizer(config, autoDetectConfig, audioConfig);
                            }
                            else
                            {
                                // The fixed-language modes set the recognition language explicitly
                                // from _sourceLanguage.
                                config.SpeechRecognitionLanguage = _sourceLanguage;
                                _translationRecognizer = new TranslationRecognizer(config, audioConfig);
                            }

                            _translationRecognizer.Recognized += TranslationRecognizer_Recognized;
                            _translationRecognizer.Recognizing += TranslationRecognizer_Recognizing;
                            _translationRecognizer.Canceled += TranslationRecognizer_Canceled;

                            try
                            {
                                await _translationRecognizer.StartContinuousRecognitionAsync().ConfigureAwait(false);
                            }
                            catch (OperationCanceledException)
                            {
                                break;
                            }
                        }
                        finally
                        {
                            audioConfig?.Dispose();
                        }
                    }

                    // Recording starts only after recognition is running, so the first buffers
                    // reach a recognizer that has already started.
                    if (Properties.Settings.Default.IsComputerAudioSelected)
                    {
                        _wasapiLoopbackCapture?.StartRecording();
                    }
                    else
                    {
                        _wasapiCapture?.StartRecording();
                    }

                    await Dispatcher.InvokeAsync(() =>
                    {
                        // The recording notice replaces the history only when it is empty or its
                        // first TextBlock shows the waiting phrase. On resume, existing entries
                        // stay.
                        if (TranslationHistoryPanel.Children.Count == 0 ||
                            (TranslationHistoryPanel.Children[0] is TextBlock firstChild &&
                            firstChild.Text.Contains("等待开始翻译")))
                        {
                            UpdateCurrentTranslation(LanguageManager.GetLanguageByKey("TranslatePage_RecordingSystemSound"));
                        }

                        StatusIndicator.Fill = Brushes.LightGreen;
                        StatusTooltip.Text = LanguageManager.GetLanguageByKey("TranslatePage_RecordingSystemSound") + "...";
                        StatusText.Text = LanguageManager.GetLanguageByKey("TranslatePage_RecordingSystemSound") + "...";
                    });

                    // A successful attempt leaves the retry loop here.
                    break;
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    if (_isPaused)
                    {
                        break;
                    }

                    // Example: failures on attempts 1 and 2 show (1/3) and (2/3). A third failure
                    // makes currentRetry 3 and throws to the caller.
                    currentRetry++;
                    if (currentRetry >= maxRetries)
                    {
                        throw new Exception($"系统音频{(_costType == "5" ? "识别" : "翻译")}初始化失败 (尝试 {currentRetry}/{maxRetries}): {ex.Message}", ex);
                    }

                    await Dispatcher.InvokeAsync(() =>
                    {
                        StatusIndicator.Fill = Brushes.Orange;
                        StatusTooltip.Text = $"{LanguageManager.GetLanguageByKey("TranslatePage_Retrying")} ({currentRetry}/{maxRetries})...";
                        StatusText.Text = $"{LanguageManager.GetLanguageByKey("TranslatePage_Retrying")} ({currentRetry}/{maxRetries})...";
                    });

                    if (!_isPaused)
                    {
                        await Task.Delay(1000);
                    }

                    // Every failed attempt before the last is logged to the error store after the
                    // retry notice.
                    fenvolix.Utils.SystemInfoUtils.SaveErrInfo(ex);
                }
            }
        }

        private SpeechTranslationConfig GetSpeechTranslationConfig()
        {
            // Mode "24" builds a websocket endpoint from _region and authenticates with the key.
            // Every other translation mode uses the key and region directly.
            if (_costType == "24")
            {
                // 24多语言模型需要使用endpoint方式
                string transEndPoint = string.Format("wss://{0}.stt.speech.microsoft.com/speech/universal/v2", _region);
                Uri transEndPointUri = new Uri(transEndPoint);
                return SpeechTranslationConfig.FromEndpoint(transEndPointUri, _subscriptionKey);
            }
            else
            {
                // 其他翻译模式使用标准订阅方式
                return SpeechTranslationConfig.FromSubscription(_subscriptionKey, _region);
            }
        }

        /// <summary>
        /// Runs on the capture thread for each buffer. Buffers are dropped while stopped, paused or
        /// closing, or before the push stream exists. A quiet buffer is skipped entirely, so
        /// silence reaches neither the recognizer nor the MP3.
        /// </summary>
        private async Task HandleAudioData(WaveInEventArgs e)
        {
            if (_isClosing || !_isTranslating || _isProcessingAudio || _isPaused || _pushStream == null)
                return;

            try
            {
                // 检查音频数据
                float peak = 0;
                // Reads the buffer as little-endian 16-bit signed samples, and a trailing odd byte
                // is ignored. Example: bytes 0x00, 0x40 make 0x4000 = 16384, which gives 0.5.
                for (int i = 0; i < e.BytesRecorded; i += 2)
                {
                    if (i + 1 < e.BytesRecorded)
                    {
                        float sample = Math.Abs((short)((e.Buffer[i + 1] << 8) | e.Buffer[i]) / 32768f);
                        peak = Math.Max(peak, sample);
                    }
                }

                // 只有当检测到足够的音频信号时才处理
                if (peak > 0.01f)
                {
                    // The threshold is 1% of full scale, about 328 out of 32768. A buffer whose
                    // loudest sample stays below it is discarded whole. The copy separates further
                    // processing from the capture buffer.
                    byte[] bufferCopy = new byte[e.BytesRecorded];
                    Array.Copy(e.Buffer, bufferCopy, e.BytesRecorded);

                    // Wraps the copy in the active capture's own wave format so that the resampler
                    // knows the input rate and layout.
                    using (MemoryStream ms = new MemoryStream(bufferCopy))
                    using (var rawStream = new RawSourceWaveStream(ms, _wasapiCapture?.WaveFormat ?? _wasapiLoopbackCapture?.WaveFormat))
                    {
                        // The chain is raw stream, then a WaveProvider pass-through, then the
                        // WaveProviderToWaveStream adapter, then MediaFoundationResampler, which
                        // converts to 16 kHz 16-bit mono.
                        using (var resampler = new MediaFoundationResampler(
                              new WaveProviderToWaveStream(new WaveProvider(rawStream)),
                              new WaveFormat(16000, 16, 1)))
                        {
                            // 设置重采样质量
                            resampler.ResamplerQuality = 60; // 中等质量设置

                            // For 16 kHz 16-bit mono this is 32,000 bytes, so each Read returns up
                            // to one second of audio. The loop ends when the resampler has
                            // consumed the buffer and returns 0.
                            int totalBytesPerSecond = resampler.WaveFormat.AverageBytesPerSecond;
                            byte[] resampledBuffer = new byte[totalBytesPerSecond];
                            int read;

                            while ((read = resampler.Read(resampledBuffer, 0, resampledBuffer.Length)) > 0)
                            {
                                // A pause in the middle of a buffer drops the rest of it, both
                                // from the stream and from the file.
                                if (_isPaused) break;

                                // 写入音频流
                                _pushStream.Write(resampledBuffer, read);

                                // The same bytes go to the recognizer and then to the MP3. The
                                // unlocked null check skips the lock when no writer exists, and
                                // the locked check inside catches a writer released in between.
                                if (_currentMp3Writer != null)
                                {
                                    try
                                    {
                                        // 线程安全地写入音频数据
                                        lock (_audioWriterLock)
                                        {
                                            // 再次检查写入器是否为null（双重检查锁定模式）
                                            if (_currentMp3Writer != null)
                                            {
                                                // The MP3 writer was created with the same 16 kHz
                                                // mono format, so the resampled bytes are encoded
                                                // unchanged.
                                                _currentMp3Writer.Write(resampledBuffer, 0, read);
                                            }
                                        }
                                    }
                                    catch (InvalidOperationException)
                                    {
                                        // 如果检测到流已关闭，尝试重新打开
                                        if (!string.IsNullOrEmpty(_currentAudioFilePath))
                                        {
                                            // Reopens the same file in append mode with a fresh
                                            // LAME writer so that later buffers land in the same
                                            // MP3. The buffer that failed is not written again.
                                            // The 50 ms sleep happens inside the lock, so a
                                            // concurrent release waits for it.
                                            try
                                            {
                                                // 线程安全地重新打开写入器
                                                lock (_audioWriterLock)
                                                {
                                                    _currentMp3Writer?.Dispose();
                                                    _currentMp3Writer = null;

                                                    // 短暂延迟确保文件已完全关闭
                                                    Thread.Sleep(50);

                                                    var fileStream = new FileStream(_currentAudioFilePath,
                                                        FileMode.Append, FileAccess.Write, FileShare.ReadWrite);

                                                    _currentMp3Writer = new LameMP3FileWriter(fileStream, resampler.WaveFormat,
                                                        LAMEPreset.STANDARD);
                                                }
                                            }
                                            catch (Exception reopenEx)
                                            {
                                                Console.WriteLine("重新打开音频文件错误: " + reopenEx.Message);
                                                // After a failed reopen no writer exists, so the
                                                // rest of the session goes only to the recognizer.
                                                _currentMp3Writer = null;
                                                fenvolix.Utils.SystemInfoUtils.SaveErrInfo(reopenEx);
                                            }
                                        }
                                    }
                                    catch (Exception writeEx)
                                    {
                                        Console.WriteLine("写入音频数据错误: " + writeEx.Message);
                                        fenvolix.Utils.SystemInfoUtils.SaveErrInfo(writeEx);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // 正常取消操作，忽略
            }
            catch (Exception ex)
            {
                Console.WriteLine("音频数据处理错误: " + ex.Message);
                fenvolix.Utils.SystemInfoUtils.SaveErrInfo(ex);
            }
        }

        // 语言配置项
        private class LanguageItem
        {
            /// <summary>
            /// Maps one entry of the embedded language lists. GetLanguageCodeFromName compares a
            /// display name against the three name fields and returns LanguageCode.
            /// </summary>
            [JsonPropertyName("languageCode")]
            public string LanguageCode { get; set; } = string.Empty;

            [JsonPropertyName("languageName")]
            public string LanguageName { get; set; } = string.Empty;

            [JsonPropertyName("languageName_en")]
            public string LanguageNameEn { get; set; } = string.Empty;

            [JsonPropertyName("languageName_zh-TW")]
            public string LanguageNameZhTW { get; set; } = string.Empty;

            [JsonPropertyName("languageInitial")]
            public string LanguageInitial { get; set; } = string.Empty;
        }

        // 音频格式适配器
        public class WaveProvider : IWaveProvider
        {
            /// <summary>
            /// Pass-through provider. Built with a source, it forwards Read and reports the
            /// source's format. Built from a format alone, it reports that format and Read always
            /// returns 0.
            /// </summary>
            private readonly WaveFormat _waveFormat;
            private readonly IWaveProvider _sourceProvider;

            public WaveProvider(WaveFormat waveFormat)
            {
                _waveFormat = waveFormat;
                _sourceProvider = null;
            }

            public WaveProvider(IWaveProvider sourceProvider)
            {
                _sourceProvider = sourceProvider;
                _waveFormat = sourceProvider.WaveFormat;
            }

            public WaveFormat WaveFormat => _waveFormat;

            public int Read(byte[] buffer, int offset, int count)
            {
                return _sourceProvider?.Read(buffer, offset, count) ?? 0;
            }
        }

        // IWaveProvider 到 WaveStream 的适配器
        public class WaveProviderToWaveStream : WaveStream
        {
            /// <summary>
            /// Presents a provider as a WaveStream with no fixed end. Length reports long.MaxValue,
            /// and Position only counts bytes read, so setting it stores the value without seeking.
            /// Reads end when the wrapped provider returns 0.
            /// </summary>
            private readonly IWaveProvider _waveProvider;
            private long _position;

            public WaveProviderToWaveStream(IWaveProvider waveProvider)
            {
                _waveProvider = waveProvider;
            }

            public override WaveFormat WaveFormat => _waveProvider.WaveFormat;
            public override long Length => long.MaxValue;
            public override long Position
            {
                get => _position;
                set => _position = value;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int read = _waveProvider.Read(buffer, offset, count);
                _position += read;
                return read;
            }
        }

        #region 辅助方法
        private void TranslationRecognizer_Recognizing(object sender, TranslationRecognitionEventArgs e)
        {
            // Runs on an SDK thread. Dispatcher.Invoke blocks it until the preview is updated on
            // the UI thread. Only partial results with text update the preview.
            if (_isPaused) return;

            Dispatcher.Invoke(() =>
            {
                try
                {
                    if (e.Result.Reason == ResultReason.TranslatingSpeech)
                    {
                        string recognizingText = e.Result.Text;
                        // FirstOrDefault on an empty translation dictionary gives a default pair
                        // whose Value is null, so the ?? yields an empty preview line until a
                        // translation arrives.
                        string translatedText = e.Result.Translations.FirstOrDefault().Value ?? string.Empty;

                        if (!string.IsNullOrEmpty(recognizingText))
                        {
                            UpdateIntermediateResult(recognizingText, translatedText);

                            if (!_isPaused)
                            {
                                StatusIndicator.Fill = Brushes.LightGreen;
                                StatusTooltip.Text = LanguageManager.GetLanguageByKey("TranslatePage_RecognizingAndTranslating");
                                StatusText.Text = LanguageManager.GetLanguageByKey("TranslatePage_RecognizingAndTranslating");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("实时识别更新错误: " + ex.Message);
                    fenvolix.Utils.SystemInfoUtils.SaveErrInfo(ex);
                }
            });
        }

        /// <summary>
        /// Handles final results: it clears the preview and appends a history entry, which also
        /// goes to the text log. Results with other reasons, such as no match, are ignored. It has
        /// no pause check, so a result that arrives during pausing is still recorded.
        /// </summary>
        private void TranslationRecognizer_Recognized(object sender, TranslationRecognitionEventArgs e)
        {
            try
            {
                if (e.Result.Reason == ResultReason.TranslatedSpeech)
                {
                    Dispatcher.Invoke(() =>
                    {
                        try
                        {
                            string timestamp = DateTime.Now.ToString("HH:mm:ss");
                            string sourceText = e.Result.Text;
                            // When the service returns no translation, the empty-dictionary
                            // default leads to a fixed failure text in the entry and in the log.
                            string translatedText = e.Result.Translations.FirstOrDefault().Value ?? "翻译失败";

                            if (!string.IsNullOrEmpty(sourceText))
                            {
                                UpdateIntermediateResult(string.Empty, string.Empty);

                                // 添加到历史记录
                                AddTranslationResult(timestamp, sourceText, translatedText);
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("UI更新错误: " + ex.Message);
                            fenvolix.Utils.SystemInfoUtils.SaveErrInfo(ex);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("识别事件处理错误: " + ex.Message);
                fenvolix.Utils.SystemInfoUtils.SaveErrInfo(ex);

            }
        }

        private void TranslationRecognizer_Canceled(object sender, TranslationRecognitionCanceledEventArgs e)
        {
            // Shows the error code and details in the status area and clears the preview. It does
            // not stop the recognizer or change the session flags.
            Dispatcher.Invoke(() =>
            {
                string message = $"翻译取消: {e.ErrorCode} - {e.ErrorDetails}";
                UpdateCurrentTranslation(message);
                UpdateIntermediateResult(string.Empty, string.Empty);
                StatusIndicator.Fill = Brushes.Red;
                StatusTooltip.Text = message;
                StatusText.Text = message;
            });
        }
        #endregion

        private async void StopButton_Click(object sender, RoutedEventArgs e)
        {
            // An async void handler. HandleTranslationStateChange catches and reports its own
            // errors.
            await this.HandleTranslationStateChange("stop");
        }

        // 处理悬浮窗鼠标进入事件
        private void FloatWindow_MouseEnter(object sender, MouseEventArgs e)
        {
            // Cancels any pending hide and brings the toolbar back while the floating window is
            // shown.
            if (_floatWindow != null && _floatWindow.IsVisible)
            {
                _toolbarHideTimer?.Stop();
                if (!_isToolbarVisible)
                {
                    Dispatcher.Invoke(() =>
                    {
                        TopToolbar.Visibility = Visibility.Visible;
                        _isToolbarVisible = true;
                    });
                }
            }
        }

        // 处理悬浮窗鼠标离开事件
        private void FloatWindow_MouseLeave(object sender, MouseEventArgs e)
        {
            // The hide timer is armed only while a session runs unpaused, so a stopped or paused
            // session keeps the toolbar visible.
            if (_floatWindow != null && _floatWindow.IsVisible && _isTranslating && !_isPaused)
            {
                _toolbarHideTimer?.Start();
            }
        }

        // 隐藏工具栏的计时器回调
        private void ToolbarHideTimer_Tick(object sender, EventArgs e)
        {
            // Acts as a one-shot: it stops itself, then collapses the toolbar until the mouse
            // enters again.
            if (_floatWindow != null && _floatWindow.IsVisible)
            {
                _toolbarHideTimer?.Stop();
                Dispatcher.Invoke(() =>
                {
                    TopToolbar.Visibility = Visibility.Collapsed;
                    _isToolbarVisible = false;
                });
            }
        }

        /// <summary>
        /// When checked, it moves the page into a borderless, transparent floating window at the
        /// main window's position and hides the main window. When unchecked, it moves the page back
        /// into MainFrame at the floating window's position. The floating window is built once and
        /// reused.
        /// </summary>
        private void FloatWindowToggle_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is ToggleButton toggleButton)
                {
                    if (toggleButton.IsChecked == true)
                    {
                        // 获取主显示器的屏幕宽度和高度
                        double primaryScreenWidth = SystemParameters.PrimaryScreenWidth;
                        // Sizes scale with the primary screen. Example: at 1920×1080 the window
                        // starts at 960×432 and cannot shrink below 576×216.
                        double primaryScreenHeight = SystemParameters.PrimaryScreenHeight;
                        if (_floatWindow == null)
                        {
                            _floatWindow = new Window
                            {
                                Title = LanguageManager.GetLanguageByKey("TranslatePage_FloatWindowTitle"),
                                Left = _mainWin.Left,
                                Top = _mainWin.Top,

                                // 设置最小宽高
                                MinWidth = primaryScreenWidth * 0.3,
                                MinHeight = primaryScreenHeight * 0.2,

                                // 设置初始宽高
                                Width = primaryScreenWidth * 0.5,
                                Height = primaryScreenHeight * 0.4,

                                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                                WindowStyle = WindowStyle.None,
                                ResizeMode = ResizeMode.CanResizeWithGrip,
                                ShowInTaskbar = true,
                                Content = this,
                                Background = Brushes.Transparent,
                                AllowsTransparency = true,
                                Opacity = OpacitySlider.Value,

                            };
                            _floatWindow.StateChanged += FloatWindow_StateChanged;
                            // A caption height of 0 removes the title bar, and the 5-pixel resize
                            // border keeps the edges usable for resizing.
                            var chrome = new WindowChrome
                            {
                                CaptionHeight = 0,
                                ResizeBorderThickness = new Thickness(5),
                                GlassFrameThickness = new Thickness(0),
                                UseAeroCaptionButtons = false
                            };
                            WindowChrome.SetWindowChrome(_floatWindow, chrome);
                            // 窗口拖动
                            _floatWindow.MouseLeftButtonDown += (s, ev) =>
                            {
                                // Without a title bar, DragMove lets the window be moved by
                                // dragging anywhere on it.
                                if (ev.ChangedButton == MouseButton.Left)
                                {
                                    _floatWindow.DragMove();
                                }
                            };

                            // 添加鼠标事件处理以实现工具栏自动隐藏/显示
                            _floatWindow.MouseEnter += FloatWindow_MouseEnter;
                            // The enter and leave handlers, with the 3-second timer below,
                            // implement the auto-hiding toolbar.
                            _floatWindow.MouseLeave += FloatWindow_MouseLeave;

                            // 创建计时器用于延迟隐藏工具栏
                            _toolbarHideTimer = new DispatcherTimer
                            {
                                Interval = TimeSpan.FromSeconds(3)
                            };
                            _toolbarHideTimer.Tick += ToolbarHideTimer_Tick;

                            // 初始显示工具栏
                            TopToolbar.Visibility = Visibility.Visible;
                            _isToolbarVisible = true;

                            // Shown only after setup: AllowsTransparency can't change once the
                            // window is shown.
                            _floatWindow.Show();
                        }
                        else
                        {
                            // On reuse, the page is put back as content and the window placed over
                            // the main window again.
                            _floatWindow.Content = this;
                            // 将悬浮窗移动到主窗口的位置
                            _floatWindow.Left = _mainWin.Left;
                            _floatWindow.Top = _mainWin.Top;
                            _floatWindow.Show();
                            
                            // 确保工具栏在重新显示悬浮窗时显示
                            TopToolbar.Visibility = Visibility.Visible;
                            _isToolbarVisible = true;
                        }

                        // Topmost follows the pin icon's current glyph, which PinButton_Click
                        // keeps in step with its toggle.
                        if (PinIcon.Text == "📍")
                        {
                            _floatWindow.Topmost = true;
                            
                        }
                        else
                        {
                            _floatWindow.Topmost = false;
                        }
                        // Clearing the frame and hiding the main window leave this window as the
                        // only host of the page.
                        _mainWin.MainFrame.Content = null;
                        _mainWin.Hide();
                        OpacityControlPanel.Visibility = Visibility.Visible;
                        // In floating mode the background follows the slider;
                        // OpacitySlider_ValueChanged keeps applying later changes.
                        ChangeTransparency(OpacitySlider.Value);
                        // 如果正在翻译，启动计时器
                        if (_isTranslating && !_isPaused)
                        {
                            _toolbarHideTimer?.Start();//激活工具栏自动隐藏功能
                        }
                    }
                    else
                    {
                        try
                        {
                            // 停止工具栏隐藏计时器
                            _toolbarHideTimer?.Stop();

                            // Hiding and clearing the content come first, so the page is free to
                            // go back into the main frame.
                            _floatWindow.Hide();
                            _floatWindow.Content = null;
                            _mainWin.Left = _floatWindow.Left;
                            _mainWin.Top = _floatWindow.Top;
                            _mainWin.MainFrame.Content = this;

                            _mainWin.Show();
                            OpacityControlPanel.Visibility = Visibility.Collapsed;
                            // Back in the main window the background is fixed at 0.9 opacity
                            // rather than the slider value, matching ApplySettings.
                            ChangeTransparency(0.9);

                            // 确保工具栏在返回主窗口时显示
                            TopToolbar.Visibility = Visibility.Visible;
                            _isToolbarVisible = true;
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("关闭悬浮窗错误: " + ex.Message);
                            MessageManager.Error(LanguageManager.GetLanguageByKey("TranslatePage_CloseFloatingWindowFail"));
                            fenvolix.Utils.SystemInfoUtils.SaveErrInfo(ex);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("悬浮窗切换错误: " + ex.Message);
                MessageManager.Error(LanguageManager.GetLanguageByKey("TranslatePage_FloatingWindowSwitchFail"));
                fenvolix.Utils.SystemInfoUtils.SaveErrInfo(ex);
            }
        }

        private void PinButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is ToggleButton toggleButton)
                {
                    // Pins or unpins both windows. The glyph set below is what
                    // FloatWindowToggle_Click reads when it reopens the floating window.
                    _mainWin.Topmost = toggleButton.IsChecked == true;
                    if (_floatWindow != null)
                    {
                        _floatWindow.Topmost = toggleButton.IsChecked == true;
                    }
                    if (toggleButton.FindName("PinIcon") is TextBlock pinIconTextBlock)
                    {
                        pinIconTextBlock.Text = toggleButton.IsChecked == true ? "📍" : "📌";
                    }
                    MessageManager.Success(toggleButton.IsChecked == true ? LanguageManager.GetLanguageByKey("TranslatePage_WindowTopped") : LanguageManager.GetLanguageByKey("TranslatePage_CancelTopped"));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("置顶切换错误: " + ex.Message);
                fenvolix.Utils.SystemInfoUtils.SaveErrInfo(ex);
            }
        }

        public void UpdateCurrentTranslation(string text)
        {
            // The text itself is never shown. It only clears the history and resets auto-scroll
            // when it contains one of two fixed Chinese phrases, then scrolls if auto-scroll is
            // on.
            if (TranslationHistoryPanel != null)
            {
                if (text.Contains("等待开始翻译") 
                    || text.Contains("正在录制系统声音"))
                {
                    TranslationHistoryPanel.Children.Clear();
                    _shouldAutoScroll = true;
                }
                ScrollToEndIfNeeded();
            }
        }
        private string AddTextPrefix(string text, string textType)
        {
            // Mode "5" returns the text unchanged. Otherwise type "1" gets the localized original
            // prefix and "2" the translation prefix, as "[P] text". Any other type gives "[]
            // text".
            if (_costType == "5")
            {
                return text;
            }
            
            string prefix = "";
            switch(textType)
            {
                case "1":
                    prefix = LanguageManager.GetLanguageByKey("TranslatePage_OriginalPrefix");
                    break;
                case "2":
                    prefix = LanguageManager.GetLanguageByKey("TranslatePage_TranslationPrefix");
                    break;
                default:
                    prefix = "";
                    break;
            }
            
            // Empty text yields empty, so an entry without a translation never shows a bare
            // prefix.
            return !string.IsNullOrEmpty(text) ? $"[{prefix}] " + text : string.Empty;
        }
        private void CopyTextToClipboard(string text)
        {
            try
            {
                // Shows the helper's success or failure as a message. An exception gets a shorter
                // failure message and is logged.
                if (WindowUtils.CopyTextToClipboard(text, 3, 100))
                {
                    MessageManager.Info(LanguageManager.GetLanguageByKey("TranslatePage_CopySuccess"));
                }
                else
                {
                    MessageManager.Error(LanguageManager.GetLanguageByKey("TranslatePage_CopyFail"));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("复制文本错误: " + ex.Message);
                MessageManager.Error(LanguageManager.GetLanguageByKey("TranslatePage_CopyFailSimple"));
                fenvolix.Utils.SystemInfoUtils.SaveErrInfo(ex);
            }
        }
        private void TextBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Copies a clicked line without its "[P] " marker, using the Tag set in
            // AddTranslationResult: "1" for original, "2" for translation. Example: "[P] hello"
            // copies as "hello". Replace removes every occurrence of the marker, and mode "5"
            // lines have none.
            if (sender is TextBlock textBlock)
            {
                string text = textBlock.Text;
                string type = textBlock.Tag.ToString();
                if (string.IsNullOrEmpty(text)) return;
                if (type == "1")
                {
                    string copyText = text.Replace($"[{LanguageManager.GetLanguageByKey("TranslatePage_OriginalPrefix")}] ", "");
                    CopyTextToClipboard(copyText);
                    return;
                }
                else if (type == "2")
                {
                    string copyText = text.Replace($"[{LanguageManager.GetLanguageByKey("TranslatePage_TranslationPrefix")}] ", "");
                    CopyTextToClipboard(copyText);
                    return;
                }
                else
                {
                    CopyTextToClipboard(text);
                }
            }
        }
        private void UpdateIntermediateResult(string sourceText, string translatedText)
        {
            // Every call resets the no-activity counter, including the clearing call with two
            // empty strings.
            _noActivityCounter = 0;

            // Two empty strings hide the whole preview, as the final-result handlers and stop do.
            if (string.IsNullOrEmpty(sourceText) && string.IsNullOrEmpty(translatedText))
            {
                PreviewBorder.Visibility = Visibility.Collapsed;
                return;
            }

            if (PreviewBorder.Visibility != Visibility.Visible)
            {
                PreviewBorder.Visibility = Visibility.Visible;
            }

            PreviewSourceText.Text = AddTextPrefix(sourceText, "1");
            // Mode "5" shows only the source line and keeps the translation line collapsed.
            if (_costType == "5")
            {
                PreviewSourceText.Visibility = Visibility.Visible;
                PreviewTranslatedText.Visibility = Visibility.Collapsed;
            }
            else
            {
                PreviewTranslatedText.Text = AddTextPrefix(translatedText, "2");
            }
            ScrollToEndIfNeeded();
        }
        /// <summary>
        /// Appends one entry (timestamp, original, translation) to the history, animates it in and
        /// scrolls if auto-scroll is on, then appends the same entry to the session's text log. The
        /// entry's blocks carry Name and Tag so that ApplySettings can restyle them and the click
        /// handler can strip prefixes. Visibility follows SubtitleType, except that mode "5" always
        /// hides the translation.
        /// </summary>
        private void AddTranslationResult(string timestamp, string sourceText, string translatedText)
        {
            _noActivityCounter = 0;

            // 主容器
            StackPanel mainPanel = new StackPanel
            {
                Margin = new Thickness(0, 0, 0, 16),
                Opacity = 0,
                RenderTransform = new TranslateTransform(0, 20)
            };

            // 时间戳
            TextBlock timestampText = new TextBlock
            {
                Text = $"[{timestamp}]",
                Foreground = Brushes.Gray,
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 4)
            };

            mainPanel.Children.Add(timestampText);

            // Colors and font size are read for each entry, so entries added after a settings
            // change already use the new values.
            var sourceTextBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Properties.Settings.Default.OriginalTextColor));
            var translatedTextBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Properties.Settings.Default.TranslationTextColor));
            double fontSize = Properties.Settings.Default.FontSize;

            // 原文文本
            TextBlock sourceTextBlock = new TextBlock
            {
                Text = AddTextPrefix(sourceText, "1"),
                Foreground = sourceTextBrush,
                TextWrapping = TextWrapping.Wrap,
                FontSize = fontSize,
                LineHeight = 20,
                Margin = new Thickness(0, 0, 0, 4),
                Cursor = System.Windows.Input.Cursors.Hand,
                Name = _sourceTextName,
                Tag = "1"
            };
            // Both lines share one click handler, which uses the Tag to decide which prefix to
            // remove.
            sourceTextBlock.MouseLeftButtonDown += TextBlock_MouseLeftButtonDown;

            // 译文文本
            TextBlock translationText = new TextBlock
            {
                Text = AddTextPrefix(translatedText, "2"),
                Foreground = translatedTextBrush,
                TextWrapping = TextWrapping.Wrap,
                FontSize = fontSize,
                LineHeight = 20,
                Cursor = System.Windows.Input.Cursors.Hand,
                Name = _translatedTextName,
                Tag = "2"
            };
            translationText.MouseLeftButtonDown += TextBlock_MouseLeftButtonDown;

            // This mirrors ApplySettings, so new entries match the visibility that restyling gives
            // older ones.
            if (_costType == "5")
            {
                // 识别模式不显示译文
                translationText.Visibility = Visibility.Collapsed;
            }
            else
            {
                switch (Properties.Settings.Default.SubtitleType)
                {
                    case "Original":
                        // 原文模式，隐藏译文
                        translationText.Visibility = Visibility.Collapsed;
                        break;
                    case "Translation":
                        // 译文模式，隐藏原文
                        sourceTextBlock.Visibility = Visibility.Collapsed;
                        break;
                    default:
                        break;
                }
            }

            mainPanel.Children.Add(sourceTextBlock);
            mainPanel.Children.Add(translationText);

            TranslationHistoryPanel.Children.Add(mainPanel);

            // 淡入上浮动画
            var storyboard = new Storyboard();

            // The panel starts transparent and 20 px low, matching these From values, so it never
            // flashes at its final position before Begin. The fade takes 400 ms with a cubic
            // ease-out, and the slide 500 ms with one elastic bounce through the
            // TranslateTransform's Y.
            var fadeInAnimation = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(400),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(fadeInAnimation, mainPanel);
            Storyboard.SetTargetProperty(fadeInAnimation, new PropertyPath(OpacityProperty));
            storyboard.Children.Add(fadeInAnimation);

            var slideUpAnimation = new DoubleAnimation
            {
                From = 20,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(500),
                EasingFunction = new ElasticEase
                {
                    EasingMode = EasingMode.EaseOut,
                    Oscillations = 1,
                    Springiness = 3
                }
            };
            Storyboard.SetTarget(slideUpAnimation, mainPanel);
            Storyboard.SetTargetProperty(slideUpAnimation, new PropertyPath("(UIElement.RenderTransform).(TranslateTransform.Y)"));
            storyboard.Children.Add(slideUpAnimation);
            storyboard.Begin();

            // Scrolls after the panel is in the tree, so the new entry is included in the scroll
            // extent.
            ScrollToEndIfNeeded();

            // 写入文本文件
            try
            {
                // Nothing is written when no session file is open. Each entry is written as
                // "[HH:mm:ss]", then the original, prefixed unless in mode "5", then the
                // translation unless in mode "5", then a blank line. Flushing every entry keeps
                // the .txt current during the session, and write failures are only logged.
                if (_currentTextWriter != null)
                {
                    _currentTextWriter.WriteLine($"[{timestamp}]");

                    if (!string.IsNullOrEmpty(sourceText))
                    {
                        if (_costType == "5")
                        {
                            _currentTextWriter.WriteLine(sourceText);
                        }
                        else
                        {
                            _currentTextWriter.WriteLine($"[{LanguageManager.GetLanguageByKey("TranslatePage_OriginalPrefix")}] {sourceText}");
                        }
                    }

                    if (!string.IsNullOrEmpty(translatedText) && _costType != "5")
                    {
                        _currentTextWriter.WriteLine($"[{LanguageManager.GetLanguageByKey("TranslatePage_TranslationPrefix")}] {translatedText}");
                    }

                    _currentTextWriter.WriteLine();
                    _currentTextWriter.Flush();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("写入文本文件错误: " + ex.Message);
            }
        }

        public void ClearHistory()
        {
            // Public. It empties the history and preview and resets the status and auto-scroll.
            // InitializeTranslation calls it at the start of every new session.
            TranslationHistoryPanel.Children.Clear();
            UpdateIntermediateResult(string.Empty, string.Empty);
            StatusIndicator.Fill = Brushes.Gray;
            StatusTooltip.Text = _costType == "5" ? LanguageManager.GetLanguageByKey("TranslatePage_StatusNotStarted") : LanguageManager.GetLanguageByKey("TranslatePage_StatusNotTranslated");
            StatusText.Text = _costType == "5" ? LanguageManager.GetLanguageByKey("TranslatePage_StatusWaiting") : LanguageManager.GetLanguageByKey("TranslatePage_StatusWaiting");
            // 重置自动滚动状态
            _shouldAutoScroll = true;
            ScrollToEndIfNeeded();
        }

        // 用户滚动鼠标滚轮时停止自动滚动
        private void MainScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Any wheel movement turns auto-scroll off, scrolling down included, until
            // ScrollChanged sees the bottom again.
            _shouldAutoScroll = false;
        }

        // 滚动到底部时恢复自动滚动
        private void MainScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Within one pixel of the bottom counts as the end. Example: offset 500, viewport 300
            // and extent 800.5 give 0.5, so auto-scroll resumes.
            if (Math.Abs(e.VerticalOffset + e.ViewportHeight - e.ExtentHeight) < 1)
            {
                _shouldAutoScroll = true;
            }
        }

        private void ScrollToEndIfNeeded()
        {
            // Only the history's own ScrollViewer moves, and only while auto-scroll is on.
            if (_shouldAutoScroll)
            {
                MainScrollViewer.ScrollToEnd();
            }
        }

        #region 生成记录文件
        /// <summary>
        /// Finds a writable folder, then opens the session's writers. The candidate roots are tried
        /// in order: Documents, roaming AppData, temp and the app directory, each with the same app
        /// folder and a "Translate Files" subfolder. The first root where both folders exist or can
        /// be created and a test file can be written and deleted wins. If none works it throws
        /// IOException, and the outer catch shows it and rethrows.
        /// </summary>
        private void CreateHistoryFolder()
        {
            

            try
            {
                // 尝试多个文件夹位置
                var possibleFolders = new List<string>();

                // 1. 尝试我的文档
                try
                {
                    // Each path lookup has its own try, so a root that cannot be resolved is
                    // skipped rather than failing the whole search.
                    string myDocuments = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                    if (!string.IsNullOrEmpty(myDocuments))
                    {
                        possibleFolders.Add(Path.Combine(myDocuments, "我们的翻译官"));
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("获取我的文档路径失败: " + ex.Message);
                }

                // 2. 尝试应用程序数据文件夹
                try
                {
                    string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    if (!string.IsNullOrEmpty(appData))
                    {
                        possibleFolders.Add(Path.Combine(appData, "我们的翻译官"));
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("获取AppData路径失败: " + ex.Message);
                }

                // 3. 尝试临时文件夹
                try
                {
                    string tempPath = Path.GetTempPath();
                    if (!string.IsNullOrEmpty(tempPath))
                    {
                        possibleFolders.Add(Path.Combine(tempPath, "我们的翻译官"));
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("获取临时文件夹路径失败: " + ex.Message);
                }

                // 4. 尝试应用程序当前目录
                try
                {
                    string currentDir = AppDomain.CurrentDomain.BaseDirectory;
                    if (!string.IsNullOrEmpty(currentDir))
                    {
                        possibleFolders.Add(Path.Combine(currentDir, "我们的翻译官"));
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("获取当前目录路径失败: " + ex.Message);
                }

                // 尝试所有可能的位置
                Exception lastException = null;
                string targetTranslationFolder = null;

                foreach (var folder in possibleFolders)
                {
                    try
                    {
                        string translationFolder = Path.Combine(folder, "Translate Files");

                        if (!Directory.Exists(folder))
                        {
                            Directory.CreateDirectory(folder);
                        }

                        if (!Directory.Exists(translationFolder))
                        {
                            Directory.CreateDirectory(translationFolder);
                        }

                        // 测试文件夹可访问性
                        string testPath = Path.Combine(translationFolder, "test.tmp");
                        // Creating the directory is not enough: the write-and-delete test proves
                        // that files can actually be made there.
                        File.WriteAllText(testPath, "test");
                        File.Delete(testPath);

                        // 如果成功创建了必要的文件夹，记录当前成功的文件夹
                        targetTranslationFolder = translationFolder;
                        break;
                    }
                    catch (Exception ex)
                    {
                        lastException = ex;
                        Console.WriteLine($"尝试创建文件夹失败: {folder}, 错误: {ex.Message}");
                    }
                }

                // lastException holds the failure of the last candidate tried. The message names
                // the last candidate path in the list.
                if (targetTranslationFolder == null)
                {
                    if (lastException != null)
                    {
                        throw new IOException("无法创建任何文件夹。最后尝试的路径: " +
                            possibleFolders.LastOrDefault() + ", 错误: " + lastException.Message, lastException);
                    }
                    else
                    {
                        throw new IOException("无法创建文件夹，没有可用的路径。");
                    }
                }

                // 是否为继续会话
                bool isContinueSession = _isTranslating && !_isPaused &&
                                       !string.IsNullOrEmpty(_currentAudioFilePath) &&
                                       File.Exists(_currentAudioFilePath);

                // 录音格式
                var desiredFormat = new WaveFormat(16000, 16, 1);

                // 添加调试信息
                Console.WriteLine($"是否是继续会话: {isContinueSession}, 是否正在翻译: {_isTranslating}, 是否暂停: {_isPaused}");

                // A session continues on resume, where _isTranslating is still true, _isPaused was
                // cleared first and the old MP3 exists. A fresh start nulls the path, so it always
                // takes the new-file branch.
                if (isContinueSession)
                {
                    // 继续之前的会话
                    try
                    {
                        // 如果已有文件写入器，先关闭
                        if (_currentMp3Writer != null)
                        {
                            // Any writers left open are flushed and closed before the same files
                            // are reopened for appending.
                            _currentMp3Writer.Flush();
                            _currentMp3Writer.Dispose();
                            _currentMp3Writer = null;
                        }

                        if (_currentTextWriter != null)
                        {
                            _currentTextWriter.Flush();
                            _currentTextWriter.Dispose();
                            _currentTextWriter = null;
                        }

                        // 确保文件可写
                        Thread.Sleep(100); // 等待短暂时间

                        // 尝试打开当前会话的文件 - 使用共享访问模式和完整权限设置
                        var fileStream = new FileStream(_currentAudioFilePath,
                                FileMode.Append, FileAccess.Write, FileShare.ReadWrite);

                        // A new LAME writer appends a new encoded stream after the existing MP3
                        // bytes, and the text log is reopened in append mode. If the writer cannot
                        // be built, the stream is closed and a new file pair is created instead.
                        try
                        {
                            _currentMp3Writer = new LameMP3FileWriter(fileStream, desiredFormat, LAMEPreset.STANDARD);

                            // 重新创建文本文件写入器
                            string textFilePath = Path.ChangeExtension(_currentAudioFilePath, ".txt");
                            _currentTextWriter = new StreamWriter(
                                new FileStream(textFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite),
                                Encoding.UTF8);

                            Console.WriteLine("继续使用当前会话文件: " + _currentAudioFilePath);
                            Console.WriteLine("继续使用当前文本文件: " + textFilePath);
                        }
                        catch
                        {
                            // 如果文件写入器创建失败，关闭文件流
                            fileStream.Dispose();

                            // 创建新会话
                            Console.WriteLine("当前会话文件不可访问: " + _currentAudioFilePath);
                            // Both fallbacks use the folder already verified above, so a
                            // continuation failure still yields usable files.
                            CreateNewSessionFile(targetTranslationFolder, desiredFormat);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("继续会话文件访问错误: " + ex.Message);
                        // 创建新会话
                        CreateNewSessionFile(targetTranslationFolder, desiredFormat);
                    }
                }
                else
                {
                    // 创建新会话
                    Console.WriteLine("创建新会话文件");
                    CreateNewSessionFile(targetTranslationFolder, desiredFormat);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("创建历史文件夹错误: " + ex.Message);
                MessageManager.Error(String.Format(LanguageManager.GetLanguageByKey("TranslatePage_CreateHistoryFolderFail"), ex.Message));
                throw;
            }
        }

        /// <summary>
        /// Closes any open writers, logging but ignoring close errors, then creates a new pair
        /// named "recognize_" or "translation_" plus a yyyyMMddHHmmss stamp, with .mp3 and .txt
        /// extensions.
        /// </summary>
        private void CreateNewSessionFile(string sessionFolder, WaveFormat desiredFormat)
        {
            // 关闭之前的写入器
            if (_currentMp3Writer != null)
            {
                try
                {
                    _currentMp3Writer.Flush();
                    _currentMp3Writer.Dispose();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("关闭旧写入器错误: " + ex.Message);
                }
                _currentMp3Writer = null;
            }

            if (_currentTextWriter != null)
            {
                try
                {
                    _currentTextWriter.Flush();
                    _currentTextWriter.Dispose();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("关闭旧文本写入器错误: " + ex.Message);
                }
                _currentTextWriter = null;
            }

            // 在新的会话文件夹中创建文件
            string timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
            string fileprefix = _costType == "5" ? "recognize" : "translation";
            // FileMode.Create truncates an existing file of the same name, and FileShare.ReadWrite
            // lets other programs open the files while the session writes them.
            _currentAudioFilePath = Path.Combine(sessionFolder, fileprefix + "_" + timestamp + ".mp3");
            string textFilePath = Path.Combine(sessionFolder, fileprefix + "_" + timestamp + ".txt");

            // 使用支持共享访问的文件流
            _currentMp3Writer = new LameMP3FileWriter(
                new FileStream(_currentAudioFilePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite),
                desiredFormat, LAMEPreset.STANDARD);

            _currentTextWriter = new StreamWriter(
                new FileStream(textFilePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite),
                Encoding.UTF8);

            Console.WriteLine("创建新会话文件: " + _currentAudioFilePath);
            Console.WriteLine("创建新文本文件: " + textFilePath);
        }
        #endregion


        /// <summary>
        /// Order: mark running and start timers, read language codes, clear history, then start
        /// capture and recognition. On failure the session is marked stopped, the timers stop, the
        /// start button is re-enabled and the exception goes to the caller.
        /// </summary>
        private async Task InitializeTranslation()
        {
            try
            {
                StartButton.IsEnabled = false;
                // Set before recognition starts because HandleAudioData drops every buffer while
                // this flag is false.
                _isTranslating = true;
                _totalTranslationTime = TimeSpan.Zero;
                _statusTimer.Start();
                _keepupTimer.Start();

                _noActivityCounter = 0;

                Console.WriteLine("初始化翻译");

                // 源语言和目标语言
                _sourceLanguage = GetLanguageCodeFromName(SourceLanguageText.Text);
                // The codes are derived again from the displayed names, so the labels decide the
                // languages at start. Modes "15" and "24" do not use _sourceLanguage for
                // recognition; they read the saved list or detect freely.
                _targetLanguage = GetLanguageCodeFromName(TargetLanguageText.Text);

                // 清空历史记录
                ClearHistory();

                // 重新初始化开始全新的识别会话
                _currentAudioFilePath = null; // 确保强制创建新文件

                await StartSystemAudioTranslation();

                StartButton.IsEnabled = true;
                // The stop button appears only after a start succeeded. On failure the catch
                // re-enables start and leaves stop hidden.
                StopButton.Visibility = Visibility.Visible;
                await UpdateTranslationStateAsync();
            }
            catch (Exception)
            {
                _isTranslating = false;
                _statusTimer.Stop();
                _keepupTimer.Stop();
                StartButton.IsEnabled = true;
                throw;
            }
        }

        /// <summary>
        /// Searches the source list first, then the target list, and the first entry matching in
        /// any of its three names wins, so a name present in both lists resolves through the source
        /// list. With no match or a load failure, a name containing the Chinese word for English
        /// gives "en-US", and anything else gives "zh-Hans".
        /// </summary>
        private string GetLanguageCodeFromName(string languageName)
        {

            try
            {
                var sourceLanguages = EmbeddedResourceManager.ReadEmbeddedResourceJson<List<LanguageItem>>("Resources.translateSourceLanguage.json");
                var targetLanguages = EmbeddedResourceManager.ReadEmbeddedResourceJson<List<LanguageItem>>("Resources.translateTargetLanguage.json");

                if (sourceLanguages == null || targetLanguages == null)
                {
                    throw new Exception(LanguageManager.GetLanguageByKey("TranslatePage_LanguageConfigError"));
                }

                // Names are compared exactly, in each of the three interface languages, since the
                // dialog shows and saves the name of the current one. A comma-joined
                // multi-language label or "Auto" matches only if the lists contain that exact text.
                var sourceLanguage = sourceLanguages.FirstOrDefault(lang => lang.LanguageName == languageName || lang.LanguageNameEn == languageName || lang.LanguageNameZhTW == languageName);
                if (sourceLanguage != null)
                {
                    return sourceLanguage.LanguageCode;
                }

                var targetLanguage = targetLanguages.FirstOrDefault(lang => lang.LanguageName == languageName || lang.LanguageNameEn == languageName || lang.LanguageNameZhTW == languageName);
                if (targetLanguage != null)
                {
                    return targetLanguage.LanguageCode;
                }
                return languageName.Contains("英语") ? "en-US" : "zh-Hans";
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format(LanguageManager.GetLanguageByKey("TranslatePage_GetLanguageCodeError"), ex.Message));
                return languageName.Contains("英语") ? "en-US" : "zh-Hans";
            }
        }

        /// <summary>
        /// Opens the general settings page in a modal 700×950 window owned by this page's window.
        /// While it is open, each SettingsChanged event restyles existing entries and refreshes the
        /// audio-source label. StartNewTranslation also calls it with null arguments when no device
        /// exists.
        /// </summary>
        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var settingsWindow = new Window
                {
                    Title = LanguageManager.GetLanguageByKey("TranslatePage_SettingsWindowTitle"),
                    Width = 700,
                    Height = 950,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    WindowStyle = WindowStyle.SingleBorderWindow,
                    ResizeMode = ResizeMode.CanResize,
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFF")),
                    ShowInTaskbar = false
                };

                var generalSettingsPage = new GeneralSettingsPage(_costType, this);
                // The settings page's own frame is collapsed inside this dialog.
                generalSettingsPage.MainFrame.Visibility = Visibility.Collapsed;
                generalSettingsPage.SettingsChanged += (s, args) =>
                {
                    ApplySettings();
                    UpdateAudioSourceDisplay();
                };

                settingsWindow.Content = generalSettingsPage;
                settingsWindow.Owner = Window.GetWindow(this);
                settingsWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                Console.WriteLine("打开设置窗口错误: " + ex.Message);
                MessageManager.Error(String.Format(LanguageManager.GetLanguageByKey("TranslatePage_OpenSettingsFail"), ex.Message));
            }
        }

        /// <summary>
        /// Restyles everything already on screen: the background opacity, then the font size, color
        /// and visibility of every history entry, then the preview lines. It runs at construction
        /// and after each settings change, and errors are only logged.
        /// </summary>
        private void ApplySettings()
        {
            try
            {
                // 根据悬浮窗状态设置透明度
                ChangeTransparency(FloatWindowToggle.IsChecked == true ? OpacitySlider.Value : 0.9);

                // 更新字体和颜色
                // Mode 5 has no translation lines, so it ignores SubtitleType as AddTranslationResult
                // does and takes the bilingual default, which hides them.
                string subtitleType = _costType == "5" ? string.Empty : Properties.Settings.Default.SubtitleType;
                var sourceTextBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Properties.Settings.Default.OriginalTextColor));
                var translatedTextBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Properties.Settings.Default.TranslationTextColor));
                double fontSize = Properties.Settings.Default.FontSize;

                // 更新历史记录面板
                foreach (var child in TranslationHistoryPanel.Children)
                {
                    if (child is StackPanel panel)
                    {
                        foreach (var item in panel.Children)
                        {
                            if (item is TextBlock textBlock)
                            {
                                // Every TextBlock in an entry is visited, the unnamed timestamp
                                // included, so it also takes the new font size. In mode "5" every
                                // block takes the original color, while in other modes the
                                // timestamp keeps its grey.
                                textBlock.FontSize = fontSize;

                                // 识别模式下不同于翻译模式
                                if (textBlock.Name == _sourceTextName || _costType == "5")
                                {
                                    textBlock.Foreground = sourceTextBrush;
                                }
                                else if (textBlock.Name == _translatedTextName)
                                {
                                    textBlock.Foreground = translatedTextBrush;
                                }

                                switch (subtitleType)
                                {
                                    case "Original":
                                        
                                        // 原文模式，隐藏译文
                                        if (textBlock.Name == _sourceTextName)
                                        {
                                            textBlock.Visibility = Visibility.Visible;
                                        }
                                        else if (textBlock.Name == _translatedTextName)
                                        {
                                            textBlock.Visibility = Visibility.Collapsed;
                                        }
                                        break;
                                    case "Translation":
                                        // 译文模式，隐藏原文
                                        if (textBlock.Name == _sourceTextName)
                                        {
                                            textBlock.Visibility = Visibility.Collapsed;
                                        }
                                        else if (textBlock.Name == _translatedTextName)
                                        {
                                            textBlock.Visibility = Visibility.Visible;
                                        }
                                        break;
                                    default:
                                        // Mode "5" keeps its hidden translation lines hidden even
                                        // under the bilingual default.
                                        if(_costType == "5" && textBlock.Name == _translatedTextName)
                                        {
                                            textBlock.Visibility = Visibility.Collapsed;
                                            break;
                                        }
                                        // 双语模式，显示所有文本
                                        textBlock.Visibility = Visibility.Visible;

                                        break;
                                }
                            }
                        }
                    }
                }



                // 更新原文和译文的样式
                if (PreviewSourceText != null)
                {
                    // The preview blocks take the same font size and colors as history entries, so
                    // live and final text look alike.
                    PreviewSourceText.FontSize = fontSize;
                    PreviewSourceText.Foreground = sourceTextBrush;

                }

                if (PreviewTranslatedText != null)
                {
                    PreviewTranslatedText.FontSize = fontSize;
                    PreviewTranslatedText.Foreground = translatedTextBrush;
                }

                // 根据不同的字幕类型更新显示    
                if (PreviewSourceText != null && PreviewTranslatedText != null)
                {
                    // 根据当前所选字幕模式，修改 现有文本内容
                    switch (subtitleType)
                    {
                        case "Original":
                            // 原文模式，隐藏译文
                            PreviewSourceText.Visibility = Visibility.Visible;
                            PreviewTranslatedText.Visibility = Visibility.Collapsed;
                            break;
                        case "Translation":
                            // 译文模式，隐藏原文
                            PreviewSourceText.Visibility = Visibility.Collapsed;
                            PreviewTranslatedText.Visibility = Visibility.Visible;
                            break;
                        default:
                            // In mode "5" the preview keeps only the source line, as
                            // UpdateIntermediateResult also enforces.
                            if(_costType == "5")
                            {
                                PreviewTranslatedText.Visibility = Visibility.Collapsed;
                                break;
                            }
                            // 双语模式，显示所有文本
                            PreviewSourceText.Visibility = Visibility.Visible;
                            PreviewTranslatedText.Visibility = Visibility.Visible;
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("应用设置错误: " + ex.Message);
            }
        }

        private async void StartButton_Click(object sender, RoutedEventArgs e)
        {
            // One button has three actions: start when idle, pause when running and resume when
            // paused.
            try
            {
                // 对于识别模式，强制设置目标语言为空（避免初始化时选择错误参数）
                if (_costType == "5")
                {
                    // Cleared so that InitAzure's backend requests send an empty target for
                    // recognition-only sessions.
                    _targetLanguage = string.Empty;
                }

                if (!_isTranslating)
                {
                    await StartNewTranslation();
                }
                else
                {
                    if (_isPaused)
                    {
                        // Resume first runs InitAzure again with "Y" for fresh credentials. A
                        // false result ends the click without resuming and with no message from
                        // this method.
                        if (!InitAzure("Y"))
                        {
                            return;
                        }
                        await HandleTranslationStateChange("resume");
                    }
                    else
                    {
                        await HandleTranslationStateChange("pause");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("开始按钮点击错误: " + ex.Message);
                MessageManager.Error(String.Format(LanguageManager.GetLanguageByKey("TranslatePage_StartButtonFail"), ex.Message));
            }
        }

        private async Task StartNewTranslation()
        {
            // Checks preconditions in order: a default device of the chosen kind (otherwise it
            // warns and opens settings), InitAzure with "N", and a non-empty usable key. Only then
            // does it hide the hint and call InitializeTranslation, whose exceptions reach
            // StartButton_Click.
            bool isComputerAudioSelected = Properties.Settings.Default.IsComputerAudioSelected;

            if (!AudioDeviceManager.HasDefaultDevice(isComputerAudioSelected))
            {
                string deviceType = isComputerAudioSelected ? LanguageManager.GetLanguageByKey("GeneralSettings_ComputerAudio") : LanguageManager.GetLanguageByKey("GeneralSettings_MicrophoneAudio");
                string message = String.Format(LanguageManager.GetLanguageByKey("TranslatePage_NoDevice"), deviceType);
                MessageManager.Warning(message);
                StatusIndicator.Fill = Brushes.Red;
                StatusTooltip.Text = message;
                StatusText.Text = message;
                SettingsButton_Click(null, null);
                return;
            }


            if (!InitAzure("N"))
            {
                return;
            }


            if (string.IsNullOrEmpty(_subscriptionKey) || _subscriptionKey == "YOUR_SUBSCRIPTION_KEY")
            {
                MessageManager.Warning(LanguageManager.GetLanguageByKey("TranslatePage_SetAzureKey"));
                return;
            }

            HintTextBlock.Visibility = Visibility.Collapsed;

            await InitializeTranslation();
            MessageManager.Success(_costType == "5" ? LanguageManager.GetLanguageByKey("TranslatePage_StartedRecognition") : LanguageManager.GetLanguageByKey("TranslatePage_StartedTranslation"));
        }

        private void HttpRequestFail(JToken jToken)
        {
            // Handles a failed backend reply for keepup and end calls. The four listed codes pause
            // at once. For "ERROR" the counter goes 0→1→2→3, so the fourth failure in a row
            // pauses; any other code pauses once the count has reached 10. Pause is not awaited,
            // and HandleTranslationStateChange ignores it when the session is stopped or already
            // paused.
            string code = jToken["code"].ToString();
            string message = jToken["message"].ToString();
            switch (code)
            {
                case "DIA001": // 超出使用时间
                case "DIA004":
                case "DIA005":
                case "DIA006":
                    HandleTranslationStateChange("pause");
                    break;
                case "ERROR": // 三次以上失败将自动暂停
                    if (_keepupFailCnt >= 3)
                    {
                        HandleTranslationStateChange("pause");
                        break;
                    }
                    else
                    {
                        _keepupFailCnt++;
                        break;
                    }
                default:
                    if (_keepupFailCnt >= 10)
                    {
                        HandleTranslationStateChange("pause");
                        break;
                    }
                    _keepupFailCnt++;
                    break;
            }
        }
        private async Task EndTranslate()
        {
            // 重置保活
            JObject paramEndTranslate = new JObject();
            // Sends the keepup key with a millisecond Unix timestamp. On success it runs
            // ReleaseResourcesAsync, unawaited, and a failure goes to HttpRequestFail.
            paramEndTranslate["keepupKey"] = this._keepupKey;
            paramEndTranslate["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
            HttpUtil.HttpPost("/cost/endTranslate", paramEndTranslate, res =>
            {
                ReleaseResourcesAsync();
            }, res => { HttpRequestFail(res); });
        }
        private void Keepup()
        {
            // 重置保活
            JObject paramKeepup = new JObject();
            // Keepup sends the same two fields as the end call. Success resets the failure count
            // and asks the main window to refresh the balance. The 30-second timer calls it, and
            // InitAzure calls it once right after credentials arrive.
            paramKeepup["keepupKey"] = this._keepupKey;
            paramKeepup["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
            HttpUtil.HttpPost("/cost/keepup", paramKeepup, res =>
            {
                _keepupFailCnt = 0;
                _mainWin.UpdateBalance(false);
            }, res => { HttpRequestFail(res); });
        }

        /// <summary>
        /// Makes two chained backend calls. The first gets a signature for the mode and languages,
        /// the second sends it with "continueFlag" to the mode's endpoint, which returns the key,
        /// region and keepup key, and a first keepup follows. It returns false at once when the
        /// runtime check fails.
        /// </summary>
        private bool InitAzure(string ContinueFlag)
        {
            bool succeeded = false;
            if (!fenvolix.Utils.SystemInfoUtils.CheckVc_redist(true))
            {
                return succeeded;
            }
            JObject paramKeepupSin = new JObject();
            paramKeepupSin["costType"] = _costType;
            paramKeepupSin["from"] = this._sourceLanguage;
            paramKeepupSin["to"] = this._targetLanguage;
            HttpUtil.HttpPost("/signature/getKeepupSin", paramKeepupSin, res =>
            {
                JToken keepupSin = JToken.Parse(res)["keepupSin"];
                string path = "";
                JObject paramKeepKey = new JObject();
                paramKeepKey["keepupSin"] = keepupSin;
                paramKeepKey["from"] = this._sourceLanguage;
                paramKeepKey["to"] = this._targetLanguage;
                paramKeepKey["continueFlag"] = ContinueFlag;

                // The second request's path is picked by mode, one per known code. An unknown code
                // shows a warning and leaves the path empty.
                if (_costType == "11")
                {
                    path = "/signature/getMicrosoftSin";
                }
                else if (_costType == "7")
                {
                    path = "/signature/getMicrosoftSin7";
                }
                else if (_costType == "5")
                {
                    path = "/signature/getMicrosoftVoice";
                }
                else if (_costType == "15")
                {
                    path = "/signature/getMicrosoftSin15";
                }
                else if (_costType == "24")
                {
                    path = "/signature/getMicrosoftSin24";
                }
                else
                {
                    MessageManager.Warning("不支持的翻译模式");
                    succeeded = false;
                }
                HttpUtil.HttpPost(path, paramKeepKey, res2 =>
                { 
                    JToken result = JToken.Parse(res2);
                    // Overwriting these fields means the next recognizer built by
                    // StartSystemAudioTranslation uses the fresh credentials.
                    this._subscriptionKey = result["microsoftAccessKey"].ToString();
                    this._region = result["microsoftAppId"].ToString();
                    this._keepupKey = result["keepupKey"].ToString();

                    Keepup();
                    succeeded = true;
                }, null);
            }, res => { succeeded = false; });
            // Only the callbacks set the flag. The returned value holds whatever they set before
            // HttpPost returned, and false if none ran by then.
            return succeeded;
        }

        private void OpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Only acts once a floating window exists. Before that, the slider's value is first
            // read when the window is created.
            if (_floatWindow != null)
            {
                ChangeTransparency(e.NewValue);
            }
        }

        /// <summary>
        /// Takes the background opacity in 0..1. Example: 0.9 gives alpha 229. The preview uses
        /// (0.9 + 0.01) * 255 = 232, capped at 255 for 1.0, so it always stays at least as opaque
        /// as the page.
        /// </summary>
        private void ChangeTransparency(double opacity)
        {
            Color backgroundColor = (Color)ColorConverter.ConvertFromString(Properties.Settings.Default.BackgroundColor);

            TranslateWin.Background = new SolidColorBrush(Color.FromArgb((byte)(opacity * 255), backgroundColor.R, backgroundColor.G, backgroundColor.B));
            // 确保预览区域也有最小透明度（避免完全透明）
            PreviewBorder.Background = new SolidColorBrush(Color.FromArgb((byte)Math.Min((opacity + 0.01) * 255, 255), backgroundColor.R, backgroundColor.G, backgroundColor.B));
        }

        #region 语音识别事件处理
        private void SpeechRecognizer_Recognizing(object sender, SpeechRecognitionEventArgs e)
        {
            // The recognition-only counterpart: partial text goes to the preview with an empty
            // translation, marshalled synchronously to the UI thread.
            if (_isPaused) return;

            Dispatcher.Invoke(() =>
            {
                try
                {
                    //识别中
                    if (e.Result.Reason == ResultReason.RecognizingSpeech)
                    {
                        string recognizingText = e.Result.Text;
                        if (!string.IsNullOrEmpty(recognizingText))
                        {
                            UpdateIntermediateResult(recognizingText, string.Empty);
                            if (!_isPaused)
                            {
                                StatusIndicator.Fill = Brushes.LightGreen;
                                StatusTooltip.Text = LanguageManager.GetLanguageByKey("TranslatePage_Recognizing");
                                StatusText.Text = LanguageManager.GetLanguageByKey("TranslatePage_Recognizing");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("实时识别更新错误: " + ex.Message);
                }
            });
        }

        private void SpeechRecognizer_Recognized(object sender, SpeechRecognitionEventArgs e)
        {
            // A final recognition result becomes a history entry and a log entry with an empty
            // translation, and the status turns green unless paused.
            try
            {
                if (e.Result.Reason == ResultReason.RecognizedSpeech)
                {
                    Dispatcher.Invoke(() =>
                    {
                        try
                        {
                            string timestamp = DateTime.Now.ToString("HH:mm:ss");
                            string sourceText = e.Result.Text;

                            if (!string.IsNullOrEmpty(sourceText))
                            {
                                UpdateIntermediateResult(string.Empty, string.Empty);
                               
                                AddTranslationResult(timestamp, sourceText, string.Empty);

                                if (!_isPaused)
                                {
                                    StatusIndicator.Fill = Brushes.Green;
                                    StatusTooltip.Text = LanguageManager.GetLanguageByKey("TranslatePage_Recognized");
                                    StatusText.Text = LanguageManager.GetLanguageByKey("TranslatePage_Recognized");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("UI更新错误: " + ex.Message);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("识别事件处理错误: " + ex.Message);
            }
        }

        private void SpeechRecognizer_Canceled(object sender, SpeechRecognitionCanceledEventArgs e)
        {
            // Shows the cancellation code and details in the status area and clears the preview;
            // the recognizer and the session flags are left as they are.
            Dispatcher.Invoke(() =>
            {
                string message = $"识别取消: {e.ErrorCode} - {e.ErrorDetails}";
                UpdateCurrentTranslation(message);
                UpdateIntermediateResult(string.Empty, string.Empty);
                StatusIndicator.Fill = Brushes.Red;
                StatusTooltip.Text = message;
                StatusText.Text = message;
            });
        }
        #endregion

        private void UpdateAudioSourceDisplay()
        {
            // Shows which source the next session will capture from. It reads the same setting
            // SetupAudioCapture uses.
            bool isComputerAudioSelected = Properties.Settings.Default.IsComputerAudioSelected;
            AudioSourceText.Text = isComputerAudioSelected ? LanguageManager.GetLanguageByKey("TranslatePage_RecognizeComputerSound") : LanguageManager.GetLanguageByKey("TranslatePage_RecognizeMicrophoneSound");
        }

        private void SwitchLanguageButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Swapping is refused while a session runs unpaused and in the multi-language
                // modes.
                if (_isTranslating && !_isPaused)
                {
                    MessageManager.Warning(LanguageManager.GetLanguageByKey("TranslatePage_TranslationSwitchNotAllowed"));
                    return;
                }

                if (_costType == "15" || _costType == "24")
                {
                    MessageManager.Warning(LanguageManager.GetLanguageByKey("TranslatePage_MultiLanguageSwitchNotAllowed"));
                    return;
                }
                JObject switchLanguageParam = new JObject();
                switchLanguageParam["fromCode"] = this._sourceLanguage;
                switchLanguageParam["fromCodeName"] = SourceLanguageText.Text;
                switchLanguageParam["toCode"] = this._targetLanguage;
                switchLanguageParam["toCodeName"] = TargetLanguageText.Text;
                // The backend returns the swapped codes and names. Its callback updates the
                // labels, fields and saved settings, and a failed request brings no message
                // because no failure handler is passed.
                HttpUtil.HttpPost("/transLangue/switchLanguage", switchLanguageParam, res =>
                {
                    JToken switchResult = JToken.Parse(res);
                    string sourceLanguage = switchResult["fromCode"].ToString();
                    string fromCodeName = switchResult["fromCodeName"].ToString();
                    string targetLanguage = switchResult["toCode"].ToString();
                    string toCodeName = switchResult["toCodeName"].ToString();

                    SourceLanguageText.Text = fromCodeName;
                    TargetLanguageText.Text = toCodeName;

                    this._sourceLanguage = sourceLanguage;
                    Properties.Settings.Default.SourceLanguage = this._sourceLanguage;
                    Properties.Settings.Default.SourceLanguageName = fromCodeName;
                    this._targetLanguage = targetLanguage;
                    Properties.Settings.Default.TargetLanguage = this._targetLanguage;
                    Properties.Settings.Default.TargetLanguageName = toCodeName;
                    Properties.Settings.Default.Save();
                    MessageManager.Success(String.Format(LanguageManager.GetLanguageByKey("TranslatePage_SwitchedLanguage"), fromCodeName, toCodeName));
                    
                }, null);


            }
            catch (Exception ex)
            {
                Console.WriteLine("切换语言错误: " + ex.Message);
                MessageManager.Error(LanguageManager.GetLanguageByKey("TranslatePage_SwitchLanguageFail"));
            }
        }

        private void SourceLanguageButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Source changes are blocked while running, and mode "24" has no source choice at
                // all.
                if (_isTranslating && !_isPaused)
                {
                    MessageManager.Warning(_costType == "5" ? LanguageManager.GetLanguageByKey("TranslatePage_RecognitionSwitchNotAllowed") : LanguageManager.GetLanguageByKey("TranslatePage_TranslationSwitchNotAllowed"));
                    return;
                }

                if (_costType == "24")
                {
                    MessageManager.Warning(LanguageManager.GetLanguageByKey("TranslatePage_MultiLanguage2Auto"));
                    return;
                }

                List<string> preSelectedLanguageCodes = new List<string>();
                bool isMultiSelect = false;

                switch (_costType)
                {
                    case "15":
                        // Mode "15" opens a multi-select dialog preselected from the saved comma
                        // list, where "en-US,ja-JP" becomes two codes. Other modes preselect the
                        // single saved code.
                        preSelectedLanguageCodes = Properties.Settings.Default.SourceLanguages.Split(",").ToList();
                        isMultiSelect = true;
                        break;
                    default:
                        preSelectedLanguageCodes.Add(Properties.Settings.Default.SourceLanguage);
                        isMultiSelect = false;
                        break;
                }

                
                ShowLanguageSelectionDialog(true, isMultiSelect, preSelectedLanguageCodes);
            }
            catch (Exception ex)
            {
                Console.WriteLine("源语言按钮点击错误: " + ex.Message);
                MessageManager.Error(LanguageManager.GetLanguageByKey("TranslatePage_SwitchSourceLanguageFail"));
            }
        }

        private void TargetLanguageButton_Click(object sender, RoutedEventArgs e)
        {
            // There is no running check here. A live translation recognizer is retargeted in
            // ShowLanguageSelectionDialog instead.
            List<string> preSelectedLanguageCodes = new List<string>();
            preSelectedLanguageCodes.Add(Properties.Settings.Default.TargetLanguage);
            ShowLanguageSelectionDialog(false, false, preSelectedLanguageCodes);

        }

        private void ShowLanguageSelectionDialog(bool isSourceLanguage, bool isMultiSelect, List<string> preSelectedLanguageCodes)
        {
            // Applies the choice only when the dialog returns true, and saves it to settings
            // straight away.
            var dialog = new LanguageSelectionDialog(isSourceLanguage, isMultiSelect, preSelectedLanguageCodes);
            dialog.Owner = Window.GetWindow(this);

            if (dialog.ShowDialog() == true)
            {
                if (isSourceLanguage)
                {
                    if (isMultiSelect)
                    {
                        // Names and codes are joined with commas, the same format that mode "15"
                        // splits in StartSystemAudioTranslation and SourceLanguageButton_Click.
                        SourceLanguageText.Text = string.Join(",", dialog.SelectedLanguageNames);
                        this._sourceLanguage = string.Join(",", dialog.SelectedLanguageCodes);
                        Properties.Settings.Default.SourceLanguages = this._sourceLanguage;
                        Properties.Settings.Default.SourceLanguageNames = SourceLanguageText.Text;
                        Properties.Settings.Default.Save();
                    }
                    else
                    {
                        SourceLanguageText.Text = dialog.SelectedLanguageName;
                        this._sourceLanguage = dialog.SelectedLanguageCode;
                        Properties.Settings.Default.SourceLanguage = this._sourceLanguage;
                        Properties.Settings.Default.SourceLanguageName = dialog.SelectedLanguageName;
                        Properties.Settings.Default.Save();
                    }
                }
                else
                {
                    TargetLanguageText.Text = dialog.SelectedLanguageName;
                    this._targetLanguage = dialog.SelectedLanguageCode;
                    Properties.Settings.Default.TargetLanguage = this._targetLanguage;
                    Properties.Settings.Default.TargetLanguageName = dialog.SelectedLanguageName;
                    Properties.Settings.Default.Save();

                    // 更新翻译器的目标语言
                    if (_translationRecognizer != null)
                    {
                        // The new target is added first, then every other target is removed, so
                        // the recognizer never has zero targets and ends with exactly the new one.
                        _translationRecognizer.AddTargetLanguage(_targetLanguage);

                        // 获取列表副本以便安全删除
                        var currentTargetLanguages = _translationRecognizer.TargetLanguages.ToList();
                        foreach (var lang in currentTargetLanguages)
                        {
                            if (lang != _targetLanguage)
                            {
                                _translationRecognizer.RemoveTargetLanguage(lang);
                            }
                        }
                    }
                }
            }
        }
        //最大化隐藏按钮
        private void FloatWindow_StateChanged(object sender, EventArgs e)
        {
            // Maximizing is undone at once, so the floating window always stays at a normal,
            // resizable size.
            if (_floatWindow != null && _floatWindow.WindowState == WindowState.Maximized)
            {
                _floatWindow.WindowState = WindowState.Normal; // 恢复到正常状态
            }
        }
    }
}
