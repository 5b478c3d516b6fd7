using Microsoft.Win32;
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;

namespace Torritix.Services.PHome.Setting
{
    public class PHomeEncryption : IDisposable
    {
        //Instance definition
        static readonly PHomeEncryption PHomeEncDecProcessor = new PHomeEncryption();
        private static SecureString additionalEntropy = null;
        private static readonly Object _locker = new Object();
        //for aes
        private static readonly string m_AESKey = "KEY_PLACEHOLDER";

        private PHomeEncryption()
        { }
        /// <summary>
        /// Initialize the entropy with the data provided.
        /// </summary>
        /// <param name="data01"></param>
        /// <returns></returns>
        public static PHomeEncryption getInstance(byte[] data01, byte[] data02)
        {
            lock (_locker)
            {
                PHomeEncDecProcessor.initKey1(data01);
            }
            return PHomeEncDecProcessor;
        }
        /// <summary>
        /// Used to clear the secure String and dispose object asap
        /// </summary>
        public void Dispose()
        {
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
            if (data == null || data.Length <= 0)
                return null;
            IntPtr bstr1 = IntPtr.Zero;
            try
            {
                if (appEntropy != null)
                {
                    bstr1 = Marshal.SecureStringToBSTR(appEntropy);
                    string str = Marshal.PtrToStringBSTR(bstr1);
                    return ProtectedData.Protect(data, Encoding.UTF8.GetBytes(str), DataProtectionScope.LocalMachine);
                }
                else
                {
                    return ProtectedData.Protect(data, null, DataProtectionScope.LocalMachine);
                }
            }
            catch
            {
                return null;
            }
            finally
            {
                if (bstr1 != IntPtr.Zero)
                    Marshal.ZeroFreeBSTR(bstr1);
            }
        }

