// Stand-in for the P2 client API's PortablePersonality.PpConverter: the account name check.
using System.Text.RegularExpressions;

namespace PortablePersonality
{
    public static class PpConverter
    {
        /// <summary>
        /// One or more letters, digits, '_', '.' or '-'.
        /// </summary>
        public static bool IsValidUsernameFormat(string userName)
        {
            return userName != null && Regex.IsMatch(userName, @"^[\p{L}\p{Nd}_.-]+$");
        }
    }
}
