/*
 * A WPF dialog that lets the user pick one language, or up to four, from a JSON list embedded in
 * the app's resources. The source or target list is chosen by a flag. The constructor loads the
 * list, sorts and groups it by initial, builds the letter-jump buttons and applies any
 * preselection. It then hooks LayoutUpdated so the scroll offset of each group header is cached.
 * In single-select mode a click closes the dialog with a true result. In multi-select mode clicks
 * toggle entries in two index-aligned lists of codes and names, and Confirm closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using HandyControl.Controls;
using MessageBox = HandyControl.Controls.MessageBox;
using System.Windows.Data;
using fenvolix.Utils;

namespace fenvolix.Pages
{
    public partial class LanguageSelectionDialog : System.Windows.Window
    {
        /// <summary>
        /// One entry of the embedded JSON, mapped through the JsonPropertyName keys; only
        /// IsSelected raises PropertyChanged, so bound views update when the selection flag flips.
        /// </summary>
        private class LanguageItem : INotifyPropertyChanged
        {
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

            private bool _isSelected;
            public bool IsSelected
            {
                get => _isSelected;
                set
                {
                    // The equality check means an event is raised only on a real change, so
                    // resetting every item to false stays quiet for items that were already
                    // unselected.
                    if (_isSelected != value)
                    {
                        _isSelected = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                    }
                }
            }

            /// <summary>
            /// Picked from the app's Language setting on each read: "zh-TW" gives LanguageNameZhTW,
            /// "en" gives LanguageNameEn, and any other value gives LanguageName. It raises no
            /// change notification, so a label already shown is not refreshed if the setting
            /// changes.
            /// </summary>
            public string LanguageNameDynamic
            {
                get
                {
                    var langSetting = fenvolix.Properties.Settings.Default.Language;
                    if (langSetting == "zh-TW") return LanguageNameZhTW;
                    if (langSetting == "en") return LanguageNameEn;
                    return LanguageName;
                }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
        }

        /// <summary>
        /// Filled and sorted by initial in LoadLanguages; every selection path scans this list to
        /// set or clear IsSelected on the matching items.
        /// </summary>
        private List<LanguageItem> _languages;
        private readonly bool _isMultiSelect;
        private readonly bool _isSourceLanguage;
        
        // 单语言选择的属性
        private string? _selectedLanguageCode;
        /// <summary>
        /// Single-select result; it stays null until a click or a matching preselection sets it,
        /// and the clear handler resets it to null.
        /// </summary>
        private string? _selectedLanguageName;
        
        // 多选模式下存储已选择的语言
        private List<string> _selectedLanguageCodes = new List<string>();
        /// <summary>
        /// Kept parallel to _selectedLanguageCodes: index i in one list matches index i in the
        /// other, so every add and remove touches both. RemoveLanguageButton_Click depends on this
        /// to map a shown name back to its code.
        /// </summary>
        private List<string> _selectedLanguageNames = new List<string>();

        // 获取单个选中的语言
        public string? SelectedLanguageCode => _isMultiSelect ? _selectedLanguageCodes.FirstOrDefault() : _selectedLanguageCode;
        /// <summary>
        /// In multi-select mode this yields the first language in selection order, or null when
        /// none is chosen.
        /// </summary>
        public string? SelectedLanguageName => _isMultiSelect ? _selectedLanguageNames.FirstOrDefault() : _selectedLanguageName;
        
        // 获取多选结果的属性
        public List<string> SelectedLanguageCodes => _isMultiSelect ? 
            _selectedLanguageCodes.ToList() : 
            new List<string> { _selectedLanguageCode! };
        
        /// <summary>
        /// In multi-select mode both list properties return copies, so callers cannot change the
        /// dialog's state. In single-select mode they wrap the one value in a one-element list,
        /// which holds null if nothing was chosen.
        /// </summary>
        public List<string> SelectedLanguageNames => _isMultiSelect ? 
            _selectedLanguageNames.ToList() : 
            new List<string> { _selectedLanguageName! };

        // 字母分组的偏移量缓存
        private Dictionary<string, double> _groupOffsets = new Dictionary<string, double>();

        // 单选构造函数
        public LanguageSelectionDialog(bool isSourceLanguage) : this(isSourceLanguage, false, null)
        {
        }

        // 支持预选语言的构造函数
        public LanguageSelectionDialog(bool isSourceLanguage, bool isMultiSelect, List<string>? preSelectedLanguageCodes = null)
        {
            // The flags are set before anything else because LoadLanguages picks its resource file
            // from _isSourceLanguage, and InitializeComponent must run before it because loading
            // assigns LanguageList.ItemsSource.
            _isSourceLanguage = isSourceLanguage;
            _isMultiSelect = isMultiSelect;
            InitializeComponent();
            
            LoadLanguages();
            // Reads _languages, so it must follow LoadLanguages.
            InitializeLetterButtons();
            
            // 设置窗口标题
            Title = _isSourceLanguage ? LanguageManager.GetLanguageByKey("LanguageSelectDialog_SourceTitle") : LanguageManager.GetLanguageByKey("LanguageSelectDialog_TargetTitle");
            
            if (_isMultiSelect)
            {
                Title += " " + LanguageManager.GetLanguageByKey("LanguageSelectDialog_MultiSelectSuffix");
                // 多选模式下显示确认按钮
                ButtonPanel.Visibility = Visibility.Visible;
                // Confirm starts disabled and is enabled only once a language is chosen;
                // SetPreSelectedLanguages may enable it straight away.
                ConfirmButton.IsEnabled = false;
            }
            else
            {
                // 单选模式下隐藏确认按钮
                ButtonPanel.Visibility = Visibility.Collapsed;
            }
            
            ShowInTaskbar = false;
            
            // 设置预选语言
            if (preSelectedLanguageCodes != null && preSelectedLanguageCodes.Any())
            {
                // Runs after loading so codes can be matched against _languages; codes with no
                // match are ignored.
                SetPreSelectedLanguages(preSelectedLanguageCodes);
            }

            // Called even without a preselection so the prompt text appears in place of an empty
            // label.
            UpdateSelectedLanguagesDisplay();
            
            // 添加MainScrollViewer的LayoutUpdated事件处理程序
            MainScrollViewer.LayoutUpdated += MainScrollViewer_LayoutUpdated;
        }
        
        /// <summary>
        /// 设置预选的语言
        /// </summary>
        /// <param name="languageCodes">要预选的语言代码列表</param>
        private void SetPreSelectedLanguages(List<string> languageCodes)
        {
            // 清除当前选择
            foreach (var lang in _languages)
            {
                // Clears any earlier flags so that only the given codes end up marked.
                lang.IsSelected = false;
            }
            
            if (_isMultiSelect)
            {
                _selectedLanguageCodes.Clear();
                _selectedLanguageNames.Clear();
                
                // 设置预选语言
                foreach (var code in languageCodes)
                {
                    // Codes are added in the given order. The four-language cap from
                    // LanguageButton_Click is not applied here, and a code listed twice is added
                    // to both lists twice.
                    var language = _languages.FirstOrDefault(l => l.LanguageCode == code);
                    if (language != null)
                    {
                        language.IsSelected = true;
                        _selectedLanguageCodes.Add(language.LanguageCode);
                        _selectedLanguageNames.Add(language.LanguageNameDynamic);
                    }
                }
                
                // Stays disabled if none of the given codes matched a loaded language.
                ConfirmButton.IsEnabled = _selectedLanguageCodes.Any();
            }
            else
            {
                // 单选模式，只设置第一个语言
                var language = _languages.FirstOrDefault(l => l.LanguageCode == languageCodes.First());
                // Only the first code is tried; if it has no match, nothing is selected, even when
                // a later code would match.
                if (language != null)
                {
                    language.IsSelected = true;
                    _selectedLanguageCode = language.LanguageCode;
                    _selectedLanguageName = language.LanguageNameDynamic;
                }
            }
            
            UpdateSelectedLanguagesDisplay();
        }
        
        // 布局更新事件处理程序
        private void MainScrollViewer_LayoutUpdated(object? sender, EventArgs e)
        {
            // 每当布局更新时，重新计算分组位置
            CalculateGroupOffsets();
        }
        
        // 计算每个分组(首字母标题)的偏移量
        private void CalculateGroupOffsets()
        {
            try
            {
                // Rebuilt from scratch on each call, so letters whose headers are no longer found
                // drop out of the cache.
                _groupOffsets.Clear();
                
                // 获取所有分组
                var groups = CollectionViewSource.GetDefaultView(LanguageList.ItemsSource).Groups;
                
                if (groups == null)
                    return;
                
                // 遍历每个分组
                foreach (CollectionViewGroup group in groups)
                {
                    // 获取分组对应的容器
                    var container = LanguageList.ItemContainerGenerator.ContainerFromItem(group);
                    // Groups that have no generated container are skipped, so their letters stay
                    // missing until a later pass finds them.
                    if (container is FrameworkElement groupElement)
                    {
                        // 获取此分组元素相对于ScrollViewer的位置
                        var offset = groupElement.TransformToAncestor(MainScrollViewer).Transform(new Point(0, 0));
                        // The header's position within the viewport plus the current scroll gives
                        // its position in the content, which is what ScrollToVerticalOffset
                        // expects. For example, a header 50 px below the viewport top while
                        // scrolled by 300 stores 350. Keys are the raw LanguageInitial values, so
                        // a letter button finds its key only when the stored initial is already
                        // upper-case.
                        _groupOffsets[group.Name.ToString()!] = offset.Y + MainScrollViewer.VerticalOffset;
                    }
                }
            }
            catch (Exception ex)
            {
                // This runs on every layout pass, so errors are only logged and saved rather than
                // rethrown.
                Console.WriteLine("计算分组位置错误: " + ex.Message);
                SystemInfoUtils.SaveErrInfo(ex);
            }
        }

        private void LoadLanguages()
        {
            try
            {
                // 根据标志选择加载不同的语言文件
                string resourceName = _isSourceLanguage 
                    ? "Resources.translateSourceLanguage.json"
                    : "Resources.translateTargetLanguage.json";

                // A null result from the resource reader becomes an exception, so it reaches the
                // same error dialog as a read failure.
                _languages = EmbeddedResourceManager.ReadEmbeddedResourceJson<List<LanguageItem>>(resourceName) ?? throw new Exception("语言配置文件格式错误");
                
                // OrderBy is a stable sort, so languages that share an initial keep their JSON
                // order. Sorting before grouping makes the groups appear in order of their
                // initials.
                _languages = _languages.OrderBy(lang => lang.LanguageInitial).ToList();

                
                // 设置分组
                var view = CollectionViewSource.GetDefaultView(_languages);
                // Grouping by LanguageInitial gives each initial its own header, and
                // CalculateGroupOffsets measures those headers.
                view.GroupDescriptions.Add(new PropertyGroupDescription("LanguageInitial"));
                
                // 绑定数据源
                LanguageList.ItemsSource = view;
            }
            catch (Exception ex)
            {
                Console.WriteLine("加载语言列表错误: " + ex.Message);
                // The error is shown to the user and the constructor carries on; the list stays
                // unbound.
                HandyControl.Controls.MessageBox.Show(string.Format(LanguageManager.GetLanguageByKey("LanguageSelectDialog_LoadFailed"), ex.Message), LanguageManager.GetLanguageByKey("LanguageSelectDialog_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                SystemInfoUtils.SaveErrInfo(ex);
            }
        }

        /// <summary>
        /// Builds the letter strip from the loaded initials: upper-cased, empty ones dropped,
        /// duplicates merged and sorted. For example, initials "e", "E" and "" yield a single "E".
        /// </summary>
        private void InitializeLetterButtons()
        {
            try
            {
                // 获取所有唯一的首字母
                var letters = _languages
                    .Select(lang => lang.LanguageInitial.ToUpper())
                    .Where(initial => !string.IsNullOrEmpty(initial))
                    .Distinct()
                    .OrderBy(letter => letter)
                    .ToList();

                LetterButtons.ItemsSource = letters;
            }
            catch (Exception ex)
            {
                Console.WriteLine("初始化字母按钮错误: " + ex.Message);
                SystemInfoUtils.SaveErrInfo(ex);
            }
        }

        private void LetterButton_Click(object sender, RoutedEventArgs e)
        {
            // The letter is read from a TextBlock inside the button; if the content is anything
            // else, the click does nothing.
            if (sender is Button button && button.Content is TextBlock textBlock)
            {
                var letter = textBlock.Text;
                ScrollToLetter(letter);
            }
        }

        // 按字母滚动到指定位置
        private void ScrollToLetter(string letter)
        {
            // The cached offset is tried first. On a miss the offsets are recomputed once and the
            // lookup is retried, and if the letter is still unknown, no scrolling happens.
            try
            {
                // 如果偏移量字典中存在此字母，直接滚动
                if (_groupOffsets.TryGetValue(letter, out double offset))
                {
                    MainScrollViewer.ScrollToVerticalOffset(offset);
                    return;
                }
                
                // 如果没有找到缓存的偏移量，则重新计算
                CalculateGroupOffsets();
                
                // 再次尝试从字典获取并滚动
                if (_groupOffsets.TryGetValue(letter, out offset))
                {
                    MainScrollViewer.ScrollToVerticalOffset(offset);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("滚动到字母错误: " + ex.Message);
                SystemInfoUtils.SaveErrInfo(ex);
            }
        }


        private void LanguageButton_Click(object sender, RoutedEventArgs e)
        {
          
            // The clicked button's DataContext is the bound LanguageItem; clicks from anything
            // else are ignored.
            if (sender is Button button && button.DataContext is LanguageItem language)
            {
                if (_isMultiSelect)
                {
                    // 多选模式切换
                    if (language.IsSelected)
                    {
                        language.IsSelected = false;
                        _selectedLanguageCodes.Remove(language.LanguageCode);
                        // The name is removed by its current LanguageNameDynamic value, and
                        // List.Remove deletes only the first equal entry, so this relies on the
                        // label being the same as when it was added.
                        _selectedLanguageNames.Remove(language.LanguageNameDynamic);
                    }
                    else
                    {
                        // 限制最大选择数量为4个
                        if (_selectedLanguageCodes.Count >= 4)
                        {
                            // At four selections any further addition is refused with a warning
                            // and the state is left unchanged; deselecting still works.
                            MessageManager.Warning(LanguageManager.GetLanguageByKey("LanguageSelectDialog_MaxSelection"), null);
                            return;
                        }
                        
                        language.IsSelected = true;
                        _selectedLanguageCodes.Add(language.LanguageCode);
                        _selectedLanguageNames.Add(language.LanguageNameDynamic);
                    }
                    
                    // 启用或禁用确认按钮
                    ConfirmButton.IsEnabled = _selectedLanguageCodes.Any();
                    
                    // 更新已选择语言显示
                    UpdateSelectedLanguagesDisplay();
                }
                else
                {
                    // 单选模式
                    // 先取消所有已选择的语言
                    foreach (var lang in _languages)
                    {
                        // Every item is cleared so that only the clicked language shows as
                        // selected.
                        lang.IsSelected = false;
                    }
                    
                    // 设置选中项并关闭窗口
                    language.IsSelected = true;
                    _selectedLanguageCode = language.LanguageCode;
                    _selectedLanguageName = language.LanguageNameDynamic;
                    
                    // 更新已选择语言显示
                    UpdateSelectedLanguagesDisplay();
                    
                    // A true result tells the caller to read SelectedLanguageCode and
                    // SelectedLanguageName.
                    DialogResult = true;
                    Close();
                }
            }
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            // The check repeats the button's enabled state, so an empty selection can never close
            // the dialog with a true result.
            if (_isMultiSelect && _selectedLanguageCodes.Any())
            {
                DialogResult = true;
                Close();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // The selection fields are not reset here, so callers should check the dialog result
            // before reading them.
            DialogResult = false;
            Close();
        }

        // 更新已选择语言显示
        private void UpdateSelectedLanguagesDisplay()
        {
            // Syncs the summary text, the chip list and the clear buttons with the current
            // selection, and is called after every change.
            if (_isMultiSelect)
            {
                // 多选模式更新显示
                if (_selectedLanguageCodes.Any())
                {
                    // For example, three chosen languages show "3" followed by the localized
                    // suffix.
                    SelectedCountText.Text = $"{_selectedLanguageCodes.Count} {LanguageManager.GetLanguageByKey("LanguageSelectDialog_SelectedCountSuffix")}";
                    // A new list instance is assigned on each update; a plain List raises no
                    // change events, so a fresh source is what makes the view refresh.
                    SelectedLanguagesList.ItemsSource = _selectedLanguageNames.ToList();
                    
                    // 显示已选语言列表和清除按钮
                    SelectedLanguagesScrollViewer.Visibility = Visibility.Visible;
                    ClearSelectionButton.Visibility = Visibility.Visible;
                    // 只有当有多于1个语言时才显示"全部清除"按钮
                    if (InlineClearButton != null)
                    {
                        // The inline "clear all" button appears only with two or more selections;
                        // with one, the per-item remove button is enough.
                        InlineClearButton.Visibility = _selectedLanguageCodes.Count > 1 ? 
                            Visibility.Visible : Visibility.Collapsed;
                    }
                }
                else
                {
                    SelectedCountText.Text = LanguageManager.GetLanguageByKey("LanguageSelectDialog_SelectPrompt");
                    SelectedLanguagesScrollViewer.Visibility = Visibility.Collapsed;
                    ClearSelectionButton.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                // 单选模式下隐藏清除按钮
                ClearSelectionButton.Visibility = Visibility.Collapsed;
                
                // The chosen name is shown if there is one; otherwise the prompt matches whether
                // this is the source or the target list.
                if (!string.IsNullOrEmpty(_selectedLanguageCode))
                {
                    SelectedCountText.Text = _selectedLanguageName;
                }
                else
                {
                    SelectedCountText.Text = _isSourceLanguage ? LanguageManager.GetLanguageByKey("LanguageSelectDialog_SourcePrompt") : LanguageManager.GetLanguageByKey("LanguageSelectDialog_TargetPrompt");
                }
                SelectedLanguagesScrollViewer.Visibility = Visibility.Collapsed;
            }
        }
        
        // 清除所有已选择语言
        private void ClearSelectionButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears the item flags and both parallel lists together so they stay aligned; Confirm
            // is disabled because nothing remains to confirm.
            if (_isMultiSelect)
            {
                foreach (var lang in _languages)
                {
                    lang.IsSelected = false;
                }
                _selectedLanguageCodes.Clear();
                _selectedLanguageNames.Clear();
                ConfirmButton.IsEnabled = false;
            }
            else
            {
                foreach (var lang in _languages)
                {
                    lang.IsSelected = false;
                }
                // The single-select branch resets both fields to null, so
                // UpdateSelectedLanguagesDisplay falls back to the prompt.
                _selectedLanguageCode = null;
                _selectedLanguageName = null;
            }
            
            UpdateSelectedLanguagesDisplay();
        }
        
        // 移除单个已选择语言
        private void RemoveLanguageButton_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the displayed name, and the handler acts only in
            // multi-select mode.
            if (sender is Button button && button.Tag is string languageName && _isMultiSelect)
            {
                // 找到并移除对应的语言
                var index = _selectedLanguageNames.IndexOf(languageName);
                if (index >= 0)
                {
                    // The code sits at the same index as the name because the two lists are kept
                    // parallel; if two selections share a display name, the first is the one
                    // removed.
                    var languageCode = _selectedLanguageCodes[index];
                    
                    // 从列表中移除
                    _selectedLanguageCodes.RemoveAt(index);
                    _selectedLanguageNames.RemoveAt(index);
                    
                    // 查找并取消对应语言的选中状态
                    var language = _languages.FirstOrDefault(l => l.LanguageCode == languageCode);
                    if (language != null)
                    {
                        // Clearing the flag lets the matching button in the main list lose its
                        // selected look.
                        language.IsSelected = false;
                    }
                    
                    // 更新确认按钮状态
                    ConfirmButton.IsEnabled = _selectedLanguageCodes.Any();
                    
                    // 更新显示
                    UpdateSelectedLanguagesDisplay();
                }
            }
        }
    }
}
