/*
 * Encrypts and decrypts strings with TripleDES in ECB mode with PKCS7 padding, and carries the
 * ciphertext as Base64. The key is either the shared _OptimaKEY, which setOptimaKEY must fill
 * before the two-argument overloads are used, or one passed in. With useHashing, the key's UTF-8
 * bytes are first reduced by MD5. Encrypt lets failures throw, while Decrypt turns them into a
 * returned message.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ORM.Clases
{
    /// <summary>
    /// Utilerías generales: cifrado TripleDES (Base64) con la llave del ORM.
    /// </summary>
    public static class Utils
    {
        #region Llave

        /// <summary>
        /// Shared by every caller in the process, so setting it changes the key for all later
        /// two-argument calls.
        /// </summary>
        public static string _OptimaKEY = string.Empty;

        public static void setOptimaKEY(string key)
        {
            _OptimaKEY = key;
        }

        #endregion

        #region Cifrado

        public static string Encrypt(string toEncrypt, bool useHashing)
        {
            return Encrypt(toEncrypt, useHashing, _OptimaKEY);
        }

        public static string Encrypt(string toEncrypt, bool useHashing, string key)
        {
            byte[] datos = Encoding.UTF8.GetBytes(toEncrypt);
            using (TripleDESCryptoServiceProvider tdes = CreaProveedor(useHashing, key))
            {
                // PKCS7 always pads up to the next 8-byte block. For example, 3 input bytes become
                // 8, giving 12 Base64 characters, and 8 input bytes become 16, giving 24
                // characters.
                byte[] resultado = tdes.CreateEncryptor().TransformFinalBlock(datos, 0, datos.Length);
                return Convert.ToBase64String(resultado, 0, resultado.Length);
            }
        }

        public static string Decrypt(string cipherString, bool useHashing)
        {
            return Decrypt(cipherString, useHashing, _OptimaKEY);
        }

        /// <summary>
        /// Descifra el texto; si no es posible, regresa un texto que inicia con "Error".
        /// </summary>
        public static string Decrypt(string cipherString, bool useHashing, string key)
        {
            try
            {
                byte[] datos = Convert.FromBase64String(cipherString);
                using (TripleDESCryptoServiceProvider tdes = CreaProveedor(useHashing, key))
                {
                    byte[] resultado = tdes.CreateDecryptor().TransformFinalBlock(datos, 0, datos.Length);
                    return Encoding.UTF8.GetString(resultado);
                }
            }
            catch (Exception ex)
            {
                // Bad Base64, a wrong key and bad padding all end here, so callers have to check
                // the result for this prefix.
                return "Error: " + ex.Message;
            }
        }

        private static TripleDESCryptoServiceProvider CreaProveedor(bool useHashing, string key)
        {
            byte[] llave;
            // MD5 yields 16 bytes, a two-key TripleDES key. Without hashing, the UTF-8 key must
            // itself be 16 or 24 bytes long, or assigning Key below throws.
            if (useHashing)
            {
                using (MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider())
                {
                    llave = md5.ComputeHash(Encoding.UTF8.GetBytes(key ?? string.Empty));
                }
            }
            else
            {
                llave = Encoding.UTF8.GetBytes(key ?? string.Empty);
            }
            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
            tdes.Key = llave;
            tdes.Mode = CipherMode.ECB;
            tdes.Padding = PaddingMode.PKCS7;
            return tdes;
        }

        #endregion
    }
}
