using System;
using System.Security.Cryptography;

namespace PasswortHasher
{
    public class CryptoModule
    {
        /// <summary>
        /// Member names are passed as text to HashAlgorithm.Create, so renaming a member changes
        /// which algorithm is looked up.
        /// </summary>
        public enum AlgorithmSize
        {
            SHA256,
            SHa384,
            SHA512
        }    

        private HashAlgorithm hashAlg = null;

        /// <summary>
        /// Initialisiert eine neue Instanz der CryptoModul Algorithmus SHA mit bestimmter Größe.
        /// </summary>
        /// <param name="algorithm">SHA256, SHA384, SHA512</param>
        public CryptoModule(AlgorithmSize algorithm)
        {
            hashAlg = HashAlgorithm.Create(algorithm.ToString());
        }

        /// <summary>
        /// Gibt einen Hash als byte Array zurück.
        /// </summary>
        /// <param name="inData"></param>
        /// <param name="salt"></param>
        /// <param name="iterations"></param>
        /// <returns></returns>
        public byte[] ComputeHash(byte[] inData, byte[] salt, int iterations = 10000)
        {
            // The salt is appended after the data; swapping the order would produce a different
            // hash.
            inData = Concat(inData, salt);
            return ComputeHash(inData, iterations);
        }

        /// <summary>
        /// Gibt ein Hash als byte Array zurück.
        /// </summary>
        /// <param name="inData"></param>
        /// <param name="iterations"></param>
        /// <returns></returns>
        public byte[] ComputeHash(byte[] inData, int iterations = 10000)
        {
            // The first round hashes the input and the loop adds iterations - 1 more. With 10000
            // that is 10000 rounds in total, and 0 or 1 both give a single hash.
            byte[] hashedByte = hashAlg.ComputeHash(inData);
            for (int i = 1; i < iterations; i++)
            {
                hashedByte = hashAlg.ComputeHash(hashedByte);
            }
            return hashedByte;
        }

        /// <summary>
        /// Gibt einen Hash als String zurück
        /// </summary>
        /// <param name="inData"></param>
        /// <param name="iterations"></param>
        /// <returns></returns>
        public string ComputeHashAsString(byte[] inData, int iterations = 10000)
        {
            // BitConverter gives "AB-CD-..." and dropping the dashes leaves uppercase hex, e.g. 64
            // characters for the 32-byte SHA256 result.
            return BitConverter.ToString(ComputeHash(inData, iterations)).Replace("-", "");
        }

        /// <summary>
        /// Gibt einen Hash als String zurück.
        /// </summary>
        /// <param name="inData"></param>
        /// <param name="salt"></param>
        /// <param name="iterations"></param>
        /// <returns></returns>
        public string ComputeHashAsString(byte[] inData, byte[] salt, int iterations = 10000)
        {
            return BitConverter.ToString(ComputeHash(inData, salt, iterations)).Replace("-", "");
        }

        /// <summary>
        /// Methode zum Verbinden von 2 Byte Array.
        /// </summary>
        /// <param name="array1"></param>
        /// <param name="array2"></param>
        /// <returns></returns>
        public byte[] Concat(byte[] array1, byte[] array2)
        {
            // The length is the sum of both inputs, e.g. 3 and 8 bytes give 11 with array2
            // starting at index 3. A null argument throws here.
            byte[] concatArray = new byte[array1.Length + array2.Length];

            for (int i = 0; i < array1.Length; i++)
            {
                concatArray[i] = array1[i];
            }
            for (int i = 0; i < array2.Length; i++)
            {
                concatArray[array1.Length + i] = array2[i];
            }

            return concatArray;
        }

    }
}
