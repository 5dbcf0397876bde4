// Replacement for the maker's Tools library (not served by any registry): compression of message text.
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Tools
{
    /// <summary>
    /// 压缩
    /// </summary>
    public static class UtilityZip
    {
        /// <summary>
        /// 压缩文本（UTF-8，GZip）
        /// </summary>
        public static byte[] Zip(string strText)
        {
            using (MemoryStream msZip = new MemoryStream())
            {
                using (GZipStream gsZip = new GZipStream(msZip, CompressionMode.Compress))
                {
                    byte[] arText = Encoding.UTF8.GetBytes(strText);
                    gsZip.Write(arText, 0, arText.Length);
                }
                return msZip.ToArray();
            }
        }

        /// <summary>
        /// 解压为文本
        /// </summary>
        public static string Unzip(byte[] arZip)
        {
            using (GZipStream gsZip = new GZipStream(new MemoryStream(arZip), CompressionMode.Decompress))
            using (StreamReader srText = new StreamReader(gsZip, Encoding.UTF8))
            {
                return srText.ReadToEnd();
            }
        }
    }
}
