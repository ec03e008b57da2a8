/*
 * Holds the counts, version tag and notes of one sharelist update and formats them as a short text
 * summary.
 */
using System;

namespace SDBEditor.Handlers
{
    /// <summary>
    /// Represents an update entry in the sharelist tracking
    /// </summary>
    public class SharelistUpdate
    {
        public DateTime UpdateDate { get; set; }
        public string VersionTag { get; set; }
        public int EntriesAdded { get; set; }
        public int EntriesModified { get; set; }
        public int EntriesRemoved { get; set; }
        public string UpdateNotes { get; set; }

        public SharelistUpdate()
        {
            // Defaults to local time at construction; callers can overwrite it.
            UpdateDate = DateTime.Now;
        }

        public override string ToString()
        {
            var result = new System.Text.StringBuilder();
            // Only non-zero counts and non-empty notes get a line of their own, so an update with
            // nothing set prints just this header with the tag and a yyyy-MM-dd date.
            result.AppendLine($"Update {VersionTag} - {UpdateDate:yyyy-MM-dd}");
            if (EntriesAdded > 0)
                result.AppendLine($"- Added {EntriesAdded} entries");
            if (EntriesModified > 0)
                result.AppendLine($"- Modified {EntriesModified} entries");
            if (EntriesRemoved > 0)
                result.AppendLine($"- Removed {EntriesRemoved} entries");
            if (!string.IsNullOrEmpty(UpdateNotes))
                result.AppendLine(UpdateNotes);
            return result.ToString();
        }
    }
}
