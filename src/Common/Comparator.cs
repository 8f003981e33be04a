using System.Security.Cryptography;

namespace uarm.Common.Tools
{
	public static class Comparator
	{
		/// <summary>
		/// true, если оба хеша содержат одни и те же байты
		/// </summary>
		public static bool CompareHash(byte[] hash1, byte[] hash2)
		{
			return CryptographicOperations.FixedTimeEquals(hash1, hash2);
		}
	}
}
