/*
 * Data carried by each notification on SharelistDatabaseService.SharelistEvents, whether it comes
 * from a local action or a realtime table change. Type names the kind, and the other fields are
 * filled only where needed.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Newtonsoft.Json;
using Supabase;
using Supabase.Postgrest;
using SDBEditor.Models;

namespace SDBEditor.Services
{
    public class SharelistRealtimeEvent
    {
        public RealtimeEventType Type { get; set; }
        public SharelistUpload? Sharelist { get; set; }
        public string? Message { get; set; }
        public string? UserId { get; set; }  // Track who triggered the event
        public object? OldValue { get; set; }
        public object? NewValue { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
