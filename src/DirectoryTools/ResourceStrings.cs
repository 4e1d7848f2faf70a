using System.Configuration;

namespace DirectoryTools
{
    /// <summary>
    /// Looks up the program's texts by number: the appSettings entry whose key is the number, or
    /// the number itself when the config has none.
    /// </summary>
    internal static class ResourceStrings
    {
        public static string Get(int id)
        {
            var key = id.ToString();
            return ConfigurationManager.AppSettings[key] ?? key;
        }

        public static string GetString(int id)
        {
            return Get(id);
        }
    }
}
