using System;
using System.Collections.Generic;

namespace SDBEditor.Models
{
    /// <summary>
    /// The editor's local sharelist data (user_sharelists.json): the secret keys of the anonymous
    /// uploads, the default author name, the downloaded sharelists and when each was first viewed.
    /// </summary>
    public class UserSharelistData
    {
        public Dictionary<int, string> SharelistKeys { get; set; } = new Dictionary<int, string>();
        public string? DefaultAuthorName { get; set; }
        public List<int> DownloadedSharelists { get; set; } = new List<int>();
        public Dictionary<int, DateTime> LastViewedVersions { get; set; } = new Dictionary<int, DateTime>();
        public DateTime LastUpdated { get; set; }
    }
}
