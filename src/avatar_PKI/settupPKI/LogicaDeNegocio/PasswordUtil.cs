using System;
using System.Text;
using System.Security.Cryptography;

namespace LogicaDeNegocio
{
    /// <summary>
    /// Passwords are kept as base64 of a SHA-512 hash of the UTF-8 password plus salt, with the
    /// salt appended after the hash.
    /// </summary>
    public class PasswordUtil
    {
        static readonly Random random = new Random();

        public static string GetHash(string plainText, byte[] saltBytes = null)
        {

            //generar el salt
            if (saltBytes == null)
            {
                int minSaltSize = 4;
                int maxSaltSize = 8;
                // Random.Next excludes the upper bound, so the salt is 4 to 7 bytes long.
                saltBytes = new byte[random.Next(minSaltSize, maxSaltSize)];

                //generator para numero random y lo llena de bytes
                var rng = new RNGCryptoServiceProvider();
                rng.GetNonZeroBytes(saltBytes);
            }

            //create a plar text buffer
            byte[] plainArray = UTF8Encoding.UTF8.GetBytes(plainText);

            //create byte array of plain text plus lenght of salt
            byte[] message = new byte[plainArray.Length + saltBytes.Length];

            //copy passwor don buffer
            for (int i = 0; i < plainArray.Length; i++)
            {
                message[i] = plainArray[i];
            }

            //añadir salt bytes to the end of the message
            for (int i = 0; i < saltBytes.Length; i++)
            {
                message[plainArray.Length + i] = saltBytes[i];
            }

            //hash the result
            SHA512Managed hashing512 = new SHA512Managed();
            byte[] hashValue = hashing512.ComputeHash(message);

            //create variable where we store hash value
            byte[] hashSalt = new byte[hashValue.Length + saltBytes.Length];

            //copy the hash value
            for (int i = 0; i < hashValue.Length; i++)
            {
                hashSalt[i] = hashValue[i];
            }

            //and add the salt to the hash
            for (int i = 0; i < saltBytes.Length; i++)
            {
                hashSalt[hashValue.Length + i] = saltBytes[i];
            }

            // A 5-byte salt gives 64 + 5 = 69 bytes, encoded as 92 characters.
            return Convert.ToBase64String(hashSalt);
        }

        public static bool ValidatePass(string pass, string hash)
        {
            // A '+' turned into a space is restored, and trailing '=' padding is added back so the
            // length is a multiple of 4.
            string hashWithoutSpaces = hash.Trim().Replace(" ", "+");
            if (hashWithoutSpaces.Length % 4 > 0)
            {
                hashWithoutSpaces = hashWithoutSpaces.PadRight(
                    hashWithoutSpaces.Length + 4 - hashWithoutSpaces.Length % 4, '=');
            }

            //convert base64 back to byte[]
            byte[] hashWithSaltBytes = Convert.FromBase64String(hashWithoutSpaces);

            //dividimos hash en dos
            //512/8 buscamos los 64 bytes
            int hashSizeInBytes = 512 / 8;
            if (hashWithSaltBytes.Length < hashSizeInBytes)
            {
                return false;
            }

            //allocate array to hold a salt
            byte[] saltBytes = new byte[hashWithSaltBytes.Length - hashSizeInBytes];

            //copy salt from the end of hash to the new array
            for (int i = 0; i < saltBytes.Length; i++)
            {
                // Every byte after the first 64 is salt; exactly 64 bytes gives an empty salt.
                saltBytes[i] = hashWithSaltBytes[hashSizeInBytes + i];
            }

            // A non-null salt, even an empty one, is reused as is, so the same password rebuilds
            // the same string.
            string expectedHashString = GetHash(pass, saltBytes);

            //comparamos hash
            return (hashWithoutSpaces == expectedHashString);

        }
    }
}
