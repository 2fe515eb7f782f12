/*
 * Wraps a Triple DES provider whose key and IV are both derived from MD5 hashes of strings,
 * turning UTF-8 text into Base64 ciphertext and back. The constructor fixes key and IV once, and
 * each encrypt or decrypt call builds a fresh transform from them.
 */
using System;
using System.Security.Cryptography;
using System.Text;


namespace Belrovio.Secure
{
    internal class TripleDESCrypto
    {
        #region Declarations

        private TripleDESCryptoServiceProvider tDESProvider;

        #endregion

        #region Constructor

        /// <summary>
        /// Upon instantiation, creates a new TripleDES CSP and initializes.
        /// </summary>
        internal TripleDESCrypto(string key)
        {
            this.tDESProvider = new TripleDESCryptoServiceProvider();
            // With the default 192-bit key size this asks for 24 bytes, so the 16-byte MD5 hash is
            // followed by 8 zero bytes.
            this.tDESProvider.Key = computeHash(key, this.tDESProvider.KeySize / 8);
            // The IV is the first 8 bytes of the hash of an empty string, identical for every
            // instance.
            this.tDESProvider.IV = computeHash(string.Empty, this.tDESProvider.BlockSize / 8);
        }

        #endregion

        #region Hash

        /// <summary>
        /// Creates a hash sequence.
        /// </summary>
        private byte[] computeHash(string key, int length)
        {
            MD5CryptoServiceProvider hasher = new MD5CryptoServiceProvider();
            byte[] bytHash = hasher.ComputeHash(Encoding.UTF8.GetBytes(key));
            // Resize truncates when length is below 16 and pads with zeros when it is above.
            Array.Resize(ref bytHash, length);
			return bytHash;
        }

        #endregion

        #region Encrypt/Decrypt

        internal string EncryptData(string plainText)
        {
            byte[] plaintextArray = Encoding.UTF8.GetBytes(plainText);
            var encrypter = this.tDESProvider.CreateEncryptor();
            var encryptedArray = encrypter.TransformFinalBlock(plaintextArray, 0, plaintextArray.Length);
            return Convert.ToBase64String(encryptedArray);
        }

        internal string DecryptData(string encryptedText)
        {
            byte[] encryptedArray = Convert.FromBase64String(encryptedText);
            var decrypter = this.tDESProvider.CreateDecryptor();
            // Corrupt or wrongly keyed input usually fails the padding check and throws here,
            // which WriteKey catches.
            var plainArray = decrypter.TransformFinalBlock(encryptedArray, 0, encryptedArray.Length);
            return Encoding.UTF8.GetString(plainArray);
        }

        #endregion
    }
}
