/*
 * GetInstance builds a fresh header on each call from the machine and the current settings, so a
 * language changed in settings appears in the next header built. GetProperty reads one value by
 * name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Web;
using fenvolix.Constants;
using fenvolix.Properties;

namespace fenvolix.Models
{
    /// <summary>
    /// 每个请求携带的头信息，取自本机和设置。
    /// </summary>
    public class RequestHeader
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        public static RequestHeader GetInstance()
        {
            var header = new RequestHeader();
            // The first IPv4 address of the host name, or an empty string when there is none.
            header._properties["ipAddr"] = Dns.GetHostAddresses(Dns.GetHostName())
                .FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork)?.ToString() ?? string.Empty;
            header._properties["language"] = Settings.Default.Language;
            // URL-encoded, so spaces and non-ASCII letters in the machine name become escapes; for
            // example, a space becomes +.
            header._properties["osId"] = HttpUtility.UrlEncode(Environment.MachineName);
            header._properties["osModel"] = RuntimeInformation.OSArchitecture.ToString();
            header._properties["osType"] = "Windows";
            header._properties["osVer"] = Environment.OSVersion.VersionString;
            header._properties["userChannel"] = "pc";
            header._properties["ver"] = GlobalConstants.Instance.AppVer;
            return header;
        }

        public object GetProperty(string name)
        {
            // Only the eight keys set in GetInstance exist; any other name throws
            // KeyNotFoundException.
            return _properties[name];
        }
    }
}
