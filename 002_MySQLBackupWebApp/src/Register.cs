/*
 * Encrypts and decrypts short ASCII strings with DES, using a fixed key and IV, and passes the
 * ciphertext around as Base64. EncryptIt and DecryptIt must use identical key and IV bytes for a
 * round trip to return the original text.
 */
using System;
using System.Data;
using System.IO;
using System.Security.Cryptography;

namespace MySQLBackupWebApp
{
                public class Register 
  { 
  /// <summary>
  /// Characters outside ASCII become '?' before encryption, so they do not survive a round trip.
  /// Any exception yields null rather than being thrown.
  /// </summary>
  public static string EncryptIt(string encryptData)
    {
    try
        {
byte[] keytobytes     = System.Text.Encoding.ASCII.GetBytes(encryptData);
byte[] keyByte = System.Text.Encoding.ASCII.GetBytes("KEY_PLACEHOLDER");
byte[] ivByte  = System.Text.Encoding.ASCII.GetBytes("IV_PLACEHOLDER");
MemoryStream ms = new MemoryStream(1024);
DESCryptoServiceProvider des = new DESCryptoServiceProvider();
CryptoStream encStream = new CryptoStream(ms, des.CreateEncryptor(keyByte, ivByte), CryptoStreamMode.Write);

//write the bytes into the crypto stream so that they are encrypted bytes
encStream.Write(keytobytes, 0, keytobytes.Length);
encStream.FlushFinalBlock();
// After FlushFinalBlock, the stream position equals the ciphertext length, padded to 8-byte DES
// blocks. For example, a 5-character input gives 8 bytes, which Base64 turns into 12 characters.
byte[] outputBytes =new byte[(int)ms.Position];

//read back the encrypted bytes from the memory stream
ms.Position=0;
ms.Read(outputBytes, 0, outputBytes.Length);

encStream.Close();
ms.Dispose();

//Return the encrypted bytes as a string
return Convert.ToBase64String(outputBytes);
}

catch(Exception)
{
return null;
}
}

            /// <summary>
            /// Unlike EncryptIt, this method lets failures reach the caller, for example input that
            /// is not valid Base64.
            /// </summary>
            public static string DecryptIt(string toDecrypt)
        {
           string decrpt = string.Empty;
            
			byte[] inputBytes = Convert.FromBase64String(toDecrypt);
			byte[] keyByte = System.Text.Encoding.ASCII.GetBytes("KEY_PLACEHOLDER");
			byte[] ivByte = System.Text.Encoding.ASCII.GetBytes("IV_PLACEHOLDER");

			MemoryStream ms = new MemoryStream(inputBytes.Length);

			ICryptoTransform transform = new DESCryptoServiceProvider().CreateDecryptor(keyByte, ivByte);
			CryptoStream decStream = new CryptoStream(ms,transform, CryptoStreamMode.Read);

			ms.Write(inputBytes, 0, inputBytes.Length);
			ms.Position = 0;
			decrpt = new StreamReader(decStream).ReadToEnd();
			decStream.Close();
			ms.Dispose();
            return decrpt;
        }
   }
}
