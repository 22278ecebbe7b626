// Stand-in for the program's own backend, which can't be had here: a small HTTP server on
// localhost:5080, the address that the ApiDomain setting names by default. It speaks the
// program's protocol (the "dt"/"m5" envelope and its headers) and answers each path the program
// calls from the request it gets. Billing is not rebuilt: every credential, keep-alive and
// metering request is answered unpaid (DIA001), and the balance has no time left.
//
//   dotnet run --project stubs/backend [-- --version 1.1.0 --url https://host/setup.exe --notes "..." [--type 2]]
//
// With --version newer than the appVer the program sends, the update check offers that version
// (--type 2 makes it a forced update).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using fenvolix.Utils;

var options = new Dictionary<string, string>();
for (int i = 0; i + 1 < args.Length; i += 2)
{
    options[args[i].TrimStart('-')] = args[i + 1];
}

var tokens = new Dictionary<string, string>();      // token -> account
var regionCodes = new Dictionary<string, string>(); // token -> chosen region code
var regions = new JsonArray(
    new JsonObject { ["regionCode"] = "eastasia", ["regionExplain"] = "东亚" },
    new JsonObject { ["regionCode"] = "southeastasia", ["regionExplain"] = "东南亚" },
    new JsonObject { ["regionCode"] = "japaneast", ["regionExplain"] = "日本东部" },
    new JsonObject { ["regionCode"] = "westeurope", ["regionExplain"] = "西欧" },
    new JsonObject { ["regionCode"] = "eastus", ["regionExplain"] = "美国东部" });
// The two lists that the program embeds: recognition locales (source) and translation languages (target)
var sourceList = EmbeddedResourceManager.ReadEmbeddedResourceJson<JsonArray>("translateSourceLanguage.json");
var targetList = EmbeddedResourceManager.ReadEmbeddedResourceJson<JsonArray>("translateTargetLanguage.json");

var listener = new HttpListener();
listener.Prefixes.Add("http://localhost:5080/");
listener.Start();
Console.WriteLine("backend stand-in listening on http://localhost:5080/");

while (true)
{
    var context = listener.GetContext();
    string path = context.Request.Url.AbsolutePath;
    JsonObject reply;
    try
    {
        var envelope = JsonNode.Parse(new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd());
        string json = SymmetryEncryptUtil.Decrypt((string)envelope["dt"]);
        reply = SymmetryEncryptUtil.GetMD5(json) != (string)envelope["m5"]
            ? Fail("DIA002", "数据校验失败")
            : Answer(path, context.Request.Headers["tk"], context.Request.Headers["language"], JsonNode.Parse(json));
    }
    catch (Exception ex)
    {
        reply = Fail("ERROR", "请求格式错误: " + ex.Message);
    }
    Console.WriteLine($"{path} -> {reply["code"]}");

    byte[] bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
    context.Response.ContentType = "application/json";
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
}

JsonObject Answer(string path, string tk, string language, JsonNode request)
{
    if (path == "/meInfo/login")
    {
        string account = (string)request["account"];
        if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty((string)request["password"]))
        {
            return Fail("DIA002", "账号和密码不能为空");
        }
        string token = Guid.NewGuid().ToString("N");
        tokens[token] = account;
        return Success(new JsonObject { ["token"] = token, ["userInfo"] = new JsonObject { ["account"] = account } });
    }

    if (string.IsNullOrEmpty(tk) || !tokens.ContainsKey(tk))
    {
        return Fail("DIA005", "登录已过期，请重新登录");
    }

    // 计费服务：凭据、保活与结束计费一律按未付费处理
    if (path.StartsWith("/signature/") || path.StartsWith("/cost/"))
    {
        return Fail("DIA001", "使用时长已用完，请充值后再使用");
    }

    switch (path)
    {
        case "/meInfo/getBalance":
            return Success(new JsonObject { ["remainingMinutes"] = 0 });
        case "/system/chkAppUpd":
            if (options.TryGetValue("version", out var lastVer) && Version.Parse(lastVer) > Version.Parse((string)request["appVer"]))
            {
                return Success(new JsonObject
                {
                    ["updateFlag"] = "2",
                    ["updateType"] = options.GetValueOrDefault("type", "1"),
                    ["lastVer"] = lastVer,
                    ["url"] = options.GetValueOrDefault("url", ""),
                    ["verExplain"] = options.GetValueOrDefault("notes", "")
                });
            }
            return Success(new JsonObject { ["updateFlag"] = "1" });
        case "/meInfo/getAzureVoiceRegionList":
            return Success(regions.DeepClone());
        case "/meInfo/updateRegionCode":
            regionCodes[tk] = (string)request["regionCode"];
            return Success(new JsonObject { ["regionCode"] = regionCodes[tk] });
        case "/transLangue/switchLanguage":
            // 新源语言：目标语言对应的第一个识别语言；新目标语言：源语言对应的翻译语言
            var newSource = sourceList.FirstOrDefault(e => TranslationCode((string)e["languageCode"]) == (string)request["toCode"]);
            var newTarget = targetList.FirstOrDefault(e => (string)e["languageCode"] == TranslationCode((string)request["fromCode"]));
            if (newSource == null || newTarget == null)
            {
                return Fail("DIA002", $"{request["fromCodeName"]}与{request["toCodeName"]}无法互换");
            }
            string nameKey = language switch { "en" => "languageName_en", "zh-TW" => "languageName_zh-TW", _ => "languageName" };
            return Success(new JsonObject
            {
                ["fromCode"] = newSource["languageCode"].DeepClone(),
                ["fromCodeName"] = newSource[nameKey].DeepClone(),
                ["toCode"] = newTarget["languageCode"].DeepClone(),
                ["toCodeName"] = newTarget[nameKey].DeepClone()
            });
        default:
            return Fail("DIA404", "未知接口: " + path);
    }
}

// 识别语言对应的翻译语言：zh-CN → zh-Hans，zh-TW、zh-HK → zh-Hant，其余取 "-" 之前的部分（en-GB → en）
string TranslationCode(string sourceCode) => sourceCode switch
{
    "zh-CN" => "zh-Hans",
    "zh-TW" or "zh-HK" => "zh-Hant",
    _ => sourceCode?.Split('-')[0]
};

JsonObject Success(JsonNode dt) => new JsonObject
{
    ["code"] = "SUCCESS",
    ["message"] = "成功",
    ["dt"] = SymmetryEncryptUtil.Encrypt(dt.ToJsonString())
};

JsonObject Fail(string code, string message) => new JsonObject { ["code"] = code, ["message"] = message };
