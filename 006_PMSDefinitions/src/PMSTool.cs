using System;
using System.Text;

namespace PMSDefinitions
{
    public static class PMSTool
    {
        /// <summary>
        /// Текст в строку шестнадцатеричных кодов его байтов (ASCII), по два знака на байт.
        /// </summary>
        public static string ASCIIStringToHexString(string str)
        {
            var sb = new StringBuilder();
            foreach (var b in Encoding.ASCII.GetBytes(str))
                sb.Append(b.ToString("X2"));
            return sb.ToString();
        }

        /// <summary>
        /// Строка шестнадцатеричных кодов обратно в текст (ASCII).
        /// </summary>
        public static string HexStringToASCIIString(string hex)
        {
            var bytes = new byte[hex.Length / 2];
            for (var i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return Encoding.ASCII.GetString(bytes);
        }
    }
}
