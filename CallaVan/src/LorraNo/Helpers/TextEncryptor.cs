using System;
using System.Security.Cryptography;
using System.IO;

namespace LorraNo.Helpers
{

	/// <summary>
	/// This class provides functions for encrypting and decrypting text.
	/// You can change encryption keys by modifying SALT_VALUE, PASS_PHRASE, PASSWORD_ITERATION, and INIT_VECTOR.
	/// </summary>
	public class TextEncryptor
	{
		private const string SALT_VALUE = "<SALT_VALUE>";
		private const string PASS_PHRASE = "<PASS_PHRASE>";
		private const int PASSWORD_ITERATION = 2;
		private const string INIT_VECTOR = "<INIT-VECTOR-16>";
		private const int KEY_SIZE = 256;

   
		/// <summary>
		/// Takes the given text, converts it to bytes and encrypts it using 
		/// the pass phrase, salt value, init vector, and key size in the rijndael algorithm.
		/// </summary>
		/// <param name="plainText">Text to encrypt.</param>
		/// <returns>Encrypted, base 64 encoded value of <paramref name="plainText"/>. </returns>
		public static string encrypt(string plainText)
		{
			// bail out if there is no value
			if (plainText.Length == 0) 
			{
				return plainText;
			}

			// convert all of our parameters to byte arrays

			byte[] initVectorBytes = System.Text.Encoding.ASCII.GetBytes(INIT_VECTOR);
			byte[] saltValueBytes = System.Text.Encoding.ASCII.GetBytes(SALT_VALUE);
			byte[] plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);

			// first, we'll need to derive our crypto secure key using the pass phrase,
			// the salt value, and the iteration count using the PasswordDeriveBytes class
			PasswordDeriveBytes password = new PasswordDeriveBytes(PASS_PHRASE, 
				saltValueBytes, "MD5",PASSWORD_ITERATION);

			// using our derived key, we can now create our secure key bytes, using 32 bytes (256 bits) to match our 
			// keysize (divide by 8 because GetBytes wants bytes, not bits)
			byte[] keyBytes = password.GetBytes(KEY_SIZE/8);

			// now that we have our key bytes, we can initialize an instance of RijndaelManaged - we'll use
			// this to encrypt our data; also we need to manually set the mode explicitly as by default
			// it's set to CBC (cipher-block chaining), that way we aren't dependent on whatever the default
			// ever is in the future - we wouldn't want to encrypt with one mode and try to decrypt with
			// another just because the default changed!
			RijndaelManaged symmetricKey = new RijndaelManaged();
			symmetricKey.Mode = CipherMode.CBC;

			// setup our encryptor using our secure key bytes and init vector bytes
			ICryptoTransform encryptor = symmetricKey.CreateEncryptor(keyBytes, initVectorBytes);

			// now it's time to encrypt our message, we don't need to use .NET's CryptoStream, but it can be
			// cleaner to do it this way - we can just use the stream rather than having to fiddle around with
			// byte arrays ourselves.  
			//
			// first declare our hard working memory stream
			MemoryStream memoryStream = new MemoryStream();

			// chain our memoryStream up to a crypto stream with our encryptor object created previously
			CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);

			// write our plain text to the crypto stream - this performs the actual encryption
			cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);

			// finish the process we've been working on
			cryptoStream.FlushFinalBlock();

			// pull out the result
			byte[] cipherTextBytes = memoryStream.ToArray();

			// close off the streams
			memoryStream.Close();
			cryptoStream.Close();

			// convert our bytes to something friendly - Base64 sounds like a safe bet as good as anything
			string cipherText = Convert.ToBase64String(cipherTextBytes);

			return cipherText;
			

		}
		/// <summary>
		/// Decrypts the given cipher text using the same pass phrase, salt value, init 
		/// vector and key size used to encrypt the value using the Rijndael algorithm.  This 
		/// function expects a Base64 encoded input string.
		/// </summary>
		/// <param name="cipherText">Encrypted and Base64 encoded string to decrypt.</param>
		/// <returns>Key (text value) contained in the encrypted Base64 value.</returns>
		public static string decrypt(string cipherText)
		{
			// bail out if there's nothing there!
			if (cipherText.Length == 0) 
			{
				return cipherText;
			}

			// convert all of our parameters to byte arrays

			byte[] initVectorBytes = System.Text.Encoding.ASCII.GetBytes(INIT_VECTOR);
			byte[] saltValueBytes = System.Text.Encoding.ASCII.GetBytes(SALT_VALUE);
			byte[] cipherTextBytes = Convert.FromBase64String(cipherText);

			// first, we'll need to derive our crypto secure key using the pass phrase,
			// the salt value, and the iteration count using the PasswordDeriveBytes class
			PasswordDeriveBytes password = new PasswordDeriveBytes(PASS_PHRASE, 
				saltValueBytes, "MD5", PASSWORD_ITERATION);

			// using our derive key, we can now create our secure key bytes, using 32 bytes (256 bits) to match our 
			// keysize (divide by 8 because GetBytes wants bytes, not bits)
			byte[] keyBytes = password.GetBytes(KEY_SIZE/8);

			// now that we have our key bytes, we can initialize an instance of RijndaelManaged - we'll use
			// this to decrypt our data; also we need to manually set the mode explicitly as by default
			// it's set to CBC (cipher-block chaining), that way we aren't dependent on whatever the default
			// ever is in the future - we wouldn't want to encrypt with one mode and try to decrypt with
			// another just because the default changed!
			RijndaelManaged symmetricKey = new RijndaelManaged();
			symmetricKey.Mode = CipherMode.CBC;

			// setup our decryptor using our secure key and the init vector bytes
			ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, initVectorBytes);

			// To decrypt our value we will use the MemoryStream class and CryptoStream classes
			// again, this time passing in our decryptor object
			MemoryStream memoryStream = new MemoryStream(cipherTextBytes);
			CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
		
			// finally, declare our byte array that will hold the decrypted data - it should be smaller than
			// or equal to the cipher text length
			byte[] plainTextBytes = new byte[cipherTextBytes.Length];

			// perform the actual decryption by reading on the CryptoStream object until it is drained,
			// as one Read may return only part of the text
			int decryptedByteCount = 0, read;
			while ((read = cryptoStream.Read(plainTextBytes, decryptedByteCount, plainTextBytes.Length - decryptedByteCount)) > 0)
				decryptedByteCount += read;

			// close up our streams
			memoryStream.Close();
			cryptoStream.Close();

			// convert our decrypted bytes into a UTF-8 encoded string
			string plainText = System.Text.Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
			

			// return our key
			return plainText;
		}
	}
}
