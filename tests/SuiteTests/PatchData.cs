using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Ionic.Zip;

namespace SuiteTests
{
    /// <summary>Builds patch server content: zips, .hash files and patches in the bdiff stand-in's format.</summary>
    public static class PatchData
    {
        public static string Md5(string a_text)
        {
            return Md5(Encoding.UTF8.GetBytes(a_text));
        }

        public static string Md5(byte[] a_data)
        {
            using (MD5 md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(a_data)).Replace("-", "").ToLower();
            }
        }

        /// <summary>One hunk: old[start:end] becomes a_text.</summary>
        public static byte[] Hunk(int a_start, int a_end, string a_text)
        {
            byte[] text = Encoding.UTF8.GetBytes(a_text);
            return new[] { a_start, a_end, text.Length }
                .SelectMany(n => new[] { (byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n })
                .Concat(text).ToArray();
        }

        /// <summary>Entries are name, content pairs; content is a string or a byte[].</summary>
        public static byte[] Zip(params object[] a_entries)
        {
            using (var zip = new ZipFile { CompressionLevel = Ionic.Zlib.CompressionLevel.None })
            using (var stream = new MemoryStream())
            {
                for (int i = 0; i < a_entries.Length; i += 2)
                {
                    object content = a_entries[i + 1];
                    zip.AddEntry((string)a_entries[i], content as byte[] ?? Encoding.UTF8.GetBytes((string)content));
                }
                zip.Save(stream);
                return stream.ToArray();
            }
        }

        /// <summary>Changes the first byte of a_text in a zip from Zip (which stores its entries as they are), so that extracting that entry fails its CRC check.</summary>
        public static byte[] Damage(byte[] a_zip, string a_text)
        {
            a_zip[Encoding.GetEncoding(28591).GetString(a_zip).IndexOf(a_text, StringComparison.Ordinal)] ^= 1;
            return a_zip;
        }

        public static void Write(string a_root, string a_relPath, object a_content)
        {
            string path = Path.Combine(a_root, a_relPath.Replace('\\', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, a_content as byte[] ?? Encoding.UTF8.GetBytes((string)a_content));
        }

        public static string Read(string a_root, string a_relPath)
        {
            return File.ReadAllText(Path.Combine(a_root, a_relPath));
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
