/*
 * Right keeps the last length characters of a string, or all of a shorter one. ExpandUpc zero-pads
 * to 13 digits, so "111" becomes "0000000000111".
 */
namespace CTS.Common
{
    public static class StringUtils
    {
        public static string Right(string s, int length)
        {
            return s.Length <= length ? s : s.Substring(s.Length - length);
        }

        public static string ExpandUpc(string code)
        {
            return code.PadLeft(13, '0');
        }
    }
}
