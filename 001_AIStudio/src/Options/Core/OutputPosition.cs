namespace AIStudio.Options.Core
{
    /// <summary>
    /// Above and Below are relative to the selection; Start and End ignore it.
    /// </summary>
    public enum OutputPosition
    {
        Above,       // Insert content above cursor/selection
        Below,       // Insert content below cursor/selection
        Start,       // Insert at the start of the file
        End          // Insert at the end of the file
    }
}
