/*
 * Inserts a space before every third character, counting from the left, so "12345678" becomes "123
 * 456 78"; null or empty input gives an empty string.
 */
using System.Text;

namespace JalteTix.Viewer
{
    /// <summary>Ekranda üçlülü sayı araları (6–8 hane d/s); oturum mantığı kırpılmamış dizede kalır.</summary>
    internal static class ViewerSessionFormatter
    {
        public static string FormatSpaced(string? digits)
        {
            if (string.IsNullOrEmpty(digits))
            {
                return "";
            }

            // The capacity covers every character plus at most one space per three characters.
            var sb = new StringBuilder(digits.Length + digits.Length / 3);
            for (var i = 0; i < digits.Length; i++)
            {
                if (i > 0 && i % 3 == 0)
                {
                    sb.Append(' ');
                }

                sb.Append(digits[i]);
            }

            return sb.ToString();
        }
    }
}
