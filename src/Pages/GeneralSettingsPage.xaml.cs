/*
 * A settings page that localizes its labels, fills three color boxes from one palette and sets
 * each control from the saved settings, mostly by matching ComboBoxItem tags. Checking a
 * sound-source radio reloads the device list for that source. Saving writes every control back to
 * Settings, raises SettingsChanged and shows a success message. It then switches the interface
 * language only if the language changed and no translation is running.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using fenvolix.Properties;
using fenvolix.Utils;

namespace fenvolix.Pages
{
    /// <summary>
    /// 通用设置：声源与采集设备、字幕、字号、颜色、成功提示和界面语言。保存后触发 SettingsChanged。
    /// </summary>
    public partial class GeneralSettingsPage : Page
    {
        /// <summary>
        /// All three color boxes get these ten entries. A saved color outside this list matches no
        /// item, leaves its box empty and is kept unchanged on save.
        /// </summary>
        private static readonly string[] ColorOptions =
        {
            "#000000", "#333333", "#FFFFFF", "#F5F5F5", "#0066FF", "#00C853", "#FF5252", "#FF9800", "#8E24AA", "#FFEB3B"
        };

        private readonly TranslatePage _translatePage;

        public event EventHandler SettingsChanged;

        public GeneralSettingsPage(string costType, TranslatePage translatePage)
        {
            InitializeComponent();
            _translatePage = translatePage;

            AudioSourceLabel.Text = LanguageManager.GetLanguageByKey("GeneralSettings_AudioSource");
            ComputerAudioRadio.Content = LanguageManager.GetLanguageByKey("GeneralSettings_ComputerAudio");
            MicrophoneAudioRadio.Content = LanguageManager.GetLanguageByKey("GeneralSettings_MicrophoneAudio");
            AudioDeviceLabel.Text = LanguageManager.GetLanguageByKey("GeneralSettings_AudioDevice");
            SubtitleTypeLabel.Text = LanguageManager.GetLanguageByKey("GeneralSettings_SubtitleType");
            SubtitleBothItem.Content = LanguageManager.GetLanguageByKey("GeneralSettings_SubtitleBoth");
            SubtitleOriginalItem.Content = LanguageManager.GetLanguageByKey("GeneralSettings_SubtitleOriginal");
            SubtitleTranslationItem.Content = LanguageManager.GetLanguageByKey("GeneralSettings_SubtitleTranslation");
            FontSizeLabel.Text = LanguageManager.GetLanguageByKey("GeneralSettings_FontSize");
            OriginalTextColorLabel.Text = LanguageManager.GetLanguageByKey("GeneralSettings_OriginalTextColor");
            TranslationTextColorLabel.Text = LanguageManager.GetLanguageByKey("GeneralSettings_TranslationTextColor");
            BackgroundColorLabel.Text = LanguageManager.GetLanguageByKey("GeneralSettings_BackgroundColor");
            PopupNotificationCheckBox.Content = LanguageManager.GetLanguageByKey("GeneralSettings_PopupNotification");
            InterfaceLanguageLabel.Text = LanguageManager.GetLanguageByKey("GeneralSettings_InterfaceLanguage");
            SaveButton.Content = LanguageManager.GetLanguageByKey("GeneralSettings_Save");

            // 识别模式没有译文，只与译文有关的设置不显示
            if (costType == "5")
            {
                SubtitlePanel.Visibility = Visibility.Collapsed;
                TranslationTextColorPanel.Visibility = Visibility.Collapsed;
            }

            // Each box gets its own new items, since a WPF element can have only one parent and
            // cannot sit in two boxes.
            foreach (var comboBox in new[] { OriginalTextColorComboBox, TranslationTextColorComboBox, BackgroundColorComboBox })
            {
                foreach (var color in ColorOptions)
                {
                    var swatch = new StackPanel { Orientation = Orientation.Horizontal };
                    swatch.Children.Add(new Rectangle
                    {
                        Width = 16,
                        Height = 16,
                        Margin = new Thickness(0, 0, 8, 0),
                        Stroke = Brushes.LightGray,
                        Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color))
                    });
                    swatch.Children.Add(new TextBlock { Text = color });
                    comboBox.Items.Add(new ComboBoxItem { Content = swatch, Tag = color });
                }
            }

            // 选中声源会触发 AudioSourceRadio_Checked 并加载设备列表
            bool isComputerAudio = Settings.Default.IsComputerAudioSelected;
            ComputerAudioRadio.IsChecked = isComputerAudio;
            MicrophoneAudioRadio.IsChecked = !isComputerAudio;
            SelectByTag(SubtitleTypeComboBox, Settings.Default.SubtitleType);
            // The slider coerces this value into its own Minimum to Maximum range.
            FontSizeSlider.Value = Settings.Default.FontSize;
            SelectByTag(OriginalTextColorComboBox, Settings.Default.OriginalTextColor);
            SelectByTag(TranslationTextColorComboBox, Settings.Default.TranslationTextColor);
            SelectByTag(BackgroundColorComboBox, Settings.Default.BackgroundColor);
            PopupNotificationCheckBox.IsChecked = Settings.Default.PopupNotification;
            // Selecting the saved language here lets SaveButton_Click tell a real change from an
            // untouched box.
            SelectByTag(InterfaceLanguageComboBox, Settings.Default.Language);
        }

        /// <summary>
        /// Compares Tag by string equality, so every Tag must be a string or null, or the cast
        /// throws. A null tag matches only an item whose Tag is null.
        /// </summary>
        private static void SelectByTag(ComboBox comboBox, string tag)
        {
            comboBox.SelectedItem = comboBox.Items.OfType<ComboBoxItem>().FirstOrDefault(item => (string)item.Tag == tag);
        }

        /// <summary>
        /// Null when nothing is selected; callers map null to the old value, to an empty id, or to
        /// no language change.
        /// </summary>
        private static string SelectedTag(ComboBox comboBox)
        {
            return (comboBox.SelectedItem as ComboBoxItem)?.Tag as string;
        }

        /// <summary>
        /// Reads ComputerAudioRadio rather than sender, so both radios can share this handler and
        /// the list always matches the checked source.
        /// </summary>
        private void AudioSourceRadio_Checked(object sender, RoutedEventArgs e)
        {
            bool isComputerAudio = ComputerAudioRadio.IsChecked == true;
            var devices = AudioDeviceManager.GetAudioDevices(isComputerAudio);

            AudioDeviceComboBox.Items.Clear();
            foreach (var device in devices)
            {
                // 默认设备的标注由界面添加
                string name = device.IsDefault ? string.Format(LanguageManager.GetLanguageByKey("GeneralSettings_DefaultDevice"), device.Name) : device.Name;
                AudioDeviceComboBox.Items.Add(new ComboBoxItem { Content = name, Tag = device.Id });
            }

            // 已保存的设备不在列表中时选中默认设备
            var selected = devices.FirstOrDefault(d => d.Id == Settings.Default.SelectedAudioDeviceId) ?? devices.FirstOrDefault(d => d.IsDefault);
            // If neither device is found, selected is null and the box normally stays without a
            // selection, which saving stores as an empty id. Example: a microphone id saved
            // earlier is absent from the computer-audio list, so that list's default device is
            // picked.
            SelectByTag(AudioDeviceComboBox, selected?.Id);
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // All values are assigned before the single Save, so an exception partway leaves
                // the earlier assignments in memory but not on disk.
                Settings.Default.IsComputerAudioSelected = ComputerAudioRadio.IsChecked == true;
                // An empty id matches no device next time, so the default device is chosen then.
                Settings.Default.SelectedAudioDeviceId = SelectedTag(AudioDeviceComboBox) ?? string.Empty;
                Settings.Default.SubtitleType = SelectedTag(SubtitleTypeComboBox) ?? Settings.Default.SubtitleType;
                Settings.Default.FontSize = FontSizeSlider.Value;
                Settings.Default.OriginalTextColor = SelectedTag(OriginalTextColorComboBox) ?? Settings.Default.OriginalTextColor;
                Settings.Default.TranslationTextColor = SelectedTag(TranslationTextColorComboBox) ?? Settings.Default.TranslationTextColor;
                Settings.Default.BackgroundColor = SelectedTag(BackgroundColorComboBox) ?? Settings.Default.BackgroundColor;
                Settings.Default.PopupNotification = PopupNotificationCheckBox.IsChecked == true;
                Settings.Default.Save();

                // Raised before the language check, so a refused language change still leaves the
                // other settings saved and announced.
                SettingsChanged?.Invoke(this, EventArgs.Empty);
                MessageManager.Success(LanguageManager.GetLanguageByKey("GeneralSettings_Saved"));

                // 切换界面语言会重启主窗口，翻译进行中时不允许
                string language = SelectedTag(InterfaceLanguageComboBox);
                // Compared with the language as it was before this click. A null value comes from
                // a box with no matching item and never triggers a switch.
                if (language != null && language != Settings.Default.Language)
                {
                    // Unlike mode switching in MainWindow, any translation blocks this, even a
                    // paused one.
                    if (_translatePage.IsTranslating)
                    {
                        MessageManager.Warning(LanguageManager.GetLanguageByKey("GeneralSettings_LanguageChangeWhileTranslating"));
                        return;
                    }
                    LanguageManager.Instance.ChangeLanguage(language);
                }
            }
            catch (Exception ex)
            {
                // Any failure is reported to the user and logged to the console and to the error
                // file; it does not propagate to WPF.
                Console.WriteLine("保存设置错误: " + ex.Message);
                MessageManager.Error(LanguageManager.GetLanguageByKey("GeneralSettings_SaveFailed"));
                SystemInfoUtils.SaveErrInfo(ex);
            }
        }
    }
}
