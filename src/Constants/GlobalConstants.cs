/*
 * One shared instance exposes the running assembly's three-part version and the backend address,
 * read from settings on every access.
 */
using System.Reflection;
using fenvolix.Properties;

namespace fenvolix.Constants
{
    public class GlobalConstants
    {
        public static GlobalConstants Instance { get; } = new GlobalConstants();

        // 程序集版本，例如 1.0.0
        public string AppVer => Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

        public string ApiDomain => Settings.Default.ApiDomain;
    }
}
