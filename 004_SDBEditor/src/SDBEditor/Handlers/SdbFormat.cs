/*
 * Declares the SDB format variants and whether merges skip or overwrite conflicting entries.
 */
using SdbLib;

namespace SDBEditor.Handlers
{
    public enum SdbFormat
    {
        Legacy,
        /// <summary>WWE2K26</summary>
        WWE2K26
    }

    public enum MergeStrategy
    {
        SkipConflicts,
        OverwriteConflicts
    }
}
