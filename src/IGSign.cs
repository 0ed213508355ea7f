/*
 * Checks files or byte arrays against RSA signatures that are looked up by id in a JSON resource.
 * The public key is parsed from the embedded blob on first use and cached. The signature table is
 * loaded on the first lookup, or whenever LoadSigns is called, and kept in signsStore. Both verify
 * methods pass the looked-up signature, or null for an unknown id, to IgCryptography together with
 * the key.
 */
using System.Security.Cryptography;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public static class IgSign
{
	//--------------------------------------------------------------------------------------------
	// Constants

	public const string signsFile = "Data/Signs";

	//--------------------------------------------------------------------------------------------
	// Fields
	static private string base64EncodedPublicKey =
	@"BgIAAACkAABSU0ExAAIAAAEAAQDZjDLl+JY5SrFXScGxtxwQcwomkqNP" +
	@"hyF9GxE1A15h9zhdqAXrEDVmVdvEjaXOzAQWoO+hoZ6lMpQwWbq7zYPB";

	static private RSAParameters rsaPublicKeyStore;
	static private RSAParameters rsaPublicKey
	{
		get
		{
			// A null Modulus means the struct still holds its default value, so the blob is parsed
			// only on first access.
			if (rsaPublicKeyStore.Modulus == null)
			{
				rsaPublicKeyStore = IgCryptography.RSAParametersFromPublicKeyBlob(base64EncodedPublicKey);
			}
			return rsaPublicKeyStore;
		}
	}


	//--------------------------------------------------------------------------------------------
	// Internal values
	static private Dictionary<string, string> signsStore;

	static private string GetSign(string id)
	{
		if (signsStore == null)
		{
			LoadSigns();
		}

		string res;
		// An unknown id yields null, which is passed on to IgCryptography unchanged.
		return signsStore.TryGetValue(id, out res) ? res : null;
	}

	static public void LoadSigns()
	{
		// The store is replaced on each call. A missing resource or non-object JSON leaves it
		// empty but non-null, so GetSign does not try to load it again.
		signsStore = new Dictionary<string, string>();

		TextAsset resource = Resources.Load(signsFile) as TextAsset;
		if (resource == null)
		{
			return; // no signs in resource
		}

		Hashtable parsedData = MiniJSON.jsonDecode(resource.text) as Hashtable;
		if (parsedData == null)  // not а table
		{
			return;
		}

		// Entries whose key or value is not a string are skipped.
		foreach (var key in parsedData.Keys)
		{
			var k = key as string;
			if (k == null)  // not a string
			{
				continue;
			}

			var sign = parsedData[key] as string;
			if (sign == null)
			{
				continue;
			}

			signsStore[k] = sign;
		}
	}

	static public bool VerifyFileSign(string path, string signature)
	{
		return IgCryptography.VerifyFileSign(path, GetSign(signature), rsaPublicKey);
	}
	static public bool VerifyDataSign(byte[] data, string signature)
	{
		return IgCryptography.VerifyDataSign(data, GetSign(signature), rsaPublicKey);
	}
}
