// Stand-in for SQL Server's bulk copy program, for the one form the installer runs:
//   bcp "<db>..<table>" in "<file>" -S <server> -T -E -w
// It reads the file as bcp -w does (UTF-16LE, a tab between fields, CR LF after each row) and inserts
// each row into <table> through SqlClient with integrated security, the values in file order.
using System;
using System.Data.SqlClient;
using System.IO;
using System.Text;

class Program
{
    static void Main(string[] args)
    {
        string[] target = args[0].Split(new[] { ".." }, StringSplitOptions.None);
        string server = args[Array.IndexOf(args, "-S") + 1];
        // Mono splits the arguments shell-style and drops the backslash of (local)\INSTANCE.
        if (server.StartsWith("(local)") && !server.StartsWith(@"(local)\"))
            server = @"(local)\" + server.Substring(7);
        string[] rows = File.ReadAllText(args[2], Encoding.Unicode).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        using (SqlConnection conn = new SqlConnection(string.Format(
            "Data Source={0};Database={1};Integrated Security=SSPI;Pooling=False", server, target[0])))
        {
            conn.Open();
            foreach (string row in rows)
            {
                string[] fields = row.Split('\t');
                string[] names = new string[fields.Length];
                SqlCommand insert = new SqlCommand("", conn);
                for (int i = 0; i < fields.Length; i++)
                {
                    names[i] = "@p" + i;
                    insert.Parameters.AddWithValue(names[i], fields[i]);
                }
                insert.CommandText = string.Format("INSERT INTO [{0}] VALUES ({1})", target[1], string.Join(", ", names));
                insert.ExecuteNonQuery();
            }
        }
        Console.WriteLine("{0} rows copied.", rows.Length);
    }
}
