/*
 * Typed user settings over ApplicationSettingsBase: each property reads and writes the base
 * indexer under its own name. Defaults are parsed from the DefaultSettingValue text into the
 * property type, and nothing reaches disk until Save. Default is one shared instance marked
 * synchronized for use across threads.
 */
using System.Configuration;

namespace fenvolix.Properties
{
    /// <summary>
    /// 用户设置，保存在用户配置文件中。Default 为全局唯一实例。
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized returns the same object marked synchronized, which is why casting it back
        /// to Settings works.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        // 登录令牌，为空表示未登录
        [UserScopedSetting, DefaultSettingValue("")]
        public string Token
        {
            get => (string)this[nameof(Token)];
            set => this[nameof(Token)] = value;
        }

        /// <summary>
        /// Holds the login reply's userInfo as compact JSON text; it stays empty until the first
        /// login.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string UserInfo
        {
            get => (string)this[nameof(UserInfo)];
            set => this[nameof(UserInfo)] = value;
        }

        // 界面语言（zh-CN、en、zh-TW），为空时启动时按系统语言填写
        [UserScopedSetting, DefaultSettingValue("")]
        public string Language
        {
            get => (string)this[nameof(Language)];
            set => this[nameof(Language)] = value;
        }

        // true 捕获电脑声音，false 捕获麦克风
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool IsComputerAudioSelected
        {
            get => (bool)this[nameof(IsComputerAudioSelected)];
            set => this[nameof(IsComputerAudioSelected)] = value;
        }

        /// <summary>
        /// An empty id matches no device, so the settings page falls back to the default device.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string SelectedAudioDeviceId
        {
            get => (string)this[nameof(SelectedAudioDeviceId)];
            set => this[nameof(SelectedAudioDeviceId)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool PopupNotification
        {
            get => (bool)this[nameof(PopupNotification)];
            set => this[nameof(PopupNotification)] = value;
        }

        /// <summary>
        /// The three color defaults are all in the settings page's palette, so each of them selects
        /// an item there.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("#000000")]
        public string OriginalTextColor
        {
            get => (string)this[nameof(OriginalTextColor)];
            set => this[nameof(OriginalTextColor)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("#0066FF")]
        public string TranslationTextColor
        {
            get => (string)this[nameof(TranslationTextColor)];
            set => this[nameof(TranslationTextColor)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("#FFFFFF")]
        public string BackgroundColor
        {
            get => (string)this[nameof(BackgroundColor)];
            set => this[nameof(BackgroundColor)] = value;
        }

        /// <summary>
        /// Written straight from the slider's Value, so it can hold fractions such as 17.5 unless
        /// the slider snaps to whole steps.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("16")]
        public double FontSize
        {
            get => (double)this[nameof(FontSize)];
            set => this[nameof(FontSize)] = value;
        }

        // "Original" 只显示原文，"Translation" 只显示译文，其他值显示双语
        [UserScopedSetting, DefaultSettingValue("Both")]
        public string SubtitleType
        {
            get => (string)this[nameof(SubtitleType)];
            set => this[nameof(SubtitleType)] = value;
        }

        /// <summary>
        /// Each language code is stored apart from its display name. The defaults form matching
        /// pairs, and a code and its name must be changed together.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("en-US")]
        public string SourceLanguage
        {
            get => (string)this[nameof(SourceLanguage)];
            set => this[nameof(SourceLanguage)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("英语（美国）")]
        public string SourceLanguageName
        {
            get => (string)this[nameof(SourceLanguageName)];
            set => this[nameof(SourceLanguageName)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("zh-Hans")]
        public string TargetLanguage
        {
            get => (string)this[nameof(TargetLanguage)];
            set => this[nameof(TargetLanguage)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("中文（简体）")]
        public string TargetLanguageName
        {
            get => (string)this[nameof(TargetLanguageName)];
            set => this[nameof(TargetLanguageName)] = value;
        }

        // 多语言模式（15）的源语言，逗号分隔，与名称一一对应
        [UserScopedSetting, DefaultSettingValue("en-US,zh-CN")]
        public string SourceLanguages
        {
            get => (string)this[nameof(SourceLanguages)];
            set => this[nameof(SourceLanguages)] = value;
        }

        /// <summary>
        /// Entries are separated by the ASCII comma. The full-width comma inside the second default
        /// name belongs to that name, so the default has two names for two codes.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("英语（美国）,中文（普通话，简体）")]
        public string SourceLanguageNames
        {
            get => (string)this[nameof(SourceLanguageNames)];
            set => this[nameof(SourceLanguageNames)] = value;
        }

        // 后端地址，默认指向本机的后端替身（stubs/backend）
        [UserScopedSetting, DefaultSettingValue("http://localhost:5080")]
        public string ApiDomain
        {
            // GlobalConstants.ApiDomain reads this on every access instead of keeping a copy.
            get => (string)this[nameof(ApiDomain)];
            set => this[nameof(ApiDomain)] = value;
        }
    }
}
