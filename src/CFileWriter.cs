/*
 * Saves and loads text under Application.persistentDataPath, encrypted with AES-CBC under a
 * SHA-256 key taken from a fixed string. A saved file is the IV followed by the ciphertext, and
 * LoadTextEncrypted splits it again at the block size. FileExists checks any path as given.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

/// <summary>
/// Reads and writes the game's files. The encrypted ones lie in the persistent folder under their
/// name, AES-encrypted behind a fresh IV.
/// </summary>
public static class CFileWriter
{
    private static readonly byte[] s_key = SHA256.HashData(Encoding.UTF8.GetBytes("CFileWriter"));

    public static void SaveTextEncrypted(string name, string text)
    {
        using (Aes aes = Aes.Create())
        {
            aes.Key = s_key;
            // EncryptCbc pads with PKCS7 by default, so the ciphertext is the UTF-8 length rounded
            // up to the next 16-byte block: 5 bytes give 16, and 16 bytes give 32.
            byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV);
            byte[] file = new byte[aes.IV.Length + cipher.Length];
            aes.IV.CopyTo(file, 0);
            cipher.CopyTo(file, aes.IV.Length);
            File.WriteAllBytes(EncryptedPath(name), file);
        }
    }

    public static string LoadTextEncrypted(string name)
    {
        byte[] file = File.ReadAllBytes(EncryptedPath(name));
        using (Aes aes = Aes.Create())
        {
            aes.Key = s_key;
            // The AES block is always 128 bits, so the first 16 bytes are the IV that
            // SaveTextEncrypted wrote.
            int ivLength = aes.BlockSize / 8;
            return Encoding.UTF8.GetString(aes.DecryptCbc(file.AsSpan(ivLength), file.AsSpan(0, ivLength)));
        }
    }

    public static bool FileExistsEncrypted(string name)
    {
        return File.Exists(EncryptedPath(name));
    }

    public static bool FileExists(string path)
    {
        return File.Exists(path);
    }

    private static string EncryptedPath(string name)
    {
        return Path.Combine(Application.persistentDataPath, name);
    }
}
