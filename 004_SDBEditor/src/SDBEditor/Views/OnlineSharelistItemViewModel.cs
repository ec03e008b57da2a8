/*
 * Wraps a SharelistUpload record for display in a WPF list of online sharelists, turning its raw
 * fields into bound strings with fallbacks for missing values. Every public property reads the
 * current model on each access, so swapping the model through UpdateFrom and then raising change
 * notifications is what refreshes bindings. Ownership is the one piece of state kept apart from
 * the model, and setting it notifies both IsOwned and the derived visibility.
 */
using System;
using System.ComponentModel;
using System.IO;
using SDBEditor.Models;

namespace SDBEditor.Views
{
    /// <summary>
    /// ViewModel for online sharelist uploads
    /// </summary>
    public class OnlineSharelistItemViewModel : INotifyPropertyChanged
    {
        private SharelistUpload _model;
        private bool _isOwned;

        public int Id => _model.Id;

        /// <summary>
        /// When the upload has no title, the file name minus its extension is shown, so "maps.sdb"
        /// gives "maps".
        /// </summary>
        public string Title => _model.Title ?? Path.GetFileNameWithoutExtension(_model.Filename);

        public string FileName => _model.Filename;

        public string Author => _model.Author ?? "Anonymous";

        public string Version => _model.Version ?? "1.0";

        public string Description => TruncateDescription(_model.Description);

        public int EntryCount => _model.EntryCount;

        public DateTime UploadDate => _model.UploadedAt;

        public int Downloads => _model.Downloads;

        public string FileSize => FormatFileSize(_model.FileSize);

        public bool IsOwned
        {
            get => _isOwned;
            set
            {
                _isOwned = value;
                OnPropertyChanged(nameof(IsOwned));
                // IsOwnedVisibility is computed from IsOwned, so it must be announced too or a
                // bound element would keep its old visibility.
                OnPropertyChanged(nameof(IsOwnedVisibility));
            }
        }

        // Display helpers

        public string DisplayTitle => $"{Title} v{Version}";

        public string UploadDateDisplay => UploadDate.ToString("yyyy-MM-dd");

        /// <summary>
        /// N0 uses the current culture's group separator with no decimals, so 12345 becomes "12,345
        /// entries" under en-US.
        /// </summary>
        public string EntryCountDisplay => $"{EntryCount:N0} entries";

        public string DownloadsDisplay => $"{Downloads:N0} downloads";

        public string OnlineIdDisplay => $"Online ID: {Id}";

        public System.Windows.Visibility IsOwnedVisibility =>
            IsOwned ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        public OnlineSharelistItemViewModel(SharelistUpload model, bool isOwned = false)
        {
            _model = model;
            // Assigns the field directly, so no change notification is raised during construction.
            _isOwned = isOwned;
        }

        /// <summary>
        /// Update the underlying model and refresh the bound display properties.
        /// </summary>
        public void UpdateFrom(SharelistUpload updated)
        {
            // Properties read from _model on every get, so replacing it and then raising the
            // notifications below makes bindings re-read the new values.
            _model = updated;
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(DisplayTitle));
            OnPropertyChanged(nameof(Version));
            OnPropertyChanged(nameof(Description));
            OnPropertyChanged(nameof(EntryCount));
            OnPropertyChanged(nameof(EntryCountDisplay));
            OnPropertyChanged(nameof(Downloads));
            OnPropertyChanged(nameof(DownloadsDisplay));
            OnPropertyChanged(nameof(FileSize));
            OnPropertyChanged(nameof(Author));
            OnPropertyChanged(nameof(UploadDate));
            OnPropertyChanged(nameof(UploadDateDisplay));
        }

        private string TruncateDescription(string desc)
        {
            if (string.IsNullOrEmpty(desc))
                return "No description";

            // Output can be up to 203 characters: the first 200 plus the ellipsis.
            if (desc.Length > 200)
                return desc.Substring(0, 200) + "...";

            return desc;
        }

        private string FormatFileSize(long bytes)
        {
            string[] suffix = { "B", "KB", "MB", "GB" };
            double size = bytes;
            int order = 0;

            // Divides by 1024 until the value is below 1024 or the largest unit is reached; 1536
            // takes one division to 1.5, giving "1.5 KB", while sizes past the GB range stay in GB
            // with values over 1024.
            while (size >= 1024 && order < suffix.Length - 1)
            {
                order++;
                size /= 1024;
            }

            // The 0.## format drops trailing zeros, so 2048 bytes prints "2 KB" rather than "2.00
            // KB".
            return $"{size:0.##} {suffix[order]}";
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // The null-conditional invoke skips the call when no handler is attached.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
