using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Text;
using TimeCostServer;
using Xunit;

// Each test starts with the SQL Server stand-in stopped and without its catalog or the Database folder,
// and stops the stand-in at its end.
public class InstallerTests : IDisposable
{
    static readonly string dir = Path.GetDirectoryName(typeof(TimeCostServerSqlDatabaseInstaller).Assembly.Location);
    static readonly string database = Path.Combine(dir, "Database");
    readonly TimeCostServerSqlDatabaseInstaller installer = new TimeCostServerSqlDatabaseInstaller();
    /// <summary>
    /// Kept for the whole test, so Install, Commit and Uninstall are all handed the same table.
    /// </summary>
    readonly Hashtable state = new Hashtable();

    public InstallerTests()
    {
        // The installer starts bcp.exe from the current folder.
        Environment.CurrentDirectory = dir;
        StopServer();
        File.Delete(Path.Combine(dir, "JALRATO.sqlite"));
        if (Directory.Exists(database))
            Directory.Delete(database, true);
    }

    public void Dispose()
    {
        StopServer();
    }

    static void StopServer()
    {
        string pidFile = Path.Combine(dir, "JALRATO.pid");
        if (!File.Exists(pidFile))
            return;
        try
        {
            // The pid file can outlive its process; GetProcessById then throws ArgumentException,
            // caught below, and the file is deleted all the same.
            using (Process server = Process.GetProcessById(int.Parse(File.ReadAllText(pidFile))))
            {
                server.Kill();
                server.WaitForExit();
            }
        }
        catch (ArgumentException)
        {
            // already ended
        }
        File.Delete(pidFile);
    }

    void Install()
    {
        installer.Install(state);
        installer.Commit(state);
    }

    static List<string> Rows(string connectionString, string sql)
    {
        List<string> rows = new List<string>();
        using (SqlConnection conn = new SqlConnection(connectionString))
        {
            conn.Open();
            using (SqlDataReader reader = new SqlCommand(sql, conn).ExecuteReader())
                while (reader.Read())
                {
                    string[] fields = new string[reader.FieldCount];
                    for (int i = 0; i < fields.Length; i++)
                        fields[i] = reader.GetString(i);
                    rows.Add(string.Join("\t", fields));
                }
        }
        return rows;
    }

    // Install returns only once bcp has loaded every file.
    void AssertLoaded(string file, string table)
    {
        string[] expected = File.ReadAllText(Path.Combine(dir, file), Encoding.Unicode).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(expected, Rows(installer.ConnectionString, "SELECT * FROM " + table));
    }

    [Fact]
    public void InstallCreatesTheDatabaseAndLoadsTheDefaultData()
    {
        Install();

        Assert.Contains("TimeCost", Rows(installer.MasterConnectionString, "SELECT name FROM master.dbo.sysdatabases"));
        Assert.True(File.Exists(Path.Combine(database, "TimeCost_data_000.mdf")));
        Assert.True(File.Exists(Path.Combine(database, "TimeCost_log_000.ldf")));
        AssertLoaded(Path.Combine("DefDataMaster", "Customer.bcp"), "Customer");
        AssertLoaded(Path.Combine("DefDataDetail", "Project.bcp"), "Project");
    }

    [Fact]
    public void InstallFailsWhenABcpImportFails()
    {
        // Customer's rows once more, from the detail folder: their keys are taken.
        string again = Path.Combine(dir, "DefDataDetail", "Customer.bcp");
        File.Copy(Path.Combine(dir, "DefDataMaster", "Customer.bcp"), again);
        try
        {
            Assert.ThrowsAny<Exception>(() => Install());
        }
        finally
        {
            File.Delete(again);
        }
    }

    [Fact]
    public void InstallAgainFindsTheDatabaseAndMakesNothingNew()
    {
        Install();
        Install();

        // A file with index 001 would mean the second run made a new database instead of finding
        // the first.
        Assert.False(File.Exists(Path.Combine(database, "TimeCost_data_001.mdf")));
        Assert.False(File.Exists(Path.Combine(database, "TimeCost_log_001.ldf")));
    }

    [Fact]
    public void InstallTakesTheNextIndexWhenADataFileIsInTheWay()
    {
        Directory.CreateDirectory(database);
        // An empty file under the 000 name; the test expects both the data file and the log file
        // to move to index 001.
        File.WriteAllText(Path.Combine(database, "TimeCost_data_000.mdf"), "");

        Install();

        Assert.True(File.Exists(Path.Combine(database, "TimeCost_data_001.mdf")));
        Assert.True(File.Exists(Path.Combine(database, "TimeCost_log_001.ldf")));
    }

    [Fact]
    public void UninstallStartsTheStoppedServiceAndKeepsTheDatabase()
    {
        Install();
        StopServer();

        installer.Uninstall(state);

        Assert.Contains("TimeCost", Rows(installer.MasterConnectionString, "SELECT name FROM master.dbo.sysdatabases"));
    }
}
