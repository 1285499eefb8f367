/*
 * Checks for a license by reading a fixed file under the local application data Temp folder,
 * Base64-decoding its text and decrypting it with AES-128 in CBC mode. It passes only if the first
 * decrypted line is all digits. Any exception along the way, such as a missing file or bad
 * padding, is caught and gives false.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BluesWinFormLib
{
    public static class LicenseUtils
    {
        public static bool validate()
        {
            try
            {
                FileStream fileStream = new FileStream(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Temp\\jr7x3ke8xaz", FileMode.Open, FileAccess.Read);
                if (fileStream == null)
                {
                    return false;
                }
                // The last two bytes of the file are dropped before decoding. A file shorter than
                // two bytes gives a negative array size, which throws and ends in false.
                int num = (int)fileStream.Length - 2;
                byte[] array = new byte[num];
                // A file of exactly two bytes leaves nothing to read, so it fails here.
                if (fileStream.Read(array, 0, num) <= 0)
                {
                    fileStream.Close();
                    return false;
                }
                fileStream.Close();
                byte[] buffer = Convert.FromBase64String(Encoding.ASCII.GetString(array));
                using (RijndaelManaged rijndaelManaged = new RijndaelManaged())
                {
                    string s = "IV_PLACEHOLDER16";
                    string s2 = "KEYPLACEHOLDER16";
                    rijndaelManaged.BlockSize = 128;
                    rijndaelManaged.KeySize = 128;
                    rijndaelManaged.Mode = CipherMode.CBC;
                    rijndaelManaged.Padding = PaddingMode.PKCS7;
                    // Each string must encode to 16 UTF-8 bytes to fit the 128-bit sizes set
                    // above, or the setter throws.
                    rijndaelManaged.IV = Encoding.UTF8.GetBytes(s);
                    rijndaelManaged.Key = Encoding.UTF8.GetBytes(s2);
                    ICryptoTransform transform = rijndaelManaged.CreateDecryptor(rijndaelManaged.Key, rijndaelManaged.IV);
                    using (MemoryStream stream = new MemoryStream(buffer))
                    {
                        using (CryptoStream stream2 = new CryptoStream(stream, transform, CryptoStreamMode.Read))
                        {
                            using (StreamReader streamReader = new StreamReader(stream2))
                            {
                                // If the plaintext is empty, ReadLine returns null and IsMatch
                                // throws, so the result is false.
                                return IsValidLic(streamReader.ReadLine());
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        private static bool IsValidLic(string ss)
        {
            // The pattern needs one or more ASCII digits and nothing else: "4096" passes, while ""
            // or "12a" fails.
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("^[0-9]+$", System.Text.RegularExpressions.RegexOptions.Compiled);
            return regex.IsMatch(ss);
        }
    }
}
