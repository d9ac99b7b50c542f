/*
 * Encrypts and decrypts strings with Rijndael in CBC mode. The key comes from the password and
 * salt through PasswordDeriveBytes, and the initial vector is the ASCII bytes of a string. Encrypt
 * UTF-8 encodes the text, pushes it through a CryptoStream into memory and returns Base64. Decrypt
 * reverses each step. A round trip only works when both calls get the same password, salt, hash
 * algorithm, iteration count, initial vector and key size.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Mivolix.Encryption
{
	/// <summary>
	/// Provides Encrypt and Decrypt methods for AES encryption/decryption.
	/// </summary>
	public static class AESEncryption
	{
		public static string Encrypt(string PlainText, string Password, string Salt = "SALT_PLACEHOLDER", string HashAlgorithm = "SHA1", int PasswordIterations = 2, string InitialVector = "IV_PLACEHOLDER16", int KeySize = 256)
		{
			// Null or empty input returns "" without touching the cipher, so an empty string
			// survives a round trip through Decrypt unchanged.
			if (string.IsNullOrEmpty(PlainText))
				return "";

			// Rijndael's default block size is 128 bits, so the ASCII initial vector must come to
			// exactly 16 bytes or CreateEncryptor throws.
			byte[] initialVectorBytes = Encoding.ASCII.GetBytes(InitialVector);
			byte[] saltValueBytes = Encoding.ASCII.GetBytes(Salt);
			byte[] plainTextBytes = Encoding.UTF8.GetBytes(PlainText);
			PasswordDeriveBytes password = new PasswordDeriveBytes(Password, saltValueBytes, HashAlgorithm, PasswordIterations);
			// KeySize is in bits and PasswordDeriveBytes wants bytes: the default 256 asks for 32
			// bytes.
			byte[] keyBytes = password.GetBytes(KeySize / 8);
			RijndaelManaged symmetricKey = new RijndaelManaged() { Mode = CipherMode.CBC };
			byte[] cipherTextBytes = null;

			using (ICryptoTransform encryptor = symmetricKey.CreateEncryptor(keyBytes, initialVectorBytes))
			{
				using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream())
				{
					using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
					{
						cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
						// FlushFinalBlock pads and writes the last block; without it the tail of
						// the text would be missing from memoryStream. A 5-byte text becomes 16
						// cipher bytes, which is 24 Base64 characters.
						cryptoStream.FlushFinalBlock();

						cipherTextBytes = memoryStream.ToArray();

						memoryStream.Close();
						cryptoStream.Close();
					}
				}
			}

			// Clear releases the key material held by the cipher object.
			symmetricKey.Clear();

			return Convert.ToBase64String(cipherTextBytes);
		}

		public static string Decrypt(string CipherText, string Password, string Salt = "SALT_PLACEHOLDER", string HashAlgorithm = "SHA1", int PasswordIterations = 2, string InitialVector = "IV_PLACEHOLDER16", int KeySize = 256)
		{
			if (string.IsNullOrEmpty(CipherText))
				return "";

			byte[] initialVectorBytes = Encoding.ASCII.GetBytes(InitialVector);
			byte[] saltValueBytes = Encoding.ASCII.GetBytes(Salt);
			// Invalid Base64 throws FormatException here, and it is not caught.
			byte[] cipherTextBytes = Convert.FromBase64String(CipherText);
			PasswordDeriveBytes password = new PasswordDeriveBytes(Password, saltValueBytes, HashAlgorithm, PasswordIterations);
			byte[] keyBytes = password.GetBytes(KeySize / 8);
			RijndaelManaged symmetricKey = new RijndaelManaged() { Mode = CipherMode.CBC };
			// Padded plaintext is never longer than the ciphertext, so this buffer is large
			// enough; byteCount later trims it.
			byte[] plainTextBytes = new byte[cipherTextBytes.Length];
			int byteCount = 0;

			using (ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, initialVectorBytes))
			{
				using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(cipherTextBytes))
				{
					using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
					{
						int bytesRead;
						// Read can return fewer bytes than asked, so each chunk is appended at
						// offset byteCount until Read returns 0. A wrong password or IV usually
						// surfaces here as an uncaught CryptographicException from bad padding.
						while ((bytesRead = cryptoStream.Read(plainTextBytes, byteCount, plainTextBytes.Length - byteCount)) > 0)
						{
							byteCount += bytesRead;
						}

						memoryStream.Close();
						cryptoStream.Close();
					}
				}
			}

			symmetricKey.Clear();
			// Only the first byteCount bytes are decoded, which drops the unused zero tail of the
			// oversized buffer.
			return Encoding.UTF8.GetString(plainTextBytes, 0, byteCount);
		}
	}
}
