using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using TimeCostServer;
using Xunit;

// Each test starts with the SQL Server stand-in stopped and without its catalog or the Database folder,
// and stops the stand-in at its end.
public class InstallerTests : IDisposable
{
    static readonly string dir = Path.GetDirectoryName(typeof(TimeCostServerSqlDatabaseInstaller).Assembly.Location);
    static readonly string database = Path.Combine(dir, "Database");
    readonly TimeCostServerSqlDatabaseInstaller installer = new TimeCostServerSqlDatabaseInstaller();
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

    // bcp runs detached: waits, bounded, until the table holds as many rows as the file.
    void AssertLoaded(string file, string table)
    {
        string[] expected = File.ReadAllText(Path.Combine(dir, file), Encoding.Unicode).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        List<string> rows = Rows(installer.ConnectionString, "SELECT * FROM " + table);
        for (DateTime end = DateTime.Now.AddSeconds(30); rows.Count < expected.Length && DateTime.Now < end; Thread.Sleep(200))
            rows = Rows(installer.ConnectionString, "SELECT * FROM " + table);
        Assert.Equal(expected, rows);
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
    public void InstallAgainFindsTheDatabaseAndMakesNothingNew()
    {
        Install();
        Install();

        Assert.False(File.Exists(Path.Combine(database, "TimeCost_data_001.mdf")));
        Assert.False(File.Exists(Path.Combine(database, "TimeCost_log_001.ldf")));
    }

    [Fact]
    public void InstallTakesTheNextIndexWhenADataFileIsInTheWay()
    {
        Directory.CreateDirectory(database);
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
