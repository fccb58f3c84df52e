namespace Util.Sql
{
    /// <summary>
    /// One entry of a script: a batch of SQL to run, or a directive line (GO, USE) for the runner.
    /// </summary>
    public class SqlScriptLine
    {
        public SqlScriptLine(string scriptLine, bool directive)
        {
            ScriptLine = scriptLine;
            Directive = directive;
        }

        public string ScriptLine { get; private set; }
        public bool Directive { get; private set; }
    }
}
