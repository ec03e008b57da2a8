/*
 * Lists the thirteen kinds of realtime event as plain enum values: new uploads, sharelist updates
 * and deletions, download counts, changes to one specific sharelist, user activity, uploads,
 * updates, deletions and downloads, author uploads and updates, and an available update.
 */
using Newtonsoft.Json;
using Supabase;
using Supabase.Realtime;
using Supabase.Realtime.Channel;
using Supabase.Realtime.PostgresChanges;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Text.Json;
using System.Text.Json.Serialization;
using static Supabase.Postgrest.Constants;


namespace SDBEditor.Services
{
    public enum RealtimeEventType
    {
        NewUpload,
        SharelistUpdated,
        SharelistDeleted,
        DownloadCountUpdate,
        SpecificSharelistUpdate,
        UserActivity,
        UserUpload,
        UserUpdate,
        UserDelete,
        UserDownload,
        AuthorNewUpload,
        AuthorUpdate,
        UpdateAvailable
    }
}
