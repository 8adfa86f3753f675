/*
 * Checks PasswortHasher.exe end to end. The program runs through StandIn against a fresh database
 * "test", and the test reads MA_PASSWORT_WEB back to see what it wrote. CryptoModule is also
 * checked directly. xUnit builds a new instance for each test, so each test gets its own server
 * and folder, and Dispose removes both.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using PasswortHasher;
using Xunit;

namespace Backend.Tests
{
    public class PasswortHasherTests : IDisposable
    {
        readonly StandIn standIn = new StandIn();

        public PasswortHasherTests()
        {
            // Row 1 starts with a NULL hash and row 2 with 'alt', so a test can see that only the
            // targeted row changes.
            standIn.Execute("CREATE TABLE MA (MA_ID INT, MA_PASSWORT_WEB NVARCHAR(200))");
            standIn.Execute("INSERT INTO MA VALUES (1, NULL), (2, 'alt')");
        }

        public void Dispose() => standIn.Dispose();

        /// <summary>
        /// The arguments are employee ID, password, server, database, user and password. Trim drops
        /// the newline the program prints.
        /// </summary>
        string Hasher(params string[] arguments) => standIn.Run("PasswortHasher.exe", arguments).Trim();

        [Fact]
        public void SetsTheHashOfOneEmployee()
        {
            Assert.Equal("Passwort-Hash wurde eingetragen", Hasher("1", "geheim", standIn.Server, "test", "sa", "x"));

            // The expected value is SHA-256 of the UTF-8 password followed by "SaltText", then
            // 9999 more rounds over the previous digest, 10000 in all.
            byte[] hash;
            using (SHA256 sha = SHA256.Create())
            {
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes("geheim" + "SaltText"));
                for (int i = 1; i < 10000; i++)
                    hash = sha.ComputeHash(hash);
            }
            // BitConverter gives uppercase pairs joined by dashes, so the stored form is uppercase
            // hex without separators.
            Assert.Equal(BitConverter.ToString(hash).Replace("-", ""), standIn.Execute("SELECT MA_PASSWORT_WEB FROM MA WHERE MA_ID = 1"));
            Assert.Equal("alt", standIn.Execute("SELECT MA_PASSWORT_WEB FROM MA WHERE MA_ID = 2"));
        }

        [Fact]
        public void ReportsWhatFails()
        {
            // ID 7 is not in MA.
            Assert.Equal("Mitarbeiter-ID existiert nicht", Hasher("7", "geheim", standIn.Server, "test", "sa", "x"));
            // Only five arguments are passed here.
            Assert.StartsWith("Es wurden nicht genau 6 Parameter eingegeben.", Hasher("1", "geheim", standIn.Server, "test", "sa"));
            Assert.Equal("Verbindung konnte nicht hergestellt werden", Hasher("1", "geheim", standIn.Server, "unbekannt", "sa", "x"));
            // An empty file opens as an empty SQLite database with no MA table, so the connection
            // succeeds but the write fails.
            File.WriteAllBytes(standIn.PathOf("leer.db"), new byte[0]);
            Assert.Equal("Passwort-Hash konnte nicht eingetragen werden", Hasher("1", "geheim", standIn.Server, "leer", "sa", "x"));
            // None of the failing calls may have touched row 1.
            Assert.Equal(DBNull.Value, standIn.Execute("SELECT MA_PASSWORT_WEB FROM MA WHERE MA_ID = 1"));
        }

        [Fact]
        public void CryptoModuleHashesWithSaltAndSize()
        {
            var sha256 = new CryptoModule(CryptoModule.AlgorithmSize.SHA256);
            byte[] abc = Encoding.UTF8.GetBytes("abc");
            Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", sha256.ComputeHashAsString(abc, 1));
            // Hashing "ab" with salt "c" over 3 rounds must equal hashing "abc" over 3 rounds, so
            // the salt is appended to the data.
            Assert.Equal(sha256.ComputeHash(abc, 3), sha256.ComputeHash(Encoding.UTF8.GetBytes("ab"), Encoding.UTF8.GetBytes("c"), 3));
            // The string form is the uppercase hex of the byte form.
            Assert.Equal(BitConverter.ToString(sha256.ComputeHash(abc, 2)).Replace("-", ""), sha256.ComputeHashAsString(Encoding.UTF8.GetBytes("a"), Encoding.UTF8.GetBytes("bc"), 2));
            // 384 bits give 48 bytes and 512 bits give 64.
            Assert.Equal(48, new CryptoModule(CryptoModule.AlgorithmSize.SHa384).ComputeHash(abc).Length);
            Assert.Equal(64, new CryptoModule(CryptoModule.AlgorithmSize.SHA512).ComputeHash(abc).Length);
        }
    }
}
