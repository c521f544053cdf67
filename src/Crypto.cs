/*
 * AES helpers that turn a string into Base64 ciphertext and back; both methods take the key from
 * the UTF-8 bytes of the given string and build the IV the same way, so only text encrypted with
 * the same key string decrypts.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

public static class Crypto
{
    #region String

    public static string EncryptString(string key, string plainText)
    {
        byte[] iv = new byte[16];
        byte[] array;

        using (Aes aes = Aes.Create())
        {
            // The UTF-8 key must be 16, 24 or 32 bytes long or setting Key throws; a 32-character
            // ASCII key, for example, selects AES-256.
            aes.Key = Encoding.UTF8.GetBytes(key);
            aes.IV = iv;

            ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                {
                    using (StreamWriter streamWriter = new StreamWriter(cryptoStream))
                    {
                        streamWriter.Write(plainText);
                    }

                    // Read only after the StreamWriter is disposed: disposing it closes the
                    // CryptoStream, which writes the final padded block.
                    array = memoryStream.ToArray();
                }
            }
        }

        return System.Convert.ToBase64String(array);
    }

    public static string DecryptString(string key, string cipherText)
    {
        byte[] iv = new byte[16];
        // Non-Base64 input throws FormatException here; a wrong key usually fails at the padding
        // check with a CryptographicException.
        byte[] buffer = System.Convert.FromBase64String(cipherText);

        using (Aes aes = Aes.Create())
        {
            aes.Key = Encoding.UTF8.GetBytes(key);
            aes.IV = iv;

            ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);

            using (MemoryStream memoryStream = new MemoryStream(buffer))
            {
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                {
                    using (StreamReader streamReader = new StreamReader(cryptoStream))
                    {
                        return streamReader.ReadToEnd();
                    }
                }
            }
        }
    }

    #endregion
}
