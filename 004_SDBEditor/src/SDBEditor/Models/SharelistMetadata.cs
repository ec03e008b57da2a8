using System;
using System.Collections.Generic;
using SDBEditor.Handlers;

namespace SDBEditor.Models
{
    /// <summary>The header of a .sharesdb file: what the sharelist is, who made it, and its online id once uploaded.</summary>
    public class SharelistMetadata
    {
        public int? OnlineId { get; set; }
        public string? Title { get; set; }
        public string? Version { get; set; }
        public string? Description { get; set; }
        public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
        public DateTime ModifiedDate { get; set; } = DateTime.UtcNow;
        public string? TwitterHandle { get; set; }
        public string? PatreonUrl { get; set; }
        public string? DiscordUrl { get; set; }
        public string? WebsiteUrl { get; set; }
        public List<SharelistUpdate> Updates { get; set; } = new List<SharelistUpdate>();
    }
}
