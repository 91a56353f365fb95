// Stand-in for the maker's unlock-key library (KeyDE): the key algorithm is the maker's and is not
// to be had, so every key is refused and SiteMonitor Enterprise stays a trial. Written for this project.
namespace SiteMonitorE.Common
{
    public static class KeyDE
    {
        public static string DecodeKey(string s)
        {
            return s.Trim();
        }

        public static bool CheckKey(string key)
        {
            return false;
        }
    }
}
