/*
 * Adds null-tolerant string checks, byte conversions, word capitalization and path helpers. The
 * path helpers accept both slash kinds and produce forward slashes. MakeRelativePath compares
 * components without regard to case.
 */
using System;
using System.Text;
using System.IO;

public static class IgStringExtensions
{
	private static readonly char[] _directorySeparators = new[] { '/', '\\' };
	private static readonly string _directorySeparator = "/";

	public static bool EqualsIgnoreCase(this string a, string b)
	{
		return a.Equals(b, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// True only for a non-null string that has a non-whitespace character; IsBlank returns the
	/// exact opposite.
	/// </summary>
	public static bool IsValuable(this string a)
	{
		if (a == null)
		{
			return false;
		}

		for (int i = 0; i < a.Length; i++)
		{
			if (!char.IsWhiteSpace(a[i]))
			{
				return true;
			}
		}

		return false;
	}

	public static bool IsBlank(this string a)
	{
		if (a == null)
		{
			return true;
		}

		for (int i = 0; i < a.Length; i++)
		{
			if (!char.IsWhiteSpace(a[i]))
			{
				return false;
			}
		}

		return true;
	}

	public static string SafeTrim(this string a)
	{
		return a != null ? a.Trim() : null;
	}

	/// <summary>
	/// Keeps only the low byte of each char. A char up to 255 survives the round trip through
	/// FromBytesArray, while a higher one such as U+0141 becomes 0x41.
	/// </summary>
	public static byte[] ToBytesArray(this string str)
	{
		if (str == null)
		{
			return null;
		}

		var bytes = new byte[str.Length];
		for (int i = 0; i < str.Length; i++)
		{
			bytes[i] = (byte)str[i];
		}

		return bytes;
	}

	public static string FromBytesArray(this byte[] bytes)
	{
		if (bytes == null)
		{
			return null;
		}

		var sb = new StringBuilder(bytes.Length);
		for (int i = 0; i < bytes.Length; i++)
		{
			sb.Append((char)bytes[i]);
		}

		return sb.ToString();
	}

	/// <summary>
	/// A letter after a letter or digit is lowercased and any other letter is uppercased, so "hELLO
	/// wORLD-2nd" becomes "Hello World-2nd". str must not be null.
	/// </summary>
	public static string CapitalizeEachWord(this string str)
	{
		var sb = new StringBuilder(str.Length);
		char prevC = ' ';
		for (int i = 0; i < str.Length; i++)
		{
			char c = str[i];
			if (char.IsLetter(c))
			{
				sb.Append(char.IsLetterOrDigit(prevC) ? char.ToLower(c) : char.ToUpper(c));
			}
			else
			{
				sb.Append(c);
			}

			prevC = c;
		}

		return sb.ToString();
	}

	/// <summary>
	/// Returns path unchanged unless both path and root are rooted. Otherwise the result has one
	/// ".." per root component past the shared prefix, followed by IgUtils.ArraySlice of path's
	/// components from the first differing index. A root of "/" splits to nothing, so "/a/b" comes
	/// back as "a/b".
	/// </summary>
	public static string MakeRelativePath(this string path, string root)
	{
		if (!Path.IsPathRooted(path) || !Path.IsPathRooted(root))
		{
			return path;
		}

		var a = path.Split(_directorySeparators, StringSplitOptions.RemoveEmptyEntries);
		IgUtils.ArrayRemove(ref a, ".");
		var b = root.Split(_directorySeparators, StringSplitOptions.RemoveEmptyEntries);
		IgUtils.ArrayRemove(ref b, ".");

		if (a.Length > 0 && b.Length > 0)
		{
			int i = 0;
			for (int n = a.Length < b.Length ? a.Length : b.Length; i < n; i++)
			{
				if (!a[i].EqualsIgnoreCase(b[i]))
				{
					break;
				}
			}

			var s = IgUtils.ArraySlice(a, i, a.Length - 1);
			a = new string[b.Length - i];
			IgUtils.ArrayFill(ref a, "..");
			IgUtils.ArrayAppend(ref a, s);
		}

		return string.Join(_directorySeparator, a);
	}

	/// <summary>
	/// Trims and collapses runs of either separator into one "/", keeping one leading and one
	/// trailing slash if present, so " \a//b\ " becomes "/a/b/". Null or blank input is returned as
	/// is.
	/// </summary>
	public static string NormalizePath(this string path)
	{
		if (path.IsValuable())
		{
			path = path.Trim();
			var isTrailedDirectorySeparator = Array.IndexOf(_directorySeparators, path[path.Length - 1]) != -1;
			var isLeadingDirectorySeparator = Array.IndexOf(_directorySeparators, path[0]) != -1;
			var components = path.Split(_directorySeparators, StringSplitOptions.RemoveEmptyEntries);
			return (isLeadingDirectorySeparator ? _directorySeparator : string.Empty) +
						 string.Join(_directorySeparator, components) +
						 (isTrailedDirectorySeparator ? _directorySeparator : string.Empty);
		}

		return path;
	}
}
