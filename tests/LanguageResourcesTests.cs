/*
 * Checks the three language dictionaries and the two embedded language lists against what the
 * program's source relies on. Dictionaries are read straight from the XAML files under src, found
 * by walking up from the test binary to the solution. The key test scans every .cs file outside
 * obj for literal GetLanguageByKey calls. Other tests pin values the code compares against and the
 * fields and uniqueness the language lists must keep.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using fenvolix.Utils;
using Xunit;

namespace fenvolix.Tests
{
    public class LanguageResourcesTests
    {
        private static readonly string SrcDir = FindSrcDir();
        private static readonly XNamespace XamlNs = "http://schemas.microsoft.com/winfx/2006/xaml";

        /// <summary>
        /// Climbs parent directories from the test output folder until one holds fenvolix.sln, so
        /// the solution file must sit in an ancestor of the build output.
        /// </summary>
        private static string FindSrcDir()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "fenvolix.sln")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, "src");
        }

        private static Dictionary<string, string> LoadDictionary(string code)
        {
            // Keys each child of the root by its x:Key attribute; a duplicate key in a dictionary
            // file makes ToDictionary throw, failing every test that loads it.
            return XDocument.Load(Path.Combine(SrcDir, "Resources", "Languages", code + ".xaml")).Root.Elements()
                .ToDictionary(e => (string)e.Attribute(XamlNs + "Key"), e => e.Value);
        }

        /// <summary>
        /// Returns the distinct {n} markers in sorted order, so "{1} of {0} {0}" gives ["{0}",
        /// "{1}"]; only the set is compared, not order or repeats.
        /// </summary>
        private static string[] Placeholders(string value)
        {
            return Regex.Matches(value, @"\{\d+\}").Select(m => m.Value).Distinct().OrderBy(p => p).ToArray();
        }

        // GetLanguageByKey throws on a key its dictionary doesn't hold, which breaks that screen.
        [Theory]
        [InlineData("zh-CN")]
        [InlineData("en")]
        [InlineData("zh-TW")]
        public void EveryKeyTheCodeAsksForStandsInTheDictionary(string code)
        {
            var dictionary = LoadDictionary(code);
            var sources = Directory.GetFiles(SrcDir, "*.cs", SearchOption.AllDirectories)
                .Where(f => !f.Contains(Path.DirectorySeparatorChar + "obj" + Path.DirectorySeparatorChar))
                .Select(File.ReadAllText).ToList();
            // Only literal string keys are matched; a key built at run time is never checked here.
            var keys = sources.SelectMany(s => Regex.Matches(s, @"GetLanguageByKey\(""([^""]+)""\)")).Select(m => m.Groups[1].Value).Distinct().ToList();
            // Catches only calls written directly as the first argument of a Format( call.
            var formatted = sources.SelectMany(s => Regex.Matches(s, @"Format\(\s*LanguageManager\.GetLanguageByKey\(""([^""]+)""\)")).Select(m => m.Groups[1].Value).Distinct().ToList();

            Assert.NotEmpty(keys);
            Assert.Empty(keys.Where(k => !dictionary.ContainsKey(k)));
            // A key used with string.Format carries the placeholders of the zh-CN text, and at least {0}.
            var zhCN = LoadDictionary("zh-CN");
            // The indexing is safe because the previous assert already proved every key exists in
            // this dictionary.
            Assert.Empty(formatted.Where(k => !dictionary[k].Contains("{0}") || !Placeholders(dictionary[k]).SequenceEqual(Placeholders(zhCN[k]))));
        }

        // UpdateCurrentTranslation clears the history on these zh-CN phrases, and AiSummaryUtils
        // strips these prefixes.
        [Fact]
        public void ValuesTheCodeComparesFitIt()
        {
            Assert.Contains("等待开始翻译", LoadDictionary("zh-CN")["TranslatePage_StatusWaiting"]);
            Assert.Contains("正在录制系统声音", LoadDictionary("zh-CN")["TranslatePage_RecordingSystemSound"]);
            Assert.Equal("译文", LoadDictionary("zh-CN")["TranslatePage_TranslationPrefix"]);
            Assert.Equal("Translation", LoadDictionary("en")["TranslatePage_TranslationPrefix"]);
            Assert.Equal("譯文", LoadDictionary("zh-TW")["TranslatePage_TranslationPrefix"]);
        }

        [Fact]
        public void BothLanguageListsLoadWithCodeNamesAndInitial()
        {
            var names = new List<string>();
            // Both lists pass through the same checks, and their names are pooled, so a name
            // repeated between the source and target lists counts as a duplicate too.
            foreach (var resource in new[] { "Resources.translateSourceLanguage.json", "Resources.translateTargetLanguage.json" })
            {
                var languages = EmbeddedResourceManager.ReadEmbeddedResourceJson<List<Dictionary<string, string>>>(resource);
                Assert.NotEmpty(languages);
                foreach (var language in languages)
                {
                    foreach (var field in new[] { "languageCode", "languageName", "languageName_en", "languageName_zh-TW" })
                    {
                        Assert.False(string.IsNullOrEmpty(language.GetValueOrDefault(field)), $"{resource}: {field} of {language.GetValueOrDefault("languageCode")}");
                    }
                    // A missing languageInitial becomes an empty string, which fails the single
                    // uppercase letter match.
                    Assert.Matches("^[A-Z]$", language.GetValueOrDefault("languageInitial") ?? "");
                    names.AddRange(new[] { language["languageName"], language["languageName_en"], language["languageName_zh-TW"] });
                }
            }
            // TranslatePage.GetLanguageCodeFromName maps a shown name back to its code: a name
            // found twice would give the wrong code, and a comma would split a multi-language list.
            Assert.Empty(names.GroupBy(n => n).Where(g => g.Count() > 1).Select(g => g.Key));
            Assert.DoesNotContain(names, n => n.Contains(','));
        }

        [Fact]
        public void MissingResourceThrowsFileNotFound()
        {
            // The lookup must fail with FileNotFoundException rather than returning null or an
            // empty string.
            Assert.Throws<FileNotFoundException>(() => EmbeddedResourceManager.ReadEmbeddedResourceText("Resources.noSuchList.json"));
        }
    }
}
