using System;
using System.IO;
using System.Security.Cryptography;

/// <summary>
/// RSA signature checks (PKCS#1 v1.5 over SHA-1) against a public key in the Windows
/// PUBLICKEYBLOB form.
/// </summary>
public static class IgCryptography
{
	/// <summary>
	/// Reads the blob: an 8-byte header, "RSA1", the bit length, the public exponent, then the
	/// modulus, little-endian.
	/// </summary>
	public static RSAParameters RSAParametersFromPublicKeyBlob(string base64)
	{
		byte[] blob = Convert.FromBase64String(base64);
		int bitLength = BitConverter.ToInt32(blob, 12);
		byte[] exponent = BitConverter.GetBytes(BitConverter.ToUInt32(blob, 16));
		Array.Reverse(exponent);
		int start = 0;
		while (start < exponent.Length - 1 && exponent[start] == 0)
			start++;

		byte[] modulus = new byte[bitLength / 8];
		Array.Copy(blob, 20, modulus, 0, modulus.Length);
		Array.Reverse(modulus);

		RSAParameters p = new RSAParameters();
		p.Modulus = modulus;
		p.Exponent = new byte[exponent.Length - start];
		Array.Copy(exponent, start, p.Exponent, 0, p.Exponent.Length);
		return p;
	}

	/// <summary>
	/// False without a signature (Base64) or when it does not match the data.
	/// </summary>
	public static bool VerifyDataSign(byte[] data, string sign, RSAParameters key)
	{
		if (data == null || string.IsNullOrEmpty(sign))
			return false;
		using (RSA rsa = RSA.Create())
		{
			rsa.ImportParameters(key);
			return rsa.VerifyData(data, Convert.FromBase64String(sign), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
		}
	}

	public static bool VerifyFileSign(string path, string sign, RSAParameters key)
	{
		// A file that isn't there has no valid signature.
		return File.Exists(path) && VerifyDataSign(File.ReadAllBytes(path), sign, key);
	}
}
