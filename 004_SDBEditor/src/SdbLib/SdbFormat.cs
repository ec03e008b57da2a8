/*
 * SdbLib's choices of merge conflict handling and string format.
 */
namespace SdbLib
{
    public enum MergeStrategy
    {
        SkipConflicts,
        OverwriteConflicts
    }

    public enum SdbFormat
    {
        Legacy,
        WWE2K26
    }
}
