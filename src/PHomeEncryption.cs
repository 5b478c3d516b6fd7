/*
 * Protects byte arrays and strings with Windows DPAPI at machine scope, behind one shared
 * instance. getInstance sets a static entropy value under a lock. It either unprotects stored
 * entropy bytes or builds new entropy from a fixed prefix plus the registry MachineGuid (or the
 * current time) and stores its protected form in Settings.DATA01. encryptData and decryptData take
 * the same lock and call the private DPAPI helpers with null entropy, turning any failure into
 * null. upgradeData decrypts data in an older AES format with a fixed key and re-protects it with
 * DPAPI, and the string methods add UTF-8 and Base64 conversion around encryptData and
 * decryptData.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;

namespace Torritix.Services.PHome.Setting
{
    /// <summary>
    /// Singleton whose only instance is created by the static field below and handed out by
    /// getInstance.
    /// </summary>
    public class PHomeEncryption : IDisposable
    {
        //Instance definition
        static readonly PHomeEncryption PHomeEncDecProcessor = new PHomeEncryption();
        /// <summary>
        /// Static and shared by every caller; it starts null and is replaced on each getInstance
        /// call.
        /// </summary>
        private static SecureString additionalEntropy = null;
        /// <summary>
        /// Shared by getInstance, encryptData and decryptData, so entropy setup never interleaves
        /// with a protect or unprotect call.
        /// </summary>
        private static readonly Object _locker = new Object();
        //for aes
        private static readonly string m_AESKey = "KEY_PLACEHOLDER";

        /// <summary>
        /// Private so the static field holds the only instance.
        /// </summary>
        private PHomeEncryption()
        { }
        /// <summary>
        /// Initialize the entropy with the data provided.
        /// </summary>
        /// <param name="data01"></param>
        /// <returns></returns>
        public static PHomeEncryption getInstance(byte[] data01, byte[] data02)
        {
            // Rebuilds the entropy on every call, not only the first, so each call may restore or
            // regenerate it.
            lock (_locker)
            {
                PHomeEncDecProcessor.initEntropy(data01);
            }
            return PHomeEncDecProcessor;
        }
        /// <summary>
        /// Used to clear the secure String and dispose object asap
        /// </summary>
        public void Dispose()
        {
            // Requires a prior getInstance call, because additionalEntropy stays null until
            // initEntropy runs. It also clears the static entropy for every holder of the
            // instance.
            additionalEntropy.Clear();
            additionalEntropy.Dispose();
        }

        /// <summary>
        /// Used to encrypt data using DPAPI
        /// </summary>
        /// <param name="dataToBeEncrypted"></param>
        /// <returns></returns>
        public byte[] encryptData(byte[] dataToBeEncrypted)
        {

            lock (_locker)
            {
                byte[] result;
                // Catches anything the helper lets through, so callers see only a result or null
                // and never an exception.
                try
                {
                    result = encryptDataUsingDPAPI(dataToBeEncrypted, null);
                }
                catch
                {
                    result = null;
                }
                return result;
            }
        }
        /// <summary>
        /// Used to decrypt Data using DPAPI
        /// </summary>
        /// <param name="dataToBeDecrypted"></param>
        /// <returns></returns>
        public byte[] decryptData(byte[] dataToBeDecrypted)
        {
            lock (_locker)
            {
                byte[] result;
                try
                {
                    result = decryptDataUsingDPAPI(dataToBeDecrypted, null);
                }
                catch
                {
                    result = null;
                }
                return result;
            }
        }

        private byte[] encryptDataUsingDPAPI(byte[] data, SecureString appEntropy)
        {
            // A null or zero-length input returns null without calling DPAPI.
            if (data == null || data.Length <= 0)
                return null;
            IntPtr bstr = IntPtr.Zero;
            try
            {
                if (appEntropy != null)
                {
                    // The SecureString is copied to an unmanaged BSTR and then to a managed string
                    // to get UTF-8 bytes. The decrypt side does the same, so both derive identical
                    // entropy bytes.
                    bstr = Marshal.SecureStringToBSTR(appEntropy);
                    string str = Marshal.PtrToStringBSTR(bstr);
                    return ProtectedData.Protect(data, Encoding.UTF8.GetBytes(str), DataProtectionScope.LocalMachine);
                }
                else
                {
                    // LocalMachine scope ties the blob to this machine, not to a user account, so
                    // any process on the machine can unprotect it.
                    return ProtectedData.Protect(data, null, DataProtectionScope.LocalMachine);
                }
            }
            catch
            {
                return null;
            }
            finally
            {
                // Zeroes the unmanaged BSTR copy before freeing it.
                if (bstr != IntPtr.Zero)
                    Marshal.ZeroFreeBSTR(bstr);
            }
        }

        private byte[] decryptDataUsingDPAPI(byte[] data, SecureString appEntropy)
        {
            // There is no empty-input check here, unlike the encrypt helper; a null array makes
            // Unprotect throw, and the catch below turns that into null.
            IntPtr bstr = IntPtr.Zero;
            try
            {
                if (appEntropy != null)
                {
                    bstr = Marshal.SecureStringToBSTR(appEntropy);
                    string str = Marshal.PtrToStringBSTR(bstr);
                    return ProtectedData.Unprotect(data, Encoding.UTF8.GetBytes(str), DataProtectionScope.LocalMachine);
                }
                else
                {
                    return ProtectedData.Unprotect(data, null, DataProtectionScope.LocalMachine);
                }
            }
            catch
            {
                return null;
            }
            finally
            {
                if (bstr != IntPtr.Zero)
                    Marshal.ZeroFreeBSTR(bstr);
            }
        }
        /// <summary>
        /// Initializes the entropy from stored data or, when there is none or it cannot be unprotected, creates and stores a new one.
        /// </summary>
        /// <param name="data01"></param>
        private void initEntropy(byte[] data01)
        {
            byte[] storedEntropy;
            // Restore path. data01 must be entropy protected with null entropy. If it is null,
            // empty or fails to unprotect, a new entropy is generated instead.
            if (data01 != null && data01.Length > 0 && (storedEntropy = decryptDataUsingDPAPI(data01, null)) != null)
            {
                additionalEntropy = buildSecureString(storedEntropy);
                // buildSecureString has already zeroed this same array.
                Array.Clear(storedEntropy, 0, storedEntropy.Length);
                storedEntropy = null;
            }
            else
            {
                additionalEntropy = new SecureString();
                char[] entropyPrefix = new Char[] { 'P', 'L', 'A', 'C', 'E', 'H', 'O', 'L', 'D', 'E', 'R' };
                char[] randomValue = genRandomValue();

                char[] entropy = new char[entropyPrefix.Length + randomValue.Length];
                // BlockCopy counts bytes, not chars, so lengths are scaled by sizeof(char) = 2.
                // For example, an 11-char prefix fills bytes 0–21 and the suffix starts at byte
                // 22.
                Buffer.BlockCopy(entropyPrefix, 0, entropy, 0, entropyPrefix.Length * sizeof(char));
                Buffer.BlockCopy(randomValue, 0, entropy, entropyPrefix.Length * sizeof(char), randomValue.Length * sizeof(char));
                foreach (char chValue in entropy)
                {
                    additionalEntropy.AppendChar(chValue);
                }

                // Protected with null entropy, matching what the restore branch passes when
                // unprotecting data01.
                byte[] protectedEntropy = encryptDataUsingDPAPI(Encoding.UTF8.GetBytes(entropy), null);
                Settings.DATA01 = protectedEntropy;

                Array.Clear(randomValue, 0, randomValue.Length);
                randomValue = null;
                Array.Clear(entropyPrefix, 0, entropyPrefix.Length);
                entropyPrefix = null;
                Array.Clear(entropy, 0, entropy.Length);
                entropy = null;
                Array.Clear(protectedEntropy, 0, protectedEntropy.Length);
                protectedEntropy = null;
            }
        }
        /// <summary>
        /// Helper function to generate entropy
        /// </summary>
        /// <returns></returns>
        private char[] genRandomValue()
        {
            char[] randomValue = null;
            try
            {
                // Opened read-only under HKLM. Any failure, including a missing or non-string
                // value, drops to the catch's time-based fallback.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography", false))
                {
                    if (key != null)
                    {
                        // The UTF-8 encode here and the decode below round-trip, so randomValue
                        // holds the MachineGuid characters unchanged.
                        byte[] guidBytes = Encoding.UTF8.GetBytes((string)key.GetValue("MachineGuid"));

                        if (guidBytes != null || guidBytes.Length > 0)
                        {
                            randomValue = Encoding.UTF8.GetString(guidBytes).ToCharArray();
                        }
                    }
                    else//key == null
                    {
                        // Fallback is the current local time formatted with the current culture,
                        // so a new value arises each time this branch runs.
                        randomValue = DateTime.Now.ToString().ToCharArray();
                    }
                }
            }
            catch
            {
                randomValue = DateTime.Now.ToString().ToCharArray();
            }

            return randomValue;
        }

        /// <summary>
        /// Also zeroes the caller's array, so the input bytes are unusable after the call.
        /// </summary>
        private SecureString buildSecureString(byte[] entropy)
        {
            char[] chars = Encoding.UTF8.GetString(entropy).ToCharArray();
            SecureString str = new SecureString();
            foreach (char chValue in chars)
            {
                str.AppendChar(chValue);
            }
            Array.Clear(entropy, 0, entropy.Length);
            Array.Clear(chars, 0, chars.Length);
            chars = null;
            entropy = null;
            return str;
        }

        /// <summary>
        /// Performs upgrade of data from AES encryption
        /// to DPAPI encryption
        /// </summary>
        /// <param name="dataToBeUpgraded"></param>
        /// <returns></returns>
        public byte[] upgradeData(byte[] dataToBeUpgraded)
        {
            // Decrypt is not wrapped in a try, so bad padding or a wrong-length input throws here
            // rather than returning null.
            return encryptData(Decrypt(dataToBeUpgraded));
        }

        private byte[] Key()
        {
            // PadRight only lengthens and never truncates, so the key is the Encoding.Default
            // bytes of m_AESKey filled with '0' up to at least 16 characters.
            return Encoding.Default.GetBytes(m_AESKey.PadRight(16, '0'));
        }

        private byte[] Vector()
        {
            // Returns the same bytes as Key, so the IV equals the key.
            return Encoding.Default.GetBytes(m_AESKey.PadRight(16, '0'));
        }

        private byte[] Encrypt(byte[] data)
        {
            using (AesCryptoServiceProvider aes = new AesCryptoServiceProvider())
            using (ICryptoTransform encryptor = aes.CreateEncryptor(Key(), Vector()))
            using (MemoryStream ms = new MemoryStream())
            {
                using (CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                {
                    cs.Write(data, 0, data.Length);
                    // Writes the final padded block; without it ms.ToArray would miss the last
                    // block.
                    cs.FlushFinalBlock();
                    return ms.ToArray();
                }
            }
        }

        private byte[] Decrypt(byte[] encrypted)
        {
            using (AesCryptoServiceProvider aes = new AesCryptoServiceProvider())
            using (ICryptoTransform decryptor = aes.CreateDecryptor(Key(), Vector()))
            using (MemoryStream ms = new MemoryStream(encrypted))
            {
                using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                {
                    // With block padding, plaintext is never longer than ciphertext, so a buffer
                    // of encrypted.Length suffices. For example, a 32-byte ciphertext of 20 bytes
                    // of data reads i = 20 and is trimmed to 20.
                    byte[] decrypted = new byte[encrypted.Length];
                    int i = 0, n;
                    // Loops because one Read may return fewer bytes than asked; 0 marks the end of
                    // the stream.
                    while ((n = cs.Read(decrypted, i, decrypted.Length - i)) > 0)
                        i += n;
                    if (i < decrypted.Length)
                    {
                        byte[] unpadded = new byte[i];
                        Buffer.BlockCopy(decrypted, 0, unpadded, 0, i);
                        return unpadded;
                    }
                    return decrypted;
                }
            }
        }

        public String GetEncryptedString(String valueToEncrypt)
        {
            String returnValue = string.Empty;

            // Null or empty input returns an empty string without calling DPAPI.
            if (!string.IsNullOrEmpty(valueToEncrypt))
            {
                byte[] dataToEncrypt = Encoding.UTF8.GetBytes(valueToEncrypt);

                byte[] encryptedValue = this.encryptData(dataToEncrypt);
                returnValue = Convert.ToBase64String(encryptedValue, 0, encryptedValue.Length);
            }
            return returnValue;
        }

        public String GetDecryptedString(String valueToDecrypt)
        {
            String returnValue = string.Empty;

            if (!string.IsNullOrEmpty(valueToDecrypt))
            {
                // Invalid Base64 throws FormatException here, because this call is outside the try
                // in decryptData.
                Byte[] dataToDecrypt = Convert.FromBase64String(valueToDecrypt);

                Byte[] decryptedValue = this.decryptData(dataToDecrypt);

                // A DPAPI failure yields null, unlike the empty string returned for empty input.
                returnValue = decryptedValue == null ? null : Encoding.UTF8.GetString(decryptedValue);
            }
            return returnValue;
        }
    }
}
