/*
 * Encrypts the first command-line argument with the entropy held in Settings, then prints the
 * ciphertext and its decryption.
 */
using System;
using Torritix.Services.PHome.Setting;

class Program
{
    static void Main(string[] args)
    {
        PHomeEncryption encryption = PHomeEncryption.getInstance(Settings.DATA01, null);
        string encrypted = encryption.GetEncryptedString(args[0]);
        Console.WriteLine(encrypted);
        Console.WriteLine(encryption.GetDecryptedString(encrypted));
    }
}
