using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BRADEDEX.Utils.FileHasher
{
	/// <summary>
	/// Hashes files to compare them with the MD5 sums of the release server and the firmware package.
	/// </summary>
	public class FileHasher
	{
		/// <summary>
		/// Returns the MD5 of the file as a lower case hex string.
		/// </summary>
		public static string GetMD5Hash(string fileName)
		{
			using (MD5 md5 = MD5.Create())
			using (FileStream fs = File.OpenRead(fileName))
			{
				StringBuilder sb = new StringBuilder();
				foreach (byte b in md5.ComputeHash(fs))
				{
					sb.Append(b.ToString("x2"));
				}
				return sb.ToString();
			}
		}
	}
}
