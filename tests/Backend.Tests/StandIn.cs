using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Backend.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in of stubs/ on a free port with a fresh folder that holds the
    /// empty database "test", and runs the programs with mono in that folder, as a user does.
    /// </summary>
    sealed class StandIn : IDisposable
    {
        static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
        readonly Process server;

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "backend-" + Guid.NewGuid().ToString("N"));

        /// <summary>"127.0.0.1,port", as the programs take it.</summary>
        public string Server { get; }

        public StandIn()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllBytes(Path.Combine(Folder, "test.db"), new byte[0]);
            // The stand-in is built beside the tests: <root>/tests/Backend.Tests/bin/<configuration>/net48/
            string configuration = Path.GetFileName(Path.GetDirectoryName(Output.TrimEnd(Path.DirectorySeparatorChar)));
            string stub = Path.GetFullPath(Path.Combine(Output, "../../../../../stubs/SqlServerStub/bin", configuration, "net10.0/SqlServerStub.dll"));
            server = Process.Start(new ProcessStartInfo("dotnet", Quote(stub, Folder, "0")) { UseShellExecute = false, RedirectStandardOutput = true });
            // "listening on 127.0.0.1:<port>, databases in <folder>"
            Server = server.StandardOutput.ReadLine().Split(' ')[2].TrimEnd(',').Replace(':', ',');
        }

        /// <summary>Runs SQL on the database "test" with the values as @p0, @p1, …; returns the first value.</summary>
        public object Execute(string sql, params object[] values)
        {
            using (var connection = new SqlConnection("Server=" + Server + ";Database=test;User Id=sa;Password=x"))
            using (var command = new SqlCommand(sql, connection))
            {
                connection.Open();
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                return command.ExecuteScalar();
            }
        }

        /// <summary>Runs one of the programs with mono in the folder and returns what it printed.</summary>
        public string Run(string program, params string[] arguments)
        {
            var start = new ProcessStartInfo("mono", Quote(new[] { Path.Combine(Output, program) }.Concat(arguments).ToArray()))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Folder,
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        public string PathOf(params string[] parts) => Path.Combine(new[] { Folder }.Concat(parts).ToArray());

        static string Quote(params string[] arguments) => string.Join(" ", arguments.Select(a => "\"" + a + "\""));

        public void Dispose()
        {
            server.Kill();
            server.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }
}
