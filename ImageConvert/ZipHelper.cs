/*
 * Converts strings to and from GZip-compressed Base64 text. CompressString encodes UTF-8,
 * compresses and Base64-encodes, and DecompressStr reverses the steps, so each accepts only what
 * the other produces.
 */
using System.IO;
using System.IO.Compression;
using System.Text;

namespace ImageConvert
{
    public class ZipHelper
    {
        /// <summary>
        /// 字符串压缩
        /// </summary>
        public static string CompressString(string str)
        {
            MemoryStream ms = new MemoryStream();
            // leaveOpen is true so ms stays readable after zip.Close.
            GZipStream zip = new GZipStream(ms, CompressionMode.Compress,true);

            byte[] buffer = Encoding.UTF8.GetBytes(str);
            zip.Write(buffer, 0, buffer.Length);

            // Close must come before ToArray: it writes the remaining compressed data and the GZip
            // trailer into ms.
            zip.Close();
            return System.Convert.ToBase64String(ms.ToArray());
        }
        /// <summary>
        /// 字符串解压缩
        /// </summary>
        public static string DecompressStr(string str)
        {
            GZipStream stream = new GZipStream(new MemoryStream(System.Convert.FromBase64String(str)), CompressionMode.Decompress, true);
            MemoryStream ss = new MemoryStream();
            // Reads in 1024-byte chunks until Read returns 0 at the end of the data.
            byte[] buf = new byte[1024];
            while (true)
            {
                int rLen = stream.Read(buf, 0, buf.Length);
                if (rLen <= 0)
                {
                    break;
                }
                ss.Write(buf, 0, rLen);
            }
            stream.Close();
            return Encoding.UTF8.GetString(ss.ToArray());
        }
    }
}
