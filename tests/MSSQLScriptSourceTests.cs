/*
 * Feeds a short script through MSSQLScriptSource and checks the kind and order of every entry it
 * hands out.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Util.Sql;
using Xunit;

public class MSSQLScriptSourceTests
{
    [Fact]
    public void BatchesEndAtGoAndUseLinesComeBackAsDirectives()
    {
        string script = "CREATE TABLE A (x int)\ngo\nSELECT 1\nuse [TimeCost]\nSELECT 2\nSELECT 3\nGO\nSELECT 4\n";
        MSSQLScriptSource source = new MSSQLScriptSource(new MemoryStream(Encoding.ASCII.GetBytes(script)));
        List<string> entries = new List<string>();
        for (SqlScriptLine line = source.GetNextScriptLine(); line != null; line = source.GetNextScriptLine())
            entries.Add((line.Directive ? "directive: " : "batch: ") + line.ScriptLine);

        // The use line splits the script just as go does; SELECT 2 and SELECT 3 stay one batch
        // joined by \n, and the final newline after SELECT 4 adds no empty batch.
        Assert.Equal(new[] {
            "batch: CREATE TABLE A (x int)", "directive: go",
            "batch: SELECT 1", "directive: use [TimeCost]",
            "batch: SELECT 2\nSELECT 3", "directive: GO",
            "batch: SELECT 4" }, entries);
        // Once the reader is closed, further calls keep returning null.
        Assert.Null(source.GetNextScriptLine());
    }
}
