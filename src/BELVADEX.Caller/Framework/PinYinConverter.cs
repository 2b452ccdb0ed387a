using System.Text;

namespace BELVADEX.Caller.Framework
{
    public static class PinYinConverter
    {
        // GB2312 orders its first-level characters by pinyin, so the code of the first character
        // of each initial bounds that initial's range.
        private static readonly int[] Bounds =
        {
            45217, 45253, 45761, 46318, 46826, 47010, 47297, 47614, 48119, 49062, 49324, 49896,
            50371, 50614, 50622, 50906, 51387, 51446, 52218, 52698, 52980, 53689, 54481, 55290
        };
        private const string Initials = "ABCDEFGHJKLMNOPQRSTWXYZ";

        static PinYinConverter()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// 汉字的拼音首字母（大写）；其他字符原样返回
        /// </summary>
        public static string GetPinYin(char c)
        {
            var bytes = Encoding.GetEncoding("GB2312").GetBytes(c.ToString());
            if (bytes.Length == 2)
            {
                int code = bytes[0] * 256 + bytes[1];
                for (int i = 0; i < Initials.Length; i++)
                {
                    if (code >= Bounds[i] && code < Bounds[i + 1]) return Initials[i].ToString();
                }
            }
            return c.ToString().ToUpper();
        }
    }
}
