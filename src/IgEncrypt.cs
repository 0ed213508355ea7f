using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Encryption of the saved data: AES with a key made from a string. Saved text is the prefix and
/// Base64 of the cipher bytes. The local key is bound to this machine, so blobs taken elsewhere
/// (the cloud copy) carry it wrapped with the cloud key.
/// </summary>
public static class IgEncrypt
{
	const string prefix = "IGENC:";

	/// <summary>
	/// The local key, from this machine and user.
	/// </summary>
	public static string encryptionKey
	{
		get { return Environment.MachineName + "/" + Environment.UserName; }
	}

	/// <summary>
	/// A 256-bit AES key from the string.
	/// </summary>
	public static byte[] MakeKeyArray(string key)
	{
		using (SHA256 sha = SHA256.Create())
			return sha.ComputeHash(Encoding.UTF8.GetBytes(key));
	}

	public static bool IsEncrypted(string data)
	{
		return data != null && data.StartsWith(prefix, StringComparison.Ordinal);
	}

	public static string RemovePrefix(string data)
	{
		return IsEncrypted(data) ? data.Substring(prefix.Length) : data;
	}

	/// <summary>
	/// Encrypts with the local key and marks the text with the prefix.
	/// </summary>
	public static string EncryptWithPrefix(byte[] data)
	{
		return prefix + Convert.ToBase64String(Encrypt(data));
	}

	/// <summary>
	/// The bytes of saved text: decrypted if it has the prefix, else plain Base64 (isBinary) or,
	/// when it is no Base64, the text itself.
	/// </summary>
	public static byte[] DecryptIfNeed(string data, out bool isBinary)
	{
		isBinary = true;
		if (IsEncrypted(data))
			return Decrypt(RemovePrefix(data), MakeKeyArray(encryptionKey));
		try
		{
			return Convert.FromBase64String(data);
		}
		catch (FormatException)
		{
			isBinary = false;
			return Encoding.UTF8.GetBytes(data);
		}
	}

	/// <summary>
	/// Encrypts with the local key.
	/// </summary>
	public static byte[] Encrypt(byte[] data)
	{
		return EncryptBytes(data, MakeKeyArray(encryptionKey), null);
	}

	/// <summary>
	/// Decrypts Base64 cipher text with the key.
	/// </summary>
	public static byte[] Decrypt(string data, byte[] key)
	{
		return DecryptBytes(Convert.FromBase64String(data), key, null);
	}

	static Aes MakeAes(byte[] key, byte[] iv)
	{
		Aes aes = Aes.Create();
		aes.Key = key;
		// Without an iv the zero one is used, both ways.
		aes.IV = iv ?? new byte[aes.BlockSize / 8];
		return aes;
	}

	public static byte[] EncryptBytes(byte[] data, byte[] key, byte[] iv)
	{
		using (Aes aes = MakeAes(key, iv))
		using (ICryptoTransform t = aes.CreateEncryptor())
			return t.TransformFinalBlock(data, 0, data.Length);
	}

	/// <summary>
	/// Throws CryptographicException when the key is not the one the data was encrypted with.
	/// </summary>
	public static byte[] DecryptBytes(byte[] data, byte[] key, byte[] iv)
	{
		using (Aes aes = MakeAes(key, iv))
		using (ICryptoTransform t = aes.CreateDecryptor())
			return t.TransformFinalBlock(data, 0, data.Length);
	}

	/// <summary>
	/// A light scramble: each byte is mixed with the one before it.
	/// </summary>
	public static byte[] SimpleCrypt(byte[] data)
	{
		byte[] result = new byte[data.Length];
		byte prev = 0xA5;
		for (int i = 0; i < data.Length; i++)
		{
			result[i] = (byte)(data[i] ^ prev ^ (byte)i);
			prev = result[i];
		}
		return result;
	}

	public static byte[] SimpleDecrypt(byte[] data)
	{
		byte[] result = new byte[data.Length];
		byte prev = 0xA5;
		for (int i = 0; i < data.Length; i++)
		{
			result[i] = (byte)(data[i] ^ prev ^ (byte)i);
			prev = data[i];
		}
		return result;
	}

	/// <summary>
	/// LevelSerializer.storeLevel: the saved game, encrypted with the local key.
	/// </summary>
	public static string EncryptedLevelStore(string level)
	{
		if (level == null)
			return null;
		return EncryptWithPrefix(Encoding.UTF8.GetBytes(level));
	}

	/// <summary>
	/// LevelSerializer.restoreLevel: a saved game made by EncryptedLevelStore; text without the
	/// prefix is taken as it is.
	/// </summary>
	public static string EncryptedLevelRestore(string data)
	{
		return EncryptedLevelRestore(data, MakeKeyArray(encryptionKey));
	}

	public static string EncryptedLevelRestore(string data, byte[] key)
	{
		if (!IsEncrypted(data))
			return data;
		return Encoding.UTF8.GetString(Decrypt(RemovePrefix(data), key));
	}
}
