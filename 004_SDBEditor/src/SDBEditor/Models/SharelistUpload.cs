using System;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace SDBEditor.Models
{
    /// <summary>
    /// One row of the sharelistuploads table: an uploaded .sharesdb file (Base64 in FileContent) with
    /// its metadata, its owner (a signed-in user id, or the SHA-256 of an anonymous secret key) and
    /// its download count.
    /// </summary>
    [Table("sharelistuploads")]
    public class SharelistUpload : BaseModel
    {
        [PrimaryKey("id")] public int Id { get; set; }
        [Column("title")] public string Title { get; set; }
        [Column("filename")] public string Filename { get; set; }
        [Column("author")] public string Author { get; set; }
        [Column("author_key")] public string? AuthorKey { get; set; }
        [Column("user_id")] public string? UserId { get; set; }
        [Column("is_authenticated")] public bool IsAuthenticated { get; set; }
        [Column("version")] public string? Version { get; set; }
        [Column("description")] public string? Description { get; set; }
        [Column("entry_count")] public int EntryCount { get; set; }
        [Column("created_at")] public DateTime CreatedAt { get; set; }
        [Column("modified_at")] public DateTime ModifiedAt { get; set; }
        [Column("uploaded_at")] public DateTime UploadedAt { get; set; }
        [Column("file_content")] public string FileContent { get; set; }
        [Column("file_size")] public long FileSize { get; set; }
        [Column("downloads")] public int Downloads { get; set; }
        [Column("twitter_handle")] public string? TwitterHandle { get; set; }
        [Column("patreon_url")] public string? PatreonUrl { get; set; }
        [Column("discord_url")] public string? DiscordUrl { get; set; }
        [Column("website_url")] public string? WebsiteUrl { get; set; }
        [Column("update_history")] public string? UpdateHistory { get; set; }
    }
}