        private byte[] decryptDataUsingDPAPI(byte[] data, SecureString appEntropy)
        {
            IntPtr bstr1 = IntPtr.Zero;
            try
            {
                if (appEntropy != null)
                {
                    bstr1 = Marshal.SecureStringToBSTR(appEntropy);
                    string str = Marshal.PtrToStringBSTR(bstr1);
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
                if (bstr1 != IntPtr.Zero)
                    Marshal.ZeroFreeBSTR(bstr1);
            }
        }
        /// <summary>
        /// Initializes the entropy from stored data or, when there is none or it cannot be unprotected, creates and stores a new one.
        /// </summary>
        /// <param name="data01"></param>
        private void initKey1(byte[] data01)
        {
            byte[] cp_GuidTK;
            if (data01 != null && data01.Length > 0 && (cp_GuidTK = decryptDataUsingDPAPI(data01, null)) != null)
            {
                additionalEntropy = buildSecureString(cp_GuidTK);
                Array.Clear(cp_GuidTK, 0, cp_GuidTK.Length);
                cp_GuidTK = null;
            }
            else
            {
                additionalEntropy = new SecureString();
                char[] constChar = new Char[] { 'P', 'L', 'A', 'C', 'E', 'H', 'O', 'L', 'D', 'E', 'R' };
                char[] cp_RandomValue = genRandomValue();

                char[] cp_entropy = new char[constChar.Length + cp_RandomValue.Length];
                Buffer.BlockCopy(constChar, 0, cp_entropy, 0, (constChar.Length) * 2);
                Buffer.BlockCopy(cp_RandomValue, 0, cp_entropy, constChar.Length * 2, cp_RandomValue.Length * 2);
                foreach (char chValue in cp_entropy)
                {
                    additionalEntropy.AppendChar(chValue);
                }

                byte[] tempEntropy = encryptDataUsingDPAPI(Encoding.UTF8.GetBytes(cp_entropy), null);
                Settings.DATA01 = tempEntropy;

                Array.Clear(cp_RandomValue, 0, cp_RandomValue.Length);
                cp_RandomValue = null;
                Array.Clear(constChar, 0, constChar.Length);
                constChar = null;
                Array.Clear(cp_entropy, 0, cp_entropy.Length);
                cp_entropy = null;
                Array.Clear(tempEntropy, 0, tempEntropy.Length);
                tempEntropy = null;
            }
        }
        /// <summary>
        /// Helper function to generate entropy
        /// </summary>
        /// <returns></returns>
        private char[] genRandomValue()
        {
            char[] genchRandom = null;
            try
            {
                using (RegistryKey Key1 = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography", false))
                {
                    Key1.GetValueNames();
                    if (Key1 != null)
                    {
                        byte[] genbtRandomValue = Encoding.UTF8.GetBytes((string)Key1.GetValue("MachineGuid"));

                        if (genbtRandomValue != null || genbtRandomValue.Length > 0)
                        {
                            genchRandom = Encoding.UTF8.GetString(genbtRandomValue).ToCharArray();
                        }
                    }
                    else//Key1 == null
                    {
                        DateTime dt = DateTime.Now;
                        genchRandom = dt.ToString().ToCharArray();
                    }
                    Key1.Dispose();
                }
            }
            catch
            {
                genchRandom = DateTime.Now.ToString().ToCharArray();
            }

            return genchRandom;
        }

        private SecureString buildSecureString(byte[] entropy)
        {
            char[] copy_Char1 = Encoding.UTF8.GetString(entropy).ToCharArray();
            SecureString str = new SecureString();
            foreach (char chValue in copy_Char1)
            {
                str.AppendChar(chValue);
            }
            Array.Clear(entropy, 0, entropy.Length);
            Array.Clear(copy_Char1, 0, copy_Char1.Length);
            copy_Char1 = null;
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
            byte[] dataToBeDecrypted = Decrypt(dataToBeUpgraded);
            byte[] dataToBeEncrypted = encryptData(dataToBeDecrypted);
            return dataToBeEncrypted;
        }

        private byte[] Key()
        {
            return ASCIIEncoding.Default.GetBytes(m_AESKey.PadRight(16, '0'));
        }

        private byte[] Vector()
        {
            return ASCIIEncoding.Default.GetBytes(m_AESKey.PadRight(16, '0'));
        }

        private byte[] Encrypt(byte[] data)
        {
            using (AesCryptoServiceProvider acsp = new AesCryptoServiceProvider())
            using (ICryptoTransform encryptor = acsp.CreateEncryptor(Key(), Vector()))
            using (MemoryStream ms = new MemoryStream())
            {
                using (CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                {
                    cs.Write(data, 0, data.Length);
                    cs.FlushFinalBlock();
                    byte[] encrypted = ms.ToArray();
                    return encrypted;
                }
            }
        }

        private byte[] Decrypt(byte[] encrypted)
        {
            using (AesCryptoServiceProvider acsp = new AesCryptoServiceProvider())
            using (ICryptoTransform decryptor = acsp.CreateDecryptor(Key(), Vector()))
            using (MemoryStream ms = new MemoryStream(encrypted))
            {
                using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                {
                    int DataLen = encrypted.Length;
                    byte[] decdata = new byte[DataLen];
                    int i = 0, n;
                    while ((n = cs.Read(decdata, i, decdata.Length - i)) > 0)
                        i += n;
                    if (i < DataLen)
                    {
                        byte[] decdataPadding = new byte[i];
                        Buffer.BlockCopy(decdata, 0, decdataPadding, 0, i);
                        return decdataPadding;
                    }
                    return decdata;
                }
            }
        }

        public String GetEncryptedString(String valueToEncrypt)
        {
            String returnValue = string.Empty;

            if (!string.IsNullOrEmpty(valueToEncrypt))
            {
                byte[] encrptData = Encoding.UTF8.GetBytes(valueToEncrypt);

                byte[] encryptedValue = this.encryptData(encrptData);
                returnValue = Convert.ToBase64String(encryptedValue, 0, encryptedValue.Length);
            }
            return returnValue;
        }

        public String GetDecryptedString(String valueToDecrypt)
        {
            String returnValue = string.Empty;

            if (valueToDecrypt != null && !"".Equals(valueToDecrypt))
            {
                Byte[] decrptData = Convert.FromBase64String(valueToDecrypt);

                Byte[] Dacryptedvalue = this.decryptData(decrptData);

                returnValue = Dacryptedvalue == null ? null : Encoding.UTF8.GetString(Dacryptedvalue);
            }
            return returnValue;
        }
    }
}
