/*
 * Shows short colored toast notifications inside WPF windows. The public Success, Warning, Error
 * and Info calls queue a message, and one async loop dequeues the messages one by one. For each
 * message the loop moves a single shared StackPanel into a container in the chosen window and adds
 * an animated card to it. With no explicit target, the window is chosen from the active window,
 * then a weak-reference most-recent list, then the first visible window, then the main window,
 * preferring a Frame named "MainFrame" inside a MainWindow. Placing the panel may wrap existing
 * content in a new Grid so the cards can overlay it, and each card removes itself from the shared
 * panel after fading out.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace fenvolix.Utils
{
    /// <summary>
    /// All state is static, so every window in the process shares one queue, one processing flag
    /// and one toast panel.
    /// </summary>
    public static class MessageManager
    {
        /// <summary>
        /// Guards only the one-time setup in Initialize; the recent-window list is locked on itself
        /// instead.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Becomes true only if a main window existed when Initialize ran; until then every
        /// ShowToast call runs Initialize again.
        /// </summary>
        private static bool _isInitialized = false;
        private static readonly ConcurrentQueue<ToastInfo> _toastQueue = new ConcurrentQueue<ToastInfo>();
        /// <summary>
        /// Reentrancy flag for ProcessToastQueue: while one loop is draining the queue, further
        /// calls return at once and leave their items to that loop.
        /// </summary>
        private static bool _isProcessingQueue = false;
        /// <summary>
        /// The single toast host, moved between containers rather than created per window, so cards
        /// still on screen travel with it when it moves.
        /// </summary>
        private static Panel _toastPanel;
        /// <summary>
        /// Width cap shared by the panel, each card's grid and its text, so long messages wrap
        /// instead of widening a card past 1000.
        /// </summary>
        private static double _maxWidth = 1000;
        
        // 颜色辅助类
        private static class ColorHelper
        {
            /// <summary>
            /// Works on each channel as a fraction from 0 to 1: a negative factor scales toward
            /// black, a positive one moves that share of the remaining distance toward white;
            /// FromRgb makes the result fully opaque whatever the input alpha.
            /// </summary>
            public static Color AdjustBrightness(Color color, double factor)
            {
                double red = color.R / 255.0;
                double green = color.G / 255.0;
                double blue = color.B / 255.0;
                
                if (factor < 0) // 变暗
                {
                    // Example: R = 201 with factor -0.5 gives 201/255 × 0.5 × 255 = 100.5, which
                    // the byte cast below truncates to 100.
                    red *= 1 + factor;
                    green *= 1 + factor;
                    blue *= 1 + factor;
                }
                else // 变亮
                {
                    // Example: R = 100 with factor 0.5 moves halfway from 100 to 255, giving
                    // 177.5, truncated to 177; factor 1 yields 255.
                    red += (1 - red) * factor;
                    green += (1 - green) * factor;
                    blue += (1 - blue) * factor;
                }
                
                // For factors between -1 and 1 every channel stays within 0..255 before the cast.
                return Color.FromRgb(
                    (byte)(red * 255),
                    (byte)(green * 255),
                    (byte)(blue * 255)
                );
            }
        }

        // 初始化Toast容器，使用MainFrame作为父容器
        public static void Initialize(Frame mainFrame = null)
        {
            // Double-checked locking: the outer test skips the lock on later calls, and the inner
            // test stops two callers that both passed the outer one from registering the handlers
            // twice.
            if (!_isInitialized)
            {
                lock (_lock)
                {
                    if (!_isInitialized)
                    {
                        // Without a main window nothing is set up and _isInitialized stays false,
                        // so a later call tries again.
                        if (Application.Current?.MainWindow != null)
                        {
                            // Only builds the panel; UpdateToastPanelLocation attaches it to a
                            // container later, once per toast.
                            CreateToastPanel();
                            
                            // 注册窗口激活事件，用于追踪最近活动的窗口
                            Application.Current.Activated += (s, e) => 
                            {
                                // 当应用程序激活时，更新最近活动窗口
                                TrackWindowActivation();
                            };
                            
                            // 预先注册所有现有窗口的事件
                            Application.Current.Windows.OfType<Window>().ToList()
                                .ForEach(RegisterWindowEvents);
                            
                            // Set only after the panel exists and all handlers are attached.
                            _isInitialized = true;
                        }
                    }
                }
            }
        }
        
        // 注册窗口激活事件，用于追踪最近活动的窗口
        private static void RegisterWindowEvents(Window window)
        {
            // Only windows present when Initialize runs pass through here; windows opened later
            // reach the recent list through the application-level Activated handler instead.
            if (window == null)
                return;
                
            // 监听窗口激活事件
            window.Activated += (s, e) => 
            {
                // Both handlers move the window to the front of the recent list, so a window
                // counts as recent as soon as it has loaded, even before it is activated.
                if (s is Window activatedWindow)
                {
                    UpdateRecentWindowList(activatedWindow);
                }
            };
            
            // 监听窗口加载完成事件
            window.Loaded += (s, e) => 
            {
                if (s is Window loadedWindow)
                {
                    UpdateRecentWindowList(loadedWindow);
                }
            };
        }
        
        // 跟踪最近活动的窗口
        private static void TrackWindowActivation()
        {
            // 找出当前活动的窗口并追踪它
            foreach (Window window in Application.Current.Windows)
            {
                // Stops at the first active window; if none is active the list is left unchanged.
                if (window.IsActive)
                {
                    UpdateRecentWindowList(window);
                    break;
                }
            }
        }
        
        // 存储最近的窗口
        private static readonly System.Collections.Generic.List<System.WeakReference<Window>> _recentWindows = new System.Collections.Generic.List<System.WeakReference<Window>>();
        
        // 更新最近活动窗口列表
        private static void UpdateRecentWindowList(Window window)
        {
            // Locked on the list itself because GetBestTargetElement also prunes and reads it. The
            // result is a most-recent-first list with no duplicates or dead entries: activating A,
            // then B, then A again leaves [A, B].
            lock (_recentWindows)
            {
                // 首先删除列表中已经失效的引用
                _recentWindows.RemoveAll(wr => !wr.TryGetTarget(out _));
                
                // 然后检查是否已经有这个窗口在列表中
                _recentWindows.RemoveAll(wr => wr.TryGetTarget(out Window w) && w == window);
                
                // 最后，将窗口添加到列表的最前面
                _recentWindows.Insert(0, new System.WeakReference<Window>(window));
            }
        }
        
        // 获取最佳目标元素（优先MainFrame）
        private static FrameworkElement GetBestTargetElement()
        {
            // 1. 优先尝试获取当前活跃的窗口，并查找其中的MainFrame
            var activeWindow = Application.Current.Windows.OfType<Window>()
                .FirstOrDefault(w => w.IsActive);
            
            // Fallback order: the active window, then the most recent visible window from
            // _recentWindows, then the first visible window in Application.Current.Windows, then
            // Application.Current.MainWindow; in the first three steps a MainWindow yields its
            // MainFrame when one is found.
            if (activeWindow != null)
            {
                // 尝试找到窗口中的Frame
                if (activeWindow is MainWindow)
                {
                    // If no Frame with that name is in the window's visual tree, the window itself
                    // is returned.
                    var mainFrame = FindChildOfType<Frame>(activeWindow, "MainFrame");
                    if (mainFrame != null)
                        return mainFrame;
                }
                
                return activeWindow;
            }
            
            // 2. 尝试跟踪最近的活动窗口
            lock (_recentWindows)
            {
                // 首先清理失效的弱引用
                _recentWindows.RemoveAll(wr => !wr.TryGetTarget(out _));
                
                // 遍历最近窗口列表
                foreach (var weakRef in _recentWindows)
                {
                    // Hidden windows are skipped in favor of the next most recent one.
                    if (weakRef.TryGetTarget(out Window window) && 
                        window.IsVisible)
                    {
                        // 找到有效且可见的窗口
                        if (window is MainWindow)
                        {
                            var mainFrame = FindChildOfType<Frame>(window, "MainFrame");
                            if (mainFrame != null)
                                return mainFrame;
                        }
                        
                        return window;
                    }
                }
            }
            
            // 3. 尝试找到最上层可见的窗口
            var topWindow = Application.Current.Windows.OfType<Window>()
                .FirstOrDefault(w => w.IsVisible);
            
            // Reached only when no window is active and no window in the recent list is visible.
            if (topWindow != null)
            {
                if (topWindow is MainWindow)
                {
                    var mainFrame = FindChildOfType<Frame>(topWindow, "MainFrame");
                    if (mainFrame != null)
                        return mainFrame;
                }
                
                return topWindow;
            }
            
            // 4. 最后使用MainWindow
            return Application.Current.MainWindow;
        }
        
        // 查找指定类型和名称的子元素
        private static T FindChildOfType<T>(DependencyObject parent, string name = null) where T : DependencyObject
        {
            if (parent == null)
                return null;
            
            // Depth-first, pre-order search: each child is tested before its own descendants, so
            // the first match in tree order wins.
            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                
                if (child is T typedChild)
                {
                    // A child of type T with another name is not returned, but its descendants are
                    // still searched below, so a named Frame nested inside an unnamed Frame is
                    // still found.
                    if (!string.IsNullOrEmpty(name))
                    {
                        if (child is FrameworkElement fe && fe.Name == name)
                            return typedChild;
                    }
                    else
                    {
                        return typedChild;
                    }
                }
                
                var result = FindChildOfType<T>(child, name);
                if (result != null)
                    return result;
            }
            
            // Null when nothing matches, including when parent has no visual children.
            return null;
        }

        // 创建Toast容器
        private static void CreateToastPanel()
        {
            // Aligned top-right with a 16-pixel margin; no Grid row, column or span is set, so in
            // a Grid with several rows or columns the panel sits in the first cell.
            _toastPanel = new StackPanel
            {
                Margin = new Thickness(16),
                VerticalAlignment = VerticalAlignment.Top, // 移到顶部
                HorizontalAlignment = HorizontalAlignment.Right,
                MaxWidth = _maxWidth
            };

            // 不在这里添加到容器，而是在显示Toast时动态添加到相应的Frame中
        }

        // 获取元素所在的窗口
        private static Window GetWindowFromElement(FrameworkElement element)
        {
            if (element == null)
                return null;

            if (element is Window window)
                return window;

            // Window.GetWindow returns null for an element not hosted in a window;
            // ProcessToastQueue then falls back to the main window.
            if (element is Page page)
                return Window.GetWindow(page);

            return Window.GetWindow(element);
        }
        
        // 在指定元素中更新Toast面板位置，优先使用MainFrame
        private static void UpdateToastPanelLocation(FrameworkElement targetElement)
        {
            // Picks a Panel inside the target's window and adds _toastPanel as its last child with
            // a high ZIndex so it draws over sibling content. A Grid is used as is; any other
            // Panel or element is first wrapped in a new Grid by WrapInGrid.
            if (_toastPanel == null || targetElement == null)
                return;

            try
            {
                // 如果Toast面板已经有父容器，先移除它
                if (_toastPanel.Parent is Panel currentParent)
                {
                    // An element can have only one logical parent, so the panel is detached before
                    // being added again, which also takes it out of a previous window. An early
                    // return below leaves it detached until the next toast.
                    currentParent.Children.Remove(_toastPanel);
                }
                
                // 获取目标元素所在的窗口
                Window targetWindow = GetWindowFromElement(targetElement);
                // The window is not used further; this only rejects targets that are in no window.
                if (targetWindow == null)
                    return;
                
                // 确定最佳容器
                Panel bestContainer = null;
                
                // 如果target是MainFrame，尝试获取其内容中的Grid或Panel
                if (targetElement is Frame frame && frame.Name == "MainFrame")
                {
                    // For MainFrame the navigated content is used, so the toasts overlay the page
                    // currently shown.
                    var content = frame.Content;
                    if (content is Page page)
                    {
                        var pageContent = page.Content;
                        if (pageContent is Grid grid)
                        {
                            bestContainer = grid;
                        }
                        else if (pageContent is Panel panel)
                        {
                            // Wrapping keeps a non-Grid panel's own layout intact: it becomes a
                            // child of the new Grid, and the toast panel is layered over it.
                            bestContainer = WrapInGrid(panel);
                        }
                        else if (pageContent is UIElement element)
                        {
                            bestContainer = WrapInGrid(element);
                        }
                    }
                    else if (content is Grid grid)
                    {
                        bestContainer = grid;
                    }
                    else if (content is Panel panel)
                    {
                        bestContainer = WrapInGrid(panel);
                    }
                    else if (content is UIElement element)
                    {
                        bestContainer = WrapInGrid(element);
                    }
                }
                
                // 如果没有找到最佳容器，退回到原来的逻辑
                if (bestContainer == null)
                {
                    // 获取目标容器
                    object container = targetElement is Window w ? w.Content : targetElement;
                    // For a Window its content is used; any other element, including a Frame not
                    // named MainFrame, is treated as the container itself and, not being a Panel,
                    // is wrapped.
                    if (container == null)
                        return;
                    
                    // 如果是Page，则取其内容
                    if (container is Page targetPage)
                    {
                        // A Page is not a Panel, so its root content is used instead.
                        container = targetPage.Content;
                    }
                    
                    // 转换为Panel
                    if (container is Grid targetGrid)
                    {
                        bestContainer = targetGrid;
                    }
                    else if (container is Panel panel)
                    {
                        bestContainer = WrapInGrid(panel);
                    }
                    else if (container is UIElement element)
                    {
                        bestContainer = WrapInGrid(element);
                    }
                }
                
                // 添加Toast到最终选定的容器
                if (bestContainer != null)
                {
                    // 提高容器的ZIndex，确保Toast显示在最上层
                    Panel.SetZIndex(bestContainer, 12000);
                    
                    // 确保Toast面板也有很高的ZIndex
                    Panel.SetZIndex(_toastPanel, 12001);
                    
                    // 确保新容器已添加Toast面板
                    bestContainer.Children.Add(_toastPanel);
                }
            }
            catch (Exception ex)
            {
                // The caller still adds the card to _toastPanel after this, even if the panel was
                // left without a parent.
                Console.WriteLine($"更新Toast面板位置错误: {ex.Message}");
                 SystemInfoUtils.SaveErrInfo(ex);
            }
        }
        
        // 将UIElement包装到Grid中
        private static Grid WrapInGrid(UIElement element)
        {
            // Puts a new Grid between element and its current parent and returns it, so the caller
            // can place the toast panel in the Grid beside the element.
            try
            {
                Grid newGrid = new Grid();
                
                // 获取当前父级
                var parent = VisualTreeHelper.GetParent(element);
                // VisualTreeHelper.GetParent gives the visual parent, which for a child of a Panel
                // is that Panel.
                if (parent is Panel parentPanel)
                {
                    // The new Grid takes the element's place in its parent: same index, row and
                    // column.
                    int index = parentPanel.Children.IndexOf(element);
                    // Only row and column are copied to the Grid; other attached layout properties
                    // stay on the element, which now sits inside the Grid.
                    Grid.SetRow(newGrid, Grid.GetRow(element));
                    Grid.SetColumn(newGrid, Grid.GetColumn(element));

                    // 从原父级移除
                    parentPanel.Children.Remove(element);
                    
                    // 添加到新Grid
                    newGrid.Children.Add(element);
                    
                    // 将Grid添加回原父级
                    parentPanel.Children.Insert(index, newGrid);
                }
                else if (element is FrameworkElement fe)
                {
                    // 尝试设置为Window的内容
                    if (fe.Parent is Window window)
                    {
                        // Replacing the window's content first releases element from the window,
                        // which must happen before the Grid can take it as a child.
                        window.Content = newGrid;
                        newGrid.Children.Add(element);
                    }
                    else
                    {
                        // A page's root is detached the same way, by giving the page the Grid.
                        if (fe.Parent is Page page)
                        {
                            page.Content = newGrid;
                        }
                        newGrid.Children.Add(element);
                    }
                }
                else
                {
                    // 单纯添加到Grid
                    newGrid.Children.Add(element);
                }
                
                return newGrid;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"包装元素错误: {ex.Message}");
                 SystemInfoUtils.SaveErrInfo(ex);
                // Null makes UpdateToastPanelLocation skip adding the toast panel.
                return null;
            }
        }

        // 成功消息
        public static void Success(string message, FrameworkElement targetElement = null)
        {
            // Only success messages honor the PopupNotification setting; warnings, errors and info
            // always show.
            if(!Properties.Settings.Default.PopupNotification)
            {
                return;
            }
            // The hex strings double as message-type keys: CreateToastControl switches on them to
            // pick the icon and accent color, so they must match its case labels exactly.
            ShowToast(message, "#00C853", targetElement);
        }

        // 警告消息
        public static void Warning(string message, FrameworkElement targetElement = null)
        {
            ShowToast(message, "#FFC107", targetElement);
        }

        // 错误消息
        public static void Error(string message, FrameworkElement targetElement = null)
        {
            ShowToast(message, "#FF5252", targetElement);
        }

        // 信息消息
        public static void Info(string message, FrameworkElement targetElement = null)
        {
            // This key has no case of its own in CreateToastControl and is handled by its default
            // branch.
            ShowToast(message, "#2196F3", targetElement);
        }

        // 显示消息
        private static void ShowToast(string message, string color, FrameworkElement targetElement = null)
        {
            // 确保已初始化
            if (!_isInitialized)
            {
                // Initialize does nothing while there is no main window; the toast is queued
                // anyway.
                Initialize();
            }

            // 如果没有指定目标元素，使用最佳匹配
            if (targetElement == null)
            {
                // The target is resolved when the message is raised, not when it is dequeued.
                targetElement = GetBestTargetElement();
            }
            
            // 创建Toast信息
            var toastInfo = new ToastInfo
            {
                Message = message,
                Color = color,
                Duration = TimeSpan.FromSeconds(3),
                TargetElement = targetElement
            };

            // Enqueued before the loop is started, so a loop already running picks this item up
            // even though the call below returns at once.
            _toastQueue.Enqueue(toastInfo);
            ProcessToastQueue();
        }

        // 处理Toast队列
        private static async void ProcessToastQueue()
        {
            // Async void, so callers do not wait: at the first await control returns to ShowToast
            // and the loop resumes later.
            if (_isProcessingQueue) return;
            _isProcessingQueue = true;

            try
            {
                while (_toastQueue.TryDequeue(out var toastInfo))
                {
                    // 获取目标元素和窗口
                    FrameworkElement targetElement = toastInfo.TargetElement;
                    // Falls back to the main window when the target is null or not in any window;
                    // if both are missing the item is dropped.
                    Window window = GetWindowFromElement(targetElement) ?? Application.Current.MainWindow;
                    
                    if (window != null)
                    {
                        // The panel and the card are UI elements, so all work on them runs on the
                        // target window's dispatcher.
                        await window.Dispatcher.InvokeAsync(() =>
                        {
                            // 更新Toast面板位置
                            UpdateToastPanelLocation(targetElement ?? window);

                            // Every toast places the shared panel again, so cards still on screen
                            // move with it to the new target.
                            var toast = CreateToastControl(toastInfo);
                            _toastPanel.Children.Add(toast);
                            // The card starts at opacity 0, so it stays invisible until the
                            // fade-in starts.
                            AnimateToast(toast, toastInfo.Duration);
                        });

                        // Staggers consecutive toasts: three queued messages appear at about 0,
                        // 300 and 600 ms.
                        await Task.Delay(300);
                    }
                }
            }
            finally
            {
                // Reset in finally so an exception in the loop does not block later toasts.
                _isProcessingQueue = false;
            }
        }

        // 创建Toast控件
        private static Border CreateToastControl(ToastInfo toastInfo)
        {
            // Toast气泡背景
            var grid = new Grid
            {
                MinWidth = 180,
                MaxWidth = _maxWidth
            };

            // Toast左侧装饰条
            var decorativeStripe = new Border
            {
                Width = 4,
                HorizontalAlignment = HorizontalAlignment.Left
            };

            // Toast内容
            var mainBorder = new Border
            {
                BorderThickness = new Thickness(0),
                Padding = new Thickness(16, 10, 16, 10),
                Background = new SolidColorBrush(Colors.White)
            };

            // Icon and text sit side by side in mainBorder; the card nests as outerBorder (white,
            // rounded, shadowed) holding grid, which holds mainBorder and a 4-pixel stripe at its
            // left edge.
            var stackPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            // 消息类型对应的颜色和图标
            Color symbolColor;
            string pathData;
            
            // Only the three exact keys from Success, Error and Warning get their own icon; any
            // other string takes the default branch.
            switch (toastInfo.Color)
            {
                case "#00C853": // success
                    // The painted color differs from the key: the key only identifies the type,
                    // and symbolColor is what the stripe and icon use.
                    symbolColor = (Color)ColorConverter.ConvertFromString("#4CAF50");
                    
                    // 图标 - 圆圈内打勾
                    pathData = "M12 2C6.5 2 2 6.5 2 12S6.5 22 12 22 22 17.5 22 12 17.5 2 12 2M10 17L5 12L6.41 10.59L10 14.17L17.59 6.58L19 8L10 17Z";
                    break;
                case "#FF5252": // error
                    symbolColor = (Color)ColorConverter.ConvertFromString("#F44336");
                    // 图标 - 圆圈内叉号
                    pathData = "M12 2C6.47 2 2 6.47 2 12S6.47 22 12 22 22 17.53 22 12 17.53 2 12 2M15.59 17L12 13.41 8.41 17 7 15.59 10.59 12 7 8.41 8.41 7 12 10.59 15.59 7 17 8.41 13.41 12 17 15.59 15.59 17Z";
                    break;
                case "#FFC107": // warning
                    symbolColor = (Color)ColorConverter.ConvertFromString("#FF9800");
                    // 图标 - 感叹号
                    pathData = "M12 2L1 21H23M12 6L19.53 19H4.47M11 10V14H13V10M11 16V18H13V16";
                    break;
                default: // info
                    symbolColor = (Color)ColorConverter.ConvertFromString("#2196F3");
                    // 图标 - 圆圈内信息图标
                    pathData = "M11 9H13V7H11M12 20C7.59 20 4 16.41 4 12C4 7.59 7.59 4 12 4C16.41 4 20 7.59 20 12C20 16.41 16.41 20 12 20M12 2A10 10 0 0 0 2 12A10 10 0 0 0 12 22A10 10 0 0 0 22 12A10 10 0 0 0 12 2M11 17H13V11H11V17Z";
                    break;
            }

            // 为指示条应用颜色
            decorativeStripe.Background = new SolidColorBrush(symbolColor);

            // Stretch.Uniform fits the geometry into 20×20 pixels whatever its coordinate range,
            // keeping its aspect ratio.
            var pathIcon = new Path
            {
                Data = Geometry.Parse(pathData),
                Fill = new SolidColorBrush(symbolColor),
                Width = 20,
                Height = 20,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            // MaxWidth together with Wrap breaks long messages into several lines; the text color
            // is the same for every message type.
            var messageText = new TextBlock
            {
                Text = toastInfo.Message,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#333333")),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Microsoft YaHei,Segoe UI"),
                FontWeight = FontWeights.Normal,
                FontSize = 13,
                MaxWidth = _maxWidth
            };

            stackPanel.Children.Add(pathIcon);
            stackPanel.Children.Add(messageText);
            mainBorder.Child = stackPanel;

            grid.Children.Add(mainBorder);
            // Added after mainBorder so the stripe is drawn on top, inside mainBorder's 16-pixel
            // left padding.
            grid.Children.Add(decorativeStripe);
            
            // 最外层边框 - 添加阴影效果
            var outerBorder = new Border
            {
                Background = new SolidColorBrush(Colors.White),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromArgb(20, 0, 0, 0)),
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(0, 0, 0, 10),
                Child = grid,
                Opacity = 0,
                Effect = new DropShadowEffect
                {
                    ShadowDepth = 1,
                    BlurRadius = 6,
                    Direction = 270,
                    Opacity = 0.2,
                    Color = Colors.Black
                }
            };
            
            // Returned at opacity 0 for AnimateToast to reveal; the 10-pixel bottom margin spaces
            // cards stacked in the panel.
            return outerBorder;
        }

        // 动画效果
        private static void AnimateToast(Border toast, TimeSpan duration)
        {
            // 添加渐入动画
            var translateTransform = new TranslateTransform(10, 0);
            // The transform is set once, so the slide-in and the later slide-out animate the X of
            // the same TranslateTransform.
            toast.RenderTransform = translateTransform;

            // The card enters 10 pixels to the right and eases into place over 200 ms while it
            // fades in over the same time.
            var slideInAnimation = new DoubleAnimation
            {
                From = 10,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            var fadeInAnimation = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            // The display timer starts only after fade-in completes, so a card lives 200 ms in,
            // then the duration, then 350 ms out: about 3.55 s with the 3-second duration set by
            // ShowToast.
            fadeInAnimation.Completed += (s, e) =>
            {
                // A DispatcherTimer ticks on the dispatcher of the thread that creates it, here
                // the UI thread running this handler, so the tick can animate the card.
                var timer = new DispatcherTimer { Interval = duration };
                timer.Tick += (sender, args) =>
                {
                    // Stopped on the first tick so the exit runs only once.
                    timer.Stop();

                    // The exit moves 20 pixels right, twice the entry offset, with an ease-in so
                    // it speeds up as it fades.
                    var slideOutAnimation = new DoubleAnimation
                    {
                        From = 0,
                        To = 20,
                        Duration = TimeSpan.FromMilliseconds(350),
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
                    };

                    var fadeOutAnimation = new DoubleAnimation
                    {
                        From = 1,
                        To = 0,
                        Duration = TimeSpan.FromMilliseconds(350),
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
                    };

                    // Removes the card from _toastPanel wherever the panel now sits, which works
                    // because the card travels with the shared panel.
                    fadeOutAnimation.Completed += (s1, e1) =>
                    {
                        _toastPanel.Children.Remove(toast);
                    };

                    translateTransform.BeginAnimation(TranslateTransform.XProperty, slideOutAnimation);
                    toast.BeginAnimation(UIElement.OpacityProperty, fadeOutAnimation);
                };
                timer.Start();
            };

            translateTransform.BeginAnimation(TranslateTransform.XProperty, slideInAnimation);
            toast.BeginAnimation(UIElement.OpacityProperty, fadeInAnimation);
        }

        // Toast信息类
        private class ToastInfo
        {
            public string Message { get; set; }
            /// <summary>
            /// Holds the hex key chosen by the public method, not a parsed color;
            /// CreateToastControl maps it to the painted color.
            /// </summary>
            public string Color { get; set; }
            public TimeSpan Duration { get; set; }
            /// <summary>
            /// Resolved by ShowToast, but still null when no window exists at all.
            /// </summary>
            public FrameworkElement TargetElement { get; set; }
        }
    }
}
