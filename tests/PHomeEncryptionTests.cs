/*
 * Tests PHomeEncryption through its shared instance: storing protected entropy in Settings on
 * first set-up, restoring it later, byte and Base64 string round trips, upgrading legacy AES data,
 * and setting up again after Dispose. Each test gets its instance from getInstance before using
 * it.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Torritix.Services.PHome.Setting;
using Xunit;

namespace Torritix.Services.PHome.Setting.Tests
{
    // PHomeEncryption is a process-wide singleton with static state: its tests stay in this one class.
    public class PHomeEncryptionTests
    {
        private static readonly byte[] Plain = Encoding.UTF8.GetBytes("some setting value");

        [Fact]
        public void FirstSetUpStoresProtectedEntropyAndRaisesChanged()
        {
            // Counts Changed events. The handler is removed in finally, so events raised by later
            // tests are not counted even if getInstance throws.
            int raised = 0;
            ChangedEventHandler handler = (sender, e) => raised++;
            Settings.Changed += handler;
            PHomeEncryption encryption;
            try
            {
                encryption = PHomeEncryption.getInstance(null, null);
            }
            finally
            {
                Settings.Changed -= handler;
            }

            // A count of exactly one means DATA01 was stored once during set-up. The stored value
            // is protected, so it must be decrypted before its prefix can be checked.
            Assert.Equal(1, raised);
            byte[] entropy = encryption.decryptData(Settings.DATA01);
            Assert.StartsWith("PLACEHOLDER", Encoding.UTF8.GetString(entropy));
        }

        [Fact]
        public void LaterSetUpRestoresStoredEntropy()
        {
            // Makes sure Settings.DATA01 holds stored entropy before that value is passed back in.
            PHomeEncryption.getInstance(null, null);

            PHomeEncryption encryption = PHomeEncryption.getInstance(Settings.DATA01, null);

            // The round trip shows that the instance works with the entropy it restored.
            Assert.Equal(Plain, encryption.decryptData(encryption.encryptData(Plain)));

            // Stored entropy that cannot be unprotected (corrupted, or from another machine) is replaced by a new one.
            Settings.DATA01 = Plain;
            encryption = PHomeEncryption.getInstance(Settings.DATA01, null);
            // The replacement entropy is stored in DATA01 again, so decrypting DATA01 gives the
            // placeholder prefix rather than Plain.
            Assert.StartsWith("PLACEHOLDER", Encoding.UTF8.GetString(encryption.decryptData(Settings.DATA01)));
        }

        [Fact]
        public void BytesRoundTrip()
        {
            PHomeEncryption encryption = PHomeEncryption.getInstance(null, null);

            byte[] encrypted = encryption.encryptData(Plain);

            Assert.NotEqual(Plain, encrypted);
            Assert.Equal(Plain, encryption.decryptData(encrypted));
            // Empty input gives null, not an empty array. Plain was never encrypted, so it fails
            // to decrypt and also gives null.
            Assert.Null(encryption.encryptData(new byte[0]));
            Assert.Null(encryption.decryptData(Plain));
        }

        [Fact]
        public void StringsRoundTripThroughBase64()
        {
            PHomeEncryption encryption = PHomeEncryption.getInstance(null, null);

            string encrypted = encryption.GetEncryptedString("some setting value");

            // The string form is Base64 of the byte ciphertext, so decoding it gives input that
            // decryptData accepts.
            Assert.Equal(Plain, encryption.decryptData(Convert.FromBase64String(encrypted)));
            Assert.Equal("some setting value", encryption.GetDecryptedString(encrypted));
            // Empty strings map to empty strings in both directions.
            Assert.Equal(string.Empty, encryption.GetEncryptedString(string.Empty));
            Assert.Equal(string.Empty, encryption.GetDecryptedString(string.Empty));
        }

        [Fact]
        public void UpgradeTurnsLegacyAesDataIntoDpapiData()
        {
            PHomeEncryption encryption = PHomeEncryption.getInstance(null, null);
            // The same 16 ASCII bytes serve as both the AES-128 key and the IV. upgradeData must
            // use the same pair to recover Plain.
            byte[] keyAndVector = Encoding.ASCII.GetBytes("KEY_PLACEHOLDER".PadRight(16, '0'));
            byte[] legacy;
            using (Aes aes = new AesCryptoServiceProvider())
            using (ICryptoTransform encryptor = aes.CreateEncryptor(keyAndVector, keyAndVector))
            {
                // The provider's default PKCS7 padding turns the 18 bytes of Plain into 32 bytes,
                // which is two AES blocks.
                legacy = encryptor.TransformFinalBlock(Plain, 0, Plain.Length);
            }

            // upgradeData turns the AES ciphertext into data that decryptData reads back as Plain.
            byte[] upgraded = encryption.upgradeData(legacy);

            Assert.Equal(Plain, encryption.decryptData(upgraded));
        }

        [Fact]
        public void DisposeThenGetInstanceSetsEntropyUpAgain()
        {
            // Disposing the shared instance makes the next getInstance set the entropy up again,
            // and the round trip below checks that it did.
            PHomeEncryption.getInstance(null, null).Dispose();

            PHomeEncryption encryption = PHomeEncryption.getInstance(null, null);

            Assert.Equal(Plain, encryption.decryptData(encryption.encryptData(Plain)));
        }
    }
}
