/*
 * Supplies the scripts and default data for the TimeCost database on the JALRATO instance. The
 * creation script comes from an embedded resource and is filled in with the database name and with
 * the first free numbered pair of data and log file names in a Database folder next to the
 * assembly. The install script is embedded as well. No backup or drop script is returned, so
 * uninstalling leaves the database in place. Default data is loaded with bcp from two folders next
 * to the assembly.
 */
using System;
using System.Text;
using System.ComponentModel;
using System.IO;
using Util.Sql;
using System.Diagnostics;

namespace TimeCostServer
{
    /// <summary>
    /// Makes installer tools such as installutil run this installer from the assembly.
    /// </summary>
    [RunInstaller(true)]
    public class TimeCostServerSqlDatabaseInstaller : SqlDatabaseInstaller
    {
        public TimeCostServerSqlDatabaseInstaller()
        {
        }

        public override string InstanceName
        {
            get { return "JALRATO"; }
        }

        public override string DatabaseName
        {
            get { return "TimeCost"; }
        }

        protected override ISqlScriptSource GetDatabaseCreationScript()
        {
            // The Database folder is created beside the assembly when it is missing;
            // CreateDirectory does nothing if it already exists.
            string fileDir = Path.Combine(Path.GetDirectoryName(typeof(TimeCostServerSqlDatabaseInstaller).Assembly.Location), "Database");
            Directory.CreateDirectory(fileDir);
            // The {0:D3} placeholders are filled in by the loop, giving names such as
            // TimeCost_data_000.mdf.
            string filePathData = Path.Combine(fileDir, "TimeCost_data_{0:D3}.mdf");
            string filePathLog = Path.Combine(fileDir, "TimeCost_log_{0:D3}.ldf");

            // Takes the first index from 000 to 999 at which neither file exists. If only
            // TimeCost_log_000.ldf exists, index 0 is skipped and 001 is used.
            for (int i = 0; i < 1000; i++)
            {
                string testDataFile = string.Format(filePathData, i);
                string testLogFile = string.Format(filePathLog, i);
                if (!(File.Exists(testDataFile) || File.Exists(testLogFile)))
                {
                    // Executes the following database creation script
                    string script = LoadManifestResource("TimeCostServer.DBCreate.sql");
                    // The resource is a format string: {0} is the database name, {1} the data file
                    // path and {2} the log file path, so any literal brace in it must be written
                    // twice.
                    script = string.Format(script, DatabaseName, testDataFile, testLogFile);
                    return new MSSQLScriptSource(new MemoryStream(Encoding.UTF8.GetBytes(script)));
                }
            }
            throw new Exception("No free data file name or log file name");
        }

        protected override ISqlScriptSource GetDatabaseInstallScript()
        {
            // Executes the following database install script
            string script = LoadManifestResource("TimeCostServer.DBInstall.sql");

            return new MSSQLScriptSource(new MemoryStream(Encoding.ASCII.GetBytes(script)));
        }

        protected override ISqlScriptSource GetDatabaseBackupScript()
        {
            return null;
        }

        protected override ISqlScriptSource GetDatabaseDropScript()
        {
            return null;
        }

        protected override void InstallDefaultData()
        {
            // Master folder before detail folder, so tables in the detail folder are loaded after
            // those in the master folder.
            string[] dataFolders = new string[] {
                "DefDataMaster", "DefDataDetail"
                };
            for (int i = 0; i < dataFolders.Length; i++)
            {
                string dir = Path.Combine(Path.GetDirectoryName(typeof(TimeCostServerSqlDatabaseInstaller).Assembly.Location), dataFolders[i]);
                // Each file name without its extension is the target table, so Customer.bcp loads
                // TimeCost..Customer.
                string[] bcpFiles = Directory.GetFiles(dir, "*.bcp");
                foreach (string bcpFile in bcpFiles)
                {
                    ProcessStartInfo bcpCmd = new ProcessStartInfo("bcp.exe");
                    string tableName = Path.GetFileNameWithoutExtension(bcpFile);
                    // -T uses Windows authentication, -E keeps the identity values stored in the
                    // file, and -w reads the file as Unicode character data.
                    bcpCmd.Arguments = string.Format("\"{0}..{1}\" in \"{2}\" -S (local)\\{3} -T -E -w", DatabaseName, tableName, bcpFile, InstanceName);
                    bcpCmd.WindowStyle = ProcessWindowStyle.Hidden;
                    // Each import is waited for, so master data is in before detail data and before
                    // the base step; a failed import stops the install.
                    using (Process bcp = Process.Start(bcpCmd))
                    {
                        bcp.WaitForExit();
                        if (bcp.ExitCode != 0)
                            throw new Exception(string.Format("bcp failed to load {0}: exit code {1}", bcpFile, bcp.ExitCode));
                    }
                }
            }

            base.InstallDefaultData();
        }
    }
}
