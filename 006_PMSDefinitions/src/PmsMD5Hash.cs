/*
 * Computes the MD5 hash of a string's UTF-8 bytes.
 */
using System.Security.Cryptography;
using System.Text;

namespace PMSDefinitions
{
    public static class PmsMD5Hash
    {
        /// <summary>
        /// MD5 текста (UTF-8) строкой шестнадцатеричных цифр в нижнем регистре.
        /// </summary>
        public static string GetMd5Hash(string input)
        {
            // The using block releases the MD5 instance at the end of every call.
            using (var md5 = MD5.Create())
            {
                var data = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
                var sb = new StringBuilder();
                foreach (var b in data)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
