/*
 * Exposes a single compile-time string constant through a static class.
 */
namespace AlteRel
{
    public static class GitInfo
    {
        public const string CommitHash = "1db7c217d3fcc477bf9a5f326579217c02915c29";
    }
}
