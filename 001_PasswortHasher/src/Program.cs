/*
 * Sets the web password hash of one employee row from the command line. Main checks for six
 * arguments, builds a SQL Server connection from arguments 2 to 5, hashes argument 1 with
 * CryptoModule (SHA256, 10000 rounds, salt appended) and writes the hex string to MA_PASSWORT_WEB
 * of the row whose MA_ID equals argument 0. Outcomes are reported only as console messages.
 */
using System;
using System.Text;
using System.Data.SqlClient;


namespace PasswortHasher
{
    class Program
    {
        static void Main(string[] args)
        {
            // Any other count prints the expected order and ends without opening a connection.
            if(args.Length  != 6)
            {
                System.Console.Out.WriteLine("Es wurden nicht genau 6 Parameter eingegeben. Die Parameter haben dabei folgende Reihenfolge:");
                System.Console.Out.WriteLine("Mitarbeiter-ID, Mitarbeiterpasswort, Servername, Datenbank, Benutzername, Passwort");
                
            }

            else
            {
                SqlConnectionStringBuilder connectionBuilder = new SqlConnectionStringBuilder();
                connectionBuilder.DataSource = args[2];
                connectionBuilder.InitialCatalog = args[3];
                connectionBuilder.UserID = args[4];
                connectionBuilder.Password = args[5];
                System.Data.SqlClient.SqlConnection sqlConnection = new System.Data.SqlClient.SqlConnection
                    (connectionBuilder.ConnectionString);

                // This catch also receives errors from hashing and command setup, so those print
                // the connection message too.
                try
                {
                    //-- Passwort-Hash wird berechnet:
                    sqlConnection.Open();
                    CryptoModule crypto = new CryptoModule(CryptoModule.AlgorithmSize.SHA256);
                    int iterations = 10000;
                    byte[] inputByte = System.Text.Encoding.UTF8.GetBytes(args[1]);
                    // The same salt bytes are appended after the password bytes on every run.
                    byte[] salt = System.Text.Encoding.UTF8.GetBytes("SaltText");
                    // Yields 64 uppercase hex characters: SHA256's 32 bytes as BitConverter pairs
                    // with the dashes removed.
                    string hashedText = crypto.ComputeHashAsString(inputByte, salt, iterations);

                    //-- Passwort-Hash wird eingetragen:
                    string query = "UPDATE MA SET MA_PASSWORT_WEB = @hash WHERE MA_ID = @id";
                    System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(query, sqlConnection);
                    command.Parameters.AddWithValue("@hash", hashedText);
                    command.Parameters.AddWithValue("@id", args[0]);

                    try
                    {
                        int result = command.ExecuteNonQuery();

                        // ExecuteNonQuery returns the affected row count, so zero means no row had
                        // this ID.
                        if (result > 0)
                            System.Console.Out.WriteLine("Passwort-Hash wurde eingetragen");
                        else
                            System.Console.Out.WriteLine("Mitarbeiter-ID existiert nicht");
                    }
                    catch
                    {
                        System.Console.Out.WriteLine("Passwort-Hash konnte nicht eingetragen werden");
                    }
                    finally
                    {
                        // Runs whether the update succeeded or threw.
                        sqlConnection.Close();
                    }
                }
                catch
                {
                    System.Console.Out.WriteLine("Verbindung konnte nicht hergestellt werden");
                }
            }
        }
    }
}
