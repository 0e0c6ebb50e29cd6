// Stand-in for the app's back end: builds the content bundle the web shell downloads (DownloadThemeAsync).
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Stubs.Server
{
    /// <summary>
    /// A flat zip, as ErpWebViewClient reads it once extracted into its assets folder: each shipped file encrypted
    /// under a file name of its own, and one .dat resource map, encrypted too, of "/relative/path|file name" lines.
    /// </summary>
    static class ContentBundle
    {
        public static byte[] Build(string contentDir)
        {
            using (var ms = new MemoryStream())
            {
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    var map = new StringBuilder();
                    string[] files = Directory.GetFiles(contentDir, "*", SearchOption.AllDirectories);
                    for (int i = 0; i < files.Length; i++)
                    {
                        string name = "asset" + i + ".bin";
                        map.Append('/').Append(Path.GetRelativePath(contentDir, files[i]).Replace('\\', '/')).Append('|').Append(name).Append('\n');
                        Add(zip, name, Encrypt(File.ReadAllBytes(files[i])));
                    }
                    Add(zip, "resources.dat", Encrypt(Encoding.UTF8.GetBytes(map.ToString())));
                }
                return ms.ToArray();
            }
        }

        static void Add(ZipArchive zip, string name, byte[] data)
        {
            using (Stream s = zip.CreateEntry(name).Open())
                s.Write(data, 0, data.Length);
        }

        /// <summary>The client's scheme: password SHA-256 of its key salt, PBKDF2 (SHA-1, 1000 rounds, 8 zero bytes of
        /// salt) giving the AES-256 key and then the IV, CBC with PKCS7 padding.</summary>
        static byte[] Encrypt(byte[] data)
        {
            byte[] password = SHA256.HashData(Encoding.UTF8.GetBytes("KEY_SALT_PLACEHOLDER"));
            byte[] derived = Rfc2898DeriveBytes.Pbkdf2(password, new byte[8], 1000, HashAlgorithmName.SHA1, 48);
            using (Aes aes = Aes.Create())
            {
                aes.Key = derived[..32];
                return aes.EncryptCbc(data, derived[32..], PaddingMode.PKCS7);
            }
        }
    }
}
