namespace Util.Sql
{
    /// <summary>
    /// Hands out a script entry by entry.
    /// </summary>
    public interface ISqlScriptSource
    {
        /// <summary>
        /// Returns the next entry, or null once the script is used up.
        /// </summary>
        SqlScriptLine GetNextScriptLine();
    }
}
