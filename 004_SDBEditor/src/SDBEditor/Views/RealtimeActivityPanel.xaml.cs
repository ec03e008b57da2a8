/*
 * A WPF user control that shows a live feed of sharelist events. Initialize subscribes to the
 * service's event stream. Each event is then passed to the UI thread and turned into an
 * ActivityItem, or dropped. Kept items go at the top of a list capped at 50, and the host window
 * may flash. A one-minute timer makes every item re-raise TimeAgo so its relative time refreshes.
 * Cleanup stops that timer and disposes the subscription, and each ActivityItem clears its IsNew
 * flag five seconds after it is set.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using SDBEditor.Services;

namespace SDBEditor.Views
{
    public partial class RealtimeActivityPanel : UserControl
    {
        /// <summary>
        /// Bound to ActivityFeed in the constructor, newest first, with at most 50 entries; it is
        /// only changed inside Dispatcher.Invoke, so every change happens on the UI thread.
        /// </summary>
        private ObservableCollection<ActivityItem> _activities;
        private DispatcherTimer _updateTimer;
        /// <summary>
        /// Handle returned by Subscribe; disposing it in Cleanup ends the calls to OnRealtimeEvent.
        /// </summary>
        private IDisposable _eventSubscription;
        private SharelistDatabaseService _dbService;

        /// <summary>
        /// Native declaration used by the private FlashWindow(Window) overload below, which
        /// supplies the window handle.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool FlashWindow(IntPtr hwnd, bool bInvert);

        public RealtimeActivityPanel()
        {
            InitializeComponent();

            _activities = new ObservableCollection<ActivityItem>();
            ActivityFeed.ItemsSource = _activities;

            // Update relative times every minute
            _updateTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(1)
            };
            _updateTimer.Tick += (s, e) => UpdateRelativeTimes();
            _updateTimer.Start();
        }

        public void Initialize(SharelistDatabaseService dbService)
        {
            _dbService = dbService;
            // No events reach the panel until this runs, and the handler must not touch controls
            // directly because it marshals its work through the dispatcher.
            _eventSubscription = _dbService.SharelistEvents.Subscribe(OnRealtimeEvent);
        }

        private void OnRealtimeEvent(SharelistRealtimeEvent evt)
        {
            // Invoke is synchronous, so the thread that raised the event waits until the UI thread
            // has run this block.
            Dispatcher.Invoke(() =>
            {
                var activity = CreateActivityItem(evt);
                // Null means the event was filtered out (a non-milestone download count or an
                // unhandled type), so nothing is inserted, scrolled or flashed.
                if (activity != null)
                {
                    // Insert at top
                    _activities.Insert(0, activity);

                    // Keep only last 50 items
                    while (_activities.Count > 50)
                    {
                        // New items enter at index 0, so trimming from the end drops the oldest;
                        // with 50 items, one insert gives 51 and exactly one removal.
                        _activities.RemoveAt(_activities.Count - 1);
                    }

                    // Auto-scroll to top
                    ActivityScrollViewer.ScrollToTop();

                    // Show notification if enabled
                    if (EnableNotificationsCheckBox.IsChecked == true)
                    {
                        ShowNotification(activity);
                    }
                }
            });
        }

        /// <summary>
        /// Maps each event type to a glyph, a colour and message text; every case except UserUpload
        /// reads evt.Sharelist to fill in the title, id or counts.
        /// </summary>
        private ActivityItem CreateActivityItem(SharelistRealtimeEvent evt)
        {
            switch (evt.Type)
            {
                case RealtimeEventType.NewUpload:
                    return new ActivityItem
                    {
                        Icon = "\uE898", // Upload cloud icon
                        IconColor = "#00FF50",
                        Message = $"New sharelist uploaded: {evt.Sharelist.Title}",
                        Details = $"by {evt.Sharelist.Author} • {evt.Sharelist.EntryCount:N0} entries",
                        Timestamp = evt.Timestamp,
                        SharelistId = evt.Sharelist.Id,
                        EventType = evt.Type,
                        IsNew = true
                    };

                case RealtimeEventType.SharelistUpdated:
                    return new ActivityItem
                    {
                        Icon = "\uE777", // Edit icon
                        IconColor = "#4444AA",
                        Message = $"Sharelist updated: {evt.Sharelist.Title}",
                        Details = $"Version {evt.Sharelist.Version}",
                        Timestamp = evt.Timestamp,
                        SharelistId = evt.Sharelist.Id,
                        EventType = evt.Type,
                        IsNew = true
                    };

                case RealtimeEventType.DownloadCountUpdate:
                    // Only 1 and multiples of 10 pass the check: 15 returns null and 20 is shown.
                    // A value of 0 also passes, because 0 % 10 is 0.
                    var downloads = (int)evt.NewValue;
                    if (downloads % 10 == 0 || downloads == 1) // Only show milestones
                    {
                        return new ActivityItem
                        {
                            Icon = "\uE896", // Download icon
                            IconColor = "#00AA44",
                            Message = $"{evt.Sharelist.Title} reached {downloads:N0} downloads!",
                            Details = null,
                            Timestamp = evt.Timestamp,
                            SharelistId = evt.Sharelist.Id,
                            EventType = evt.Type,
                            IsNew = true
                        };
                    }
                    return null;

                case RealtimeEventType.SharelistDeleted:
                    return new ActivityItem
                    {
                        Icon = "\uE74D", // Delete icon
                        IconColor = "#AA4444",
                        Message = $"Sharelist removed: {evt.Sharelist.Title}",
                        Details = null,
                        Timestamp = evt.Timestamp,
                        SharelistId = evt.Sharelist.Id,
                        EventType = evt.Type,
                        IsNew = true
                    };

                // SharelistId is not set here, so it keeps its default of 0.
                case RealtimeEventType.UserUpload:
                    return new ActivityItem
                    {
                        Icon = "\uE73E", // User highlight icon
                        IconColor = "#00FF50",
                        Message = evt.Message,
                        Details = null,
                        Timestamp = evt.Timestamp,
                        EventType = evt.Type,
                        IsNew = true
                    };

                case RealtimeEventType.UpdateAvailable:
                    return new ActivityItem
                    {
                        Icon = "\uE7C3", // Update icon
                        IconColor = "#FF6B00",
                        Message = evt.Message,
                        Details = $"Version {evt.Sharelist.Version} is now available",
                        Timestamp = evt.Timestamp,
                        SharelistId = evt.Sharelist.Id,
                        EventType = evt.Type,
                        IsNew = true
                    };

                case RealtimeEventType.AuthorNewUpload:
                    return new ActivityItem
                    {
                        Icon = "\uE77B", // Author star icon
                        IconColor = "#00AAE4",
                        Message = evt.Message,
                        Details = $"{evt.Sharelist.EntryCount:N0} entries",
                        Timestamp = evt.Timestamp,
                        SharelistId = evt.Sharelist.Id,
                        EventType = evt.Type,
                        IsNew = true
                    };

                default:
                    return null;
            }
        }

        /// <summary>
        /// The window flashes only when both the main window and the window hosting this panel are
        /// inactive; the activity argument is not read.
        /// </summary>
        private void ShowNotification(ActivityItem activity)
        {
            // Flash the window if inactive
            if (Application.Current.MainWindow != null && !Application.Current.MainWindow.IsActive)
            {
                var window = Window.GetWindow(this);
                if (window != null && !window.IsActive)
                {
                    FlashWindow(window);
                }
            }
        }

        /// <summary>
        /// Timestamps never change; raising TimeAgo makes bindings call GetRelativeTime again
        /// against the current clock.
        /// </summary>
        private void UpdateRelativeTimes()
        {
            foreach (var activity in _activities)
            {
                activity.UpdateTimeAgo();
            }
        }

        private void ActivityItem_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (sender is Border border)
            {
                // Hover colour; MouseLeave below restores the normal background.
                border.Background = new SolidColorBrush(Color.FromRgb(63, 63, 70));
            }
        }

        private void ActivityItem_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (sender is Border border)
            {
                border.Background = new SolidColorBrush(Color.FromRgb(45, 45, 48));
            }
        }

        /// <summary>
        /// Stops only the panel timer and the subscription; each item's five-second IsNew timer
        /// runs out on its own.
        /// </summary>
        public void Cleanup()
        {
            _updateTimer?.Stop();
            _eventSubscription?.Dispose();
        }

        // Windows API for taskbar flash
        private void FlashWindow(Window window)
        {
            // The handle is zero until the window has a native source, for example before it is
            // shown, so nothing happens then.
            if (window == null) return;
            var helper = new System.Windows.Interop.WindowInteropHelper(window);
            if (helper.Handle != IntPtr.Zero)
            {
                // With bInvert set to true, the window flashes once per event rather than as a
                // repeating flash.
                FlashWindow(helper.Handle, true);
            }
        }
    }

    /// <summary>
    /// Display model for one feed row; only IsNew and TimeAgo raise change notifications.
    /// </summary>
    public class ActivityItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string Icon { get; set; }
        public string IconColor { get; set; }
        public string Message { get; set; }
        public string Details { get; set; }
        public DateTime Timestamp { get; set; }
        public int SharelistId { get; set; }
        public RealtimeEventType EventType { get; set; }

        private bool _isNew;
        /// <summary>
        /// The setter raises PropertyChanged even when the value is unchanged. Each true starts its
        /// own five-second timer, whose tick sets false (starting no timer) and stops itself.
        /// </summary>
        public bool IsNew
        {
            get => _isNew;
            set
            {
                _isNew = value;
                OnPropertyChanged(nameof(IsNew));

                // Auto-clear "new" status after 5 seconds
                if (value)
                {
                    var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
                    timer.Tick += (s, e) =>
                    {
                        IsNew = false;
                        timer.Stop();
                    };
                    timer.Start();
                }
            }
        }

        public string TimeAgo => GetRelativeTime(Timestamp);
        /// <summary>
        /// Computed with no notification of its own, which is enough because Details is only set
        /// when the item is created.
        /// </summary>
        public Visibility DetailsVisibility => string.IsNullOrEmpty(Details) ? Visibility.Collapsed : Visibility.Visible;

        public void UpdateTimeAgo()
        {
            OnPropertyChanged(nameof(TimeAgo));
        }

        /// <summary>
        /// Measures against UtcNow, so results are only right for UTC timestamps. For example, 90
        /// minutes gives "1h ago", 3 days gives "3d ago", and 7 days or more gives the month and
        /// day. A future timestamp gives a negative difference and so shows "just now".
        /// </summary>
        private string GetRelativeTime(DateTime timestamp)
        {
            var diff = DateTime.UtcNow - timestamp;

            if (diff.TotalSeconds < 60)
                return "just now";
            if (diff.TotalMinutes < 60)
                return $"{(int)diff.TotalMinutes}m ago";
            if (diff.TotalHours < 24)
                return $"{(int)diff.TotalHours}h ago";
            if (diff.TotalDays < 7)
                return $"{(int)diff.TotalDays}d ago";

            return timestamp.ToString("MMM dd");
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
