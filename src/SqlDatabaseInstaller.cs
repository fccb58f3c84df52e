/*
 * Creates and removes a SQL Server database from an installer, using script sources and names that
 * a derived class supplies. Install first makes sure the instance's Windows service is running,
 * then asks master whether the database exists; only if it does not are the creation script, the
 * install script and the default-data hook run, in that order. Uninstall runs the backup script
 * and then the drop script, with no existence check. Every script is replayed one line at a time
 * on its own connection opened to master: directive lines beginning with USE switch the
 * connection's database, other non-empty lines run as commands, and a null script source skips its
 * step.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Collections;
using System.ComponentModel;
using System.ServiceProcess;
using System.Reflection;
using System.IO;
using Util.Sql;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace TimeCostServer
{
    /// <summary>
    /// Derived classes supply the instance name, the database name and the four script sources, and
    /// may override the default-data hook and the service wait time.
    /// </summary>
    public abstract class SqlDatabaseInstaller : Installer
    {
        public SqlDatabaseInstaller()
        {
            // This call is required by the Designer.
            InitializeComponent();
        }

        /// <summary>
        /// Used both for the Windows service name (MSSQL$ plus this value) and for the named
        /// instance on the local machine in every connection string.
        /// </summary>
        public abstract string InstanceName { get; }
        public abstract string DatabaseName { get; }

        /// <summary>
        /// Provide the creation database script
        /// </summary>
        protected abstract ISqlScriptSource GetDatabaseCreationScript();

        /// <summary>
        /// Provide the install database script to create database structure
        /// </summary>
        protected abstract ISqlScriptSource GetDatabaseInstallScript();

        /// <summary>
        /// Provide the uninstall database script to drop database
        /// </summary>
        protected abstract ISqlScriptSource GetDatabaseDropScript();

        /// <summary>
        /// Provide the backup database script
        /// </summary>
        protected abstract ISqlScriptSource GetDatabaseBackupScript();

        /// <summary>
        /// Number of seconds ValidateService waits for a stopped service to reach Running; it
        /// checks every 2 seconds, so 300 gives about 150 checks.
        /// </summary>
        protected virtual int ServiceWaitTime
        {
            get { return 300; }
        }

        public virtual string MasterConnectionString
        {
            get
            {
                // Every script connection starts on master; with pooling off, closing a connection
                // ends its server session instead of returning it to a pool.
                return string.Format(@"Data Source=(local)\{0};Database=master;Integrated Security=SSPI;Pooling=False",
                    InstanceName);
            }
        }

        public virtual string ConnectionString
        {
            get
            {
                return string.Format(@"Data Source=(local)\{0};Database={1};Integrated Security=SSPI;Pooling=False",
                    InstanceName, DatabaseName);
            }
        }

        /// <summary>
        /// Pulls the name out of square brackets if there are any and returns the input unchanged
        /// otherwise. "[TIMECOST]" gives start 0 and end 9, so Substring(1, 8) returns "TIMECOST".
        /// "[TIMECOST];" also returns "TIMECOST", because the text after the last ']' is dropped.
        /// "[]" has end minus start equal to 1, which fails the &gt; 1 test, so it is returned as
        /// is.
        /// </summary>
        private string GetDBName(string dbName)
        {
            int startIndex = dbName.IndexOf('[');
            int endIndex = dbName.LastIndexOf(']');

            if (startIndex >= 0 && endIndex >= 0 && (endIndex - startIndex) > 1)
            {
                dbName = dbName.Substring(startIndex + 1, endIndex - 1 - startIndex);
            }

            return dbName;
        }

        /// <summary>
        /// Adds the database only when no database with DatabaseName exists; if one already exists,
        /// every script is skipped and only the base step runs.
        /// </summary>
        public override void Install(IDictionary stateSaver)
        {
            // Validate the master service
            ValidateService();
            // Progress counter shown in the error box. It becomes 1 once master is open, 2 after
            // the existence check, 3 once the creation connection opens, 4 after creation, 5 once
            // the install connection opens, 6 after the install script and 7 after the default
            // data. A null creation script skips one increment, so the later values are one lower.
            int state = 0;
            try
            {
                using (SqlConnection conn = new SqlConnection(MasterConnectionString))
                {
                    conn.Open();
                    state++;
                    try
                    {
                        // Looks up the name with a parameter, so the query text does not depend on
                        // DatabaseName.
                        SqlCommand cmdCheckExistDB = new SqlCommand("SELECT name FROM master.dbo.sysdatabases WHERE name = @name", conn);
                        cmdCheckExistDB.Parameters.AddWithValue("@name", DatabaseName);
                        // Already exists
                        if (cmdCheckExistDB.ExecuteScalar() != null)
                        {
                            // An existing database still lets the base class finish its install
                            // step before the early return.
                            base.Install(stateSaver);
                            return;
                        }
                    }
                    finally
                    {
                        // Closes the master connection before any script runs; the scripts each
                        // use a connection of their own.
                        conn.Close();
                    }
                    state++;
                    ISqlScriptSource scriptSource = GetDatabaseCreationScript();
                    if (scriptSource != null)
                    {
                        using (SqlConnection createConn = new SqlConnection(MasterConnectionString))
                        {
                            createConn.Open();
                            state++;
                            try
                            {
                                // Executes the database creation script
                                SqlScriptLine line = scriptSource.GetNextScriptLine();
                                while (line != null)
                                {
                                    string thisLine = line.ScriptLine.Trim();
                                    if (thisLine != string.Empty)
                                    {
                                        if (line.Directive)
                                        {
                                            // The directive is uppercased before the name is
                                            // taken, so the name passed to ChangeDatabase is
                                            // uppercase too. Substring(3) drops the "USE" keyword.
                                            thisLine = thisLine.ToUpper();
                                            if (thisLine.StartsWith("USE"))
                                            {
                                                string strDBName = thisLine.Substring(3).Trim();
                                                createConn.ChangeDatabase(GetDBName(strDBName));
                                            }
                                        }
                                        else
                                        {
                                            // Each non-directive line is sent as a separate
                                            // command, so a statement must fit in the single line
                                            // the script source returns.
                                            SqlCommand cmd = new SqlCommand(thisLine, createConn);
                                            cmd.ExecuteNonQuery();
                                        }
                                    }

                                    line = scriptSource.GetNextScriptLine();
                                }
                            }
                            finally
                            {
                                createConn.Close();
                            }
                        }
                    }
                    state++;
                    scriptSource = GetDatabaseInstallScript();
                    if (scriptSource != null)
                    {
                        // This connection also starts in master, so the install script must switch
                        // databases with a USE directive before its statements can act on the new
                        // database.
                        using (SqlConnection installConn = new SqlConnection(MasterConnectionString))
                        {
                            installConn.Open();
                            state++;
                            try
                            {
                                // Executes the database install script
                                SqlScriptLine line = scriptSource.GetNextScriptLine();
                                while (line != null)
                                {
                                    string thisLine = line.ScriptLine.Trim();
                                    if (thisLine != string.Empty)
                                    {
                                        if (line.Directive)
                                        {
                                            thisLine = thisLine.ToUpper();
                                            if (thisLine.StartsWith("USE"))
                                            {
                                                string strDBName = thisLine.Substring(3).Trim();
                                                installConn.ChangeDatabase(GetDBName(strDBName));
                                            }
                                        }
                                        else
                                        {
                                            SqlCommand cmd = new SqlCommand(thisLine, installConn);
                                            cmd.ExecuteNonQuery();
                                        }
                                    }

                                    line = scriptSource.GetNextScriptLine();
                                }
                            }
                            finally
                            {
                                installConn.Close();
                            }
                            state++;
                            // The default-data hook runs only when an install script was supplied,
                            // and only after that script has finished.
                            InstallDefaultData();
                            state++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Shows the error together with the state counter, then rethrows so the install
                // fails and the original exception and stack trace are kept.
                MessageBox.Show(ex.Message + string.Format("\nState = {0}", state));
                throw;
            }

            base.Install(stateSaver);
        }

        /// <summary>
        /// Runs the backup script and then the drop script, each on a fresh master connection;
        /// either one is skipped when its source is null.
        /// </summary>
        public override void Uninstall(IDictionary savedState)
        {
            // Validate the master service
            ValidateService();
            // The backup runs before the drop so it can still read the database.
            ISqlScriptSource scriptSource = GetDatabaseBackupScript();
            if (scriptSource != null)
            {
                using (SqlConnection backupConn = new SqlConnection(MasterConnectionString))
                {
                    backupConn.Open();
                    try
                    {
                        // Executes the database backup script
                        SqlScriptLine line = scriptSource.GetNextScriptLine();
                        while (line != null)
                        {
                            string thisLine = line.ScriptLine.Trim();
                            if (thisLine != string.Empty)
                            {
                                if (line.Directive)
                                {
                                    thisLine = thisLine.ToUpper();
                                    if (thisLine.StartsWith("USE"))
                                    {
                                        string strDBName = thisLine.Substring(3).Trim();
                                        backupConn.ChangeDatabase(GetDBName(strDBName));
                                    }
                                }
                                else
                                {
                                    SqlCommand cmd = new SqlCommand(thisLine, backupConn);
                                    cmd.ExecuteNonQuery();
                                }
                            }

                            line = scriptSource.GetNextScriptLine();
                        }
                    }
                    finally
                    {
                        backupConn.Close();
                    }
                }
            }

            scriptSource = GetDatabaseDropScript();
            if (scriptSource != null)
            {
                using (SqlConnection uninstallConn = new SqlConnection(MasterConnectionString))
                {
                    uninstallConn.Open();
                    try
                    {
                        // Executes the database drop script
                        SqlScriptLine line = scriptSource.GetNextScriptLine();
                        while (line != null)
                        {
                            string thisLine = line.ScriptLine.Trim();
                            if (thisLine != string.Empty)
                            {
                                if (line.Directive)
                                {
                                    thisLine = thisLine.ToUpper();
                                    if (thisLine.StartsWith("USE"))
                                    {
                                        string strDBName = thisLine.Substring(3).Trim();
                                        uninstallConn.ChangeDatabase(GetDBName(strDBName));
                                    }
                                }
                                else
                                {
                                    SqlCommand cmd = new SqlCommand(thisLine, uninstallConn);
                                    cmd.ExecuteNonQuery();
                                }
                            }

                            line = scriptSource.GetNextScriptLine();
                        }
                    }
                    finally
                    {
                        uninstallConn.Close();
                    }
                }
            }

            base.Uninstall(savedState);
        }

        /// <summary>
        /// Starts the instance's service when it is not Running and blocks until it is Running or
        /// ServiceWaitTime has passed.
        /// </summary>
        protected void ValidateService()
        {
            try
            {
                // Named SQL Server instances run as a service called MSSQL$ followed by the
                // instance name.
                using (ServiceController ctrl = new ServiceController("MSSQL$" + InstanceName))
                {
                    if (ctrl.Status != ServiceControllerStatus.Running)
                    {
                        ctrl.Start();
                        DateTime start = DateTime.Now;
                        // Waits 2 seconds before each status check, so a service that never starts
                        // is checked for slightly longer than ServiceWaitTime.
                        while ((DateTime.Now - start).TotalSeconds <= ServiceWaitTime)
                        {
                            System.Threading.Thread.Sleep(2000);
                            ctrl.Refresh();
                            if (ctrl.Status == ServiceControllerStatus.Running)
                                break;
                        }

                        // Reads the status once more after the loop, so a timeout ends in the
                        // exception below.
                        ctrl.Refresh();
                        if (ctrl.Status != ServiceControllerStatus.Running)
                            throw new Exception("MSSQL Server takes too long to start");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a service name that does not exist and the timeout above,
                // is rethrown with this prefix and the original exception as its inner exception.
                throw new Exception("Unable to access MSSQL Server: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Reads a whole embedded text resource from the assembly of the method that calls this
        /// one, so a derived class in another assembly reads its own resources. The name must be
        /// the full manifest resource name.
        /// </summary>
        protected string LoadManifestResource(string name)
        {
            using (StreamReader stream = new StreamReader(Assembly.GetCallingAssembly().GetManifestResourceStream(name)))
            {
                return stream.ReadToEnd();
            }
        }

        /// <summary>
        /// Hook called after the install script has run; the base version does nothing.
        /// </summary>
        protected virtual void InstallDefaultData()
        {
        }
        
        #region Component Designer generated code

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            // Disposes the designer container only on an explicit Dispose, not during
            // finalization.
            if( disposing )
            {
                if ( components != null ) 
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
        #endregion
    }
}
