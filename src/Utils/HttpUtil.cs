/*
 * Sends POST requests to the API domain from GlobalConstants, wrapping the JSON body in an
 * envelope and passing the outcome to optional callbacks. One shared HttpClient serves every call.
 * The per-request headers come from a cached RequestHeader and the saved token, and both are
 * rebuilt whenever the token setting changes. Each request blocks its caller until the reply is
 * read. A SUCCESS reply's dt field goes through SymmetryEncryptUtil.Decrypt to the success
 * callback, while other codes and caught exceptions reach the failure callback as a JObject with
 * code and message fields.
 */
using HandyControl.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web;
using fenvolix.Constants;
using fenvolix.Models;
using fenvolix.Properties;

namespace fenvolix.Utils
{
    public class HttpUtil
    {
        public static int Code { get; private set; }

        /// <summary>
        /// A single client is reused by every request, so its default headers and decompression
        /// handler apply to all calls.
        /// </summary>
        private static readonly HttpClient _httpClient;
        private static readonly JsonSerializerSettings _jsonSettings;
        private static readonly object _lock = new object();
        /// <summary>
        /// These hold the header source and the token it was built with. When
        /// Settings.Default.Token no longer equals _cachedToken, the next HttpPost reloads settings
        /// and rebuilds both.
        /// </summary>
        private static RequestHeader _cachedRequestHeader;
        private static string _cachedToken;

        static HttpUtil()
        {
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
            };

            _httpClient = new HttpClient(handler);

            _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("*/*"));
            _httpClient.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip"));
            _httpClient.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("deflate"));

            _jsonSettings = new JsonSerializerSettings
            {
                Formatting = Formatting.None,
                NullValueHandling = NullValueHandling.Ignore
            };
        }

        /// <summary>
        /// Serializes the object without indentation and defers to the string overload, so both
        /// overloads send the same kind of envelope.
        /// </summary>
        public static void HttpPost(string urlStr, JObject body, System.Action<string> SucceedCallback = null, System.Action<JObject> FailCallback = null)
        {
            HttpPost(urlStr, body.ToString(Newtonsoft.Json.Formatting.None), SucceedCallback, FailCallback);
        }

        public static void HttpPost(string urlStr, string body, System.Action<string> SucceedCallback = null, System.Action<JObject> FailCallback = null)
        {
            System.Console.WriteLine("请求URL：" + GlobalConstants.Instance.ApiDomain + urlStr);
            System.Console.WriteLine("请求参数：" + body);

            try
            {
                // The server receives dt, the SymmetryEncryptUtil.Encrypt output, and m5, the
                // SymmetryEncryptUtil.GetMD5 value of the same plain text, instead of the body
                // itself.
                JObject bodys = new JObject();
                bodys.Add("dt", SymmetryEncryptUtil.Encrypt(body));
                bodys.Add("m5", SymmetryEncryptUtil.GetMD5(body));

                var request = new HttpRequestMessage(HttpMethod.Post, GlobalConstants.Instance.ApiDomain + urlStr)
                {
                    Content = new StringContent(bodys.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json")
                };

                if (_cachedRequestHeader == null || _cachedToken != Properties.Settings.Default.Token)
                {
                    // The check is repeated inside the lock so a thread that waited here does not
                    // rebuild a header another thread has just refreshed; Reload re-reads
                    // persisted settings before the token is captured.
                    lock (_lock)
                    {
                        if (_cachedRequestHeader == null || _cachedToken != Properties.Settings.Default.Token)
                        {
                            Properties.Settings.Default.Reload();
                            _cachedRequestHeader = RequestHeader.GetInstance();
                            _cachedToken = Properties.Settings.Default.Token;
                        }
                    }
                }

                request.Headers.Add("tk", _cachedToken);
                request.Headers.Add("ipAddr", _cachedRequestHeader.GetProperty("ipAddr").ToString());
                request.Headers.Add("language", _cachedRequestHeader.GetProperty("language").ToString());
                request.Headers.Add("osId", _cachedRequestHeader.GetProperty("osId").ToString());
                request.Headers.Add("osModel", _cachedRequestHeader.GetProperty("osModel").ToString());
                request.Headers.Add("osType", _cachedRequestHeader.GetProperty("osType").ToString());
                // Only osVer is URL-encoded, so spaces become '+' and reserved characters are
                // percent-escaped before it is added as a header.
                request.Headers.Add("osVer", HttpUtility.UrlEncode(_cachedRequestHeader.GetProperty("osVer").ToString()));
                request.Headers.Add("userChannel", _cachedRequestHeader.GetProperty("userChannel").ToString());
                request.Headers.Add("ver", _cachedRequestHeader.GetProperty("ver").ToString());

                // The synchronous Send blocks the calling thread until the response arrives, and
                // every callback below runs on that same thread.
                var response = _httpClient.Send(request);

                using (response)
                {
                    // Any status other than 200 falls through without calling either callback or
                    // showing a message, and the same holds for a 200 body with no code field.
                    if (response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        var responseString = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        JObject rd = JObject.Parse(responseString);

                        System.Console.WriteLine("返回数据信息");
                        System.Console.WriteLine(rd);

                        if (rd["code"] != null)
                        {
                            string code = rd["code"].ToString();
                            string message = rd["message"].ToString();

                            // On SUCCESS the callback receives the decrypted dt string rather than
                            // the JObject; if dt is absent, neither callback runs.
                            if (code == "SUCCESS")
                            {
                                if (rd["dt"] != null && rd["dt"].ToString() != null)
                                {
                                    System.Console.WriteLine("数据解析比对成功");
                                    string msg = SymmetryEncryptUtil.Decrypt(rd["dt"].ToString());
                                    System.Console.WriteLine("数据解析结果：" + msg);
                                    SucceedCallback?.Invoke(msg);
                                }
                            }
                            else
                            {
                                MessageManager.Warning(message);
                                FailCallback?.Invoke(rd);

                                // DIA005 is handled after the warning and FailCallback, so callers
                                // see the failure before the login window replaces the open
                                // windows.
                                if (code == "DIA005")
                                {
                                    // 用户登录过期
                                    LoginWindowUtils.CreateLoginWindow(true);
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex) when (
                ex is HttpRequestException ||
                ex is System.Threading.Tasks.TaskCanceledException ||
                ex is System.Net.Sockets.SocketException ||
                ex is System.OperationCanceledException
            )
            {
                // Transport failures and cancellations, which is how HttpClient reports a timeout,
                // get a synthetic reply with code ERROR so FailCallback can handle them like a
                // server error.
                string errorMsg = "网络请求超时！(请避免使用校园网或者是开启翻墙工具，请更换网络后重试)";
                System.Console.WriteLine("HTTP请求超时: " + ex.Message);
                MessageManager.Error(errorMsg);

                JObject rd = new JObject();
                rd["code"] = "ERROR";
                rd["message"] = errorMsg;
                FailCallback?.Invoke(rd);
            }
            catch (System.Exception ex)
            {
                // Everything else lands here, including a non-JSON body, a SymmetryEncryptUtil
                // failure, a header value that Add rejects, and an exception thrown by
                // SucceedCallback itself, in which case FailCallback runs after the success path.
                System.Console.WriteLine("HTTP请求异常: " + ex.Message);
                MessageManager.Error("服务器请求失败，请重试！");

                JObject rd = new JObject();
                rd["code"] = "ERROR";
                rd["message"] = "网络请求失败，请更换网络重试";
                FailCallback?.Invoke(rd);
            }
        }
    }
}
