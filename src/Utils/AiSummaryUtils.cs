/*
 * Turns a saved translation text file into a summary window. It reads the file and keeps one line
 * for each group of lines ended by a blank line. It removes any leading translation label from
 * each kept line, joins them and posts the result as Base64 to a summary-task endpoint. The
 * reply's summaryH5Url is loaded into a web content page, which is shown in a modal window owned
 * by the caller's window. A missing file, an empty result or a caught exception ends in a user
 * message instead of a window.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using fenvolix.Pages;

namespace fenvolix.Utils
{
    internal class AiSummaryUtils
    {
        // 用于匹配时间戳行的正则表达式
        private static readonly Regex TimestampRegex = new Regex(
            @"^\s*\[\d{2}:\d{2}:\d{2}\]\s*$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        public static void StartAiSummary(Window OwnerWin, string TxtFilePath)
        {
            try
            {
                if (File.Exists(TxtFilePath))
                {
             
                    // 读取文件内容
                    List<string> lines = File.ReadAllLines(TxtFilePath).ToList();

                    // 调试信息
                    Console.WriteLine($"文本总行数: {lines.Count}");

                    // 存储处理后的内容
                    List<string> processedContent = new List<string>();
                    // Holds only the most recent non-empty trimmed line, not an accumulation of
                    // the group's lines.
                    string currentBlock = "";

                    // 首先按空行分割文本块
                    for (int i = 0; i < lines.Count; i++)
                    {
                        // Trimming makes whitespace-only lines count as blank separators.
                        var line = lines[i].Trim();

                        // 遇到空行时结束当前文本块
                        if (string.IsNullOrEmpty(line) && !string.IsNullOrEmpty(currentBlock))
                        {
                            processedContent.Add(currentBlock);
                            currentBlock = "";
                            continue;
                        }


                        // Overwrites rather than appends. For lines "[00:00:01]", "[Translation]
                        // Hello", "" the timestamp is replaced and only "[Translation] Hello" is
                        // stored when the blank line arrives. A blank line with nothing pending
                        // also passes here and leaves the value empty.
                        currentBlock = line;
                    }

                    // The last block counts too when no blank line follows it.
                    if (!string.IsNullOrEmpty(currentBlock))
                    {
                        processedContent.Add(currentBlock);
                    }

                    // 处理每一行，移除[译文]前缀
                    for (int i = 0; i < processedContent.Count; i++)
                    {
                        // 确保null值被替换为空字符串
                        string processedLine = processedContent[i] ?? string.Empty;

                        // 使用正则表达式移除[译文]及其可能的变体（前后可能有空格）
                        processedLine = Regex.Replace(
                            processedLine,
                            @"^\s*(\[译文\]|\[Translation\]|\[譯文\])\s*",
                            "");
                        // Trimming again after the label is removed turns "  [Translation]  Hi "
                        // into "Hi".
                        processedContent[i] = processedLine.Trim();
                        Console.WriteLine(processedLine);
                    }

                    // This is empty when the file has no non-empty line, such as a file of only
                    // blank lines.
                    if (processedContent.Count <= 0)
                    {
                        MessageManager.Warning("没有翻译内容");
                        return;
                    }


                    // 合并所有处理后的行并转换为Base64
                    string fullContent = string.Join(Environment.NewLine, processedContent);
                    // Base64 over UTF-8 carries any characters and line breaks as plain ASCII in
                    // the JSON field. For example, "Hi" becomes "SGk=".
                    string base64Content = Convert.ToBase64String(Encoding.UTF8.GetBytes(fullContent));
                    // 构建请求JSON对象
                    JObject requestBody = new JObject();
                    requestBody["inputContent"] = base64Content; // Base64编码的对话内容
                    // The first lambda handles a successful reply, given as a JSON string, and the
                    // second handles failure.
                    HttpUtil.HttpPost("/aiTextSummary/createSummaryTask", requestBody, (res) =>
                    {
                        var summaryResult = JToken.Parse(res);
                        // The reply is expected to be a JSON object with a summaryH5Url field.
                        var summaryH5Url = summaryResult["summaryH5Url"].ToString();

                        // 创建网页内容页面
                        var contentPage = LoginWindowUtils.CreateWebContentPage(summaryH5Url);
                        // A null page ends the callback with a retry notice and opens no window.
                        if (contentPage == null)
                        {
                            HandyControl.Controls.MessageBox.Show("初始化环境中，请稍后再试", "提示");
                            return;
                        }

                        // 创建弹窗
                        var popupWindow = new Window
                        {
                            Title = "内容总结",
                            Width = 800,
                            MinWidth = 800,
                            MinHeight = 600,
                            WindowStartupLocation = WindowStartupLocation.CenterOwner,
                            WindowStyle = WindowStyle.ToolWindow,
                            ResizeMode = ResizeMode.CanResize, // 允许调整大小
                            ShowInTaskbar = false,
                            Content = contentPage
                        };
                        // 安全设置Owner，添加异常处理
                        try
                        {
                            // WPF can reject an owner, for example one that has not been shown
                            // yet. The failure is only logged, so the dialog still opens, just
                            // without an owner.
                            popupWindow.Owner = OwnerWin;
                        }
                        catch (Exception)
                        {
                            // 如果设置Owner失败，继续显示窗口但不设置Owner
                            Console.WriteLine("设置总结父窗口失败");
                        }
                        // Blocks this callback until the user closes the summary window.
                        popupWindow.ShowDialog();
                    }, (e) =>
                    {

                    });
                    // 显示提取的行数（调试用）
                    Console.WriteLine($"提取的有效行数: {processedContent.Count}");
                }
                else
                {
                    // Reached when the path does not exist. Nothing is read or sent.
                    MessageManager.Warning(LanguageManager.GetLanguageByKey("TranslationHistory_TextFileNotFound"));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("打开文件错误: " + ex.Message);
                // The user sees a localized failure message, while the console line and
                // SaveErrInfo keep the exception details.
                MessageManager.Error(LanguageManager.GetLanguageByKey("TranslationHistory_OpenFileFailed"));
                SystemInfoUtils.SaveErrInfo(ex);
            }
        }

    }
}
