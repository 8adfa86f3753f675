/*
 * Checks SQLBlobHelperForms.exe, which copies BILD_DATEN values between BILD rows and files in the
 * working folder. Each file is named "table,column,whereColumn,value". Downloads write these files
 * and uploads read them. The constructor seeds 20000 random bytes in row 1, "hallo" in row 2 and
 * NULL in row 3, plus a KAT table to join on. Failures are read from SQLBlobCommandLog.txt, which
 * collects entries across the calls of one test.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Backend.Tests
{
    public class SQLBlobHelperFormsTests : IDisposable
    {
        readonly StandIn standIn = new StandIn();
        readonly byte[] large = new byte[20000];
        readonly byte[] small = Encoding.UTF8.GetBytes("hallo");

        public SQLBlobHelperFormsTests()
        {
            // The fixed seed keeps the large value the same in every run.
            new Random(7).NextBytes(large);
            standIn.Execute("CREATE TABLE BILD (BILD_ID INT, BILD_DATEN IMAGE, KAT_ID INT)");
            standIn.Execute("CREATE TABLE KAT (KAT_ID INT, KAT_NAME NVARCHAR(50))");
            // The binary values go in as parameters @p0 and @p1, and row 3 stays NULL.
            standIn.Execute("INSERT INTO BILD VALUES (1, @p0, 10), (2, @p1, 20), (3, NULL, 30)", large, small);
            standIn.Execute("INSERT INTO KAT VALUES (10, 'a'), (20, 'b'), (30, 'c')");
        }

        public void Dispose() => standIn.Dispose();

        /// <summary>
        /// Arguments are the command, the where column, the IDs separated by ';' and the target.
        /// Table, column and connection are fixed.
        /// </summary>
        void Blob(params string[] arguments) =>
            standIn.Run("SQLBlobHelperForms.exe", arguments[0], "BILD", "BILD_DATEN", arguments[1], arguments[2], arguments[3], standIn.Server, "test", "sa", "x");

        byte[] Stored(int id) => (byte[])standIn.Execute("SELECT BILD_DATEN FROM BILD WHERE BILD_ID = @p0", id);

        string Log() => File.ReadAllText(standIn.PathOf("SQLBlobCommandLog.txt"));

        [Fact]
        public void DownloadsEachIdToItsFile()
        {
            Blob("download", "BILD_ID", "1;2;3", "out");

            Assert.Equal(large, File.ReadAllBytes(standIn.PathOf("out", "BILD,BILD_DATEN,BILD_ID,1")));
            Assert.Equal(small, File.ReadAllBytes(standIn.PathOf("out", "BILD,BILD_DATEN,BILD_ID,2")));
            // Row 3 is NULL and yields no file, so three IDs give two files.
            Assert.Equal(2, Directory.GetFiles(standIn.PathOf("out")).Length);

            Blob("download", "BILD_ID", "2", "named/bild.dat");
            // When the target names a file, the ID is appended to that name: "bild.dat" plus "2".
            Assert.Equal(small, File.ReadAllBytes(standIn.PathOf("named", "bild.dat2")));
        }

        [Fact]
        public void DownloadsAllRowsOrJoinedRowsOrByTheDefaultWhereColumn()
        {
            Blob("download", "BILD_ID", "$GetAll$", "all");
            // The order of GetFiles is not fixed, so the names are sorted ordinally before
            // comparing.
            Assert.Equal(new[] { "BILD,BILD_DATEN,BILD_ID,1", "BILD,BILD_DATEN,BILD_ID,2" }, Directory.GetFiles(standIn.PathOf("all")).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));

            // Two tables joined on the two columns. The file name uses the first table and the
            // first where column.
            standIn.Run("SQLBlobHelperForms.exe", "-download", "BILD;KAT", "BILD_DATEN", "BILD.KAT_ID;KAT.KAT_ID", "20", "join", standIn.Server, "test", "sa", "x");
            Assert.Equal(small, File.ReadAllBytes(standIn.PathOf("join", "BILD,BILD_DATEN,BILD.KAT_ID,20")));

            // A different case and a leading '/' are accepted. The empty where column falls back
            // to BILD_ID, as the file name shows.
            Blob("/Download", "", "1", "default");
            Assert.Equal(large, File.ReadAllBytes(standIn.PathOf("default", "BILD,BILD_DATEN,BILD_ID,1")));
        }

        [Fact]
        public void UploadsEachFileIntoItsRow()
        {
            byte[] first = new byte[12000];
            new Random(8).NextBytes(first);
            Directory.CreateDirectory(standIn.PathOf("in"));
            File.WriteAllBytes(standIn.PathOf("in", "BILD,BILD_DATEN,BILD_ID,1"), first);
            File.WriteAllBytes(standIn.PathOf("in", "BILD,BILD_DATEN,BILD_ID,3"), small);

            // Row 2 is not listed and must keep "hallo". Row 3 goes from NULL to "hallo".
            Blob("upload", "BILD_ID", "1;3", "in");

            Assert.Equal(first, Stored(1));
            Assert.Equal(small, Stored(2));
            Assert.Equal(small, Stored(3));
        }

        [Fact]
        public void LogsWhatFails()
        {
            Blob("holen", "BILD_ID", "1", "out");
            Assert.Contains("'holen' is not a valid command", Log());

            Blob("upload", "BILD_ID", "1", "in");
            // The folder "in" does not exist in this test. The log then holds exactly two
            // CRLF-separated lines, one per failure, and row 1 keeps its value.
            Assert.Equal(2, Log().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Length);
            Assert.Contains("FileNotFoundException in mscorlib.dll", Log());
            Assert.Equal(large, Stored(1));
        }
    }
}
