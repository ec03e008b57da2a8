/*
 * Holds one backup record: the backup file's path, when it was taken and a description. The
 * constructor sets all three, and each can be reassigned afterwards.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.VisualBasic;

namespace SDBEditor.Handlers
{
    public class BackupEntry
    {
        public string FilePath { get; set; }
        public DateTime Timestamp { get; set; }
        public string Description { get; set; }

        public BackupEntry(string filePath, DateTime timestamp, string description)
        {
            FilePath = filePath;
            Timestamp = timestamp;
            Description = description;
        }
    }
}
