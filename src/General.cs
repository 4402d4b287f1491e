using System;

namespace GeneralLibrary
{

    public class General
    {
        /// <summary>
        /// 截取字符串，返回str的前length个字符
        /// </summary>
        /// <param name="str"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public static string CutStr(string str, int length)
        {
            return str.Substring(0, length);
        }
    }
}
