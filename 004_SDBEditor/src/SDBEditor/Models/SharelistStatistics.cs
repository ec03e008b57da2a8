/*
 * Holds summary counts plus three optional SharelistUpload rows that lead the totals; every value
 * is set by whatever builds it, and the three rows stay null until assigned.
 */
namespace SDBEditor.Models
{
    /// <summary>Totals over every uploaded sharelist.</summary>
    public class SharelistStatistics
    {
        public int TotalSharelists { get; set; }
        public int TotalDownloads { get; set; }
        public int TotalEntries { get; set; }
        public int UniqueAuthors { get; set; }
        public SharelistUpload? MostDownloaded { get; set; }
        public SharelistUpload? Largest { get; set; }
        public SharelistUpload? Newest { get; set; }
    }
}
