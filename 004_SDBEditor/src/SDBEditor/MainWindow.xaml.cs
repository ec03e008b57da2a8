/*
 * Edits one SdbFile held in _sdb, with its path and a dirty flag, and drives every action through
 * SdbLib. Each editing handler changes _sdb and then calls Changed, which sets the dirty flag and
 * lets Refresh rebuild the list, the mangle check and the title. ConfirmDiscard guards New, Open
 * and closing whenever there are unsaved changes. The online sharelist service is started on
 * Loaded, and the activity panel is wired only if that start succeeds. Local and online sharelist
 * imports both go through ImportSharelist.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.VisualBasic;
using Microsoft.Win32;
using SDBEditor.Handlers;
using SDBEditor.Views;
using MergeStrategy = SdbLib.MergeStrategy;
using SdbCrypto = SdbLib.SdbCrypto;
using SdbEntry = SdbLib.SdbEntry;
using SdbFile = SdbLib.SdbFile;
using SdbFormat = SdbLib.SdbFormat;

namespace SDBEditor
{
    /// <summary>
    /// The editor of one .sdb file through SdbLib: its entries with search (glyphs shown as
    /// buttons), edit, add, remove, find and replace, merge, diff and stats; the glyph dialogs; the
    /// local sharelist; and the online sharelists with their realtime activity.
    /// </summary>
    public partial class MainWindow : Window
    {
        private const string SdbFilter = "SDB files (*.sdb)|*.sdb|All files (*.*)|*.*";
        private const string SharelistFilter = "Sharelist Files (*.sharesdb)|*.sharesdb|All Files (*.*)|*.*";
        /// <summary>
        /// The window starts with whatever file SdbCrypto.Create gives without a format argument,
        /// so the list and title have something to show before any New or Open.
        /// </summary>
        private SdbFile _sdb = SdbCrypto.Create();
        private string? _path;
        /// <summary>
        /// Set only by Changed and cleared by New, a successful Open and a successful save; it
        /// drives the " *" in the title and the prompt in ConfirmDiscard.
        /// </summary>
        private bool _dirty;

        public MainWindow()
        {
            InitializeComponent();
            // The online start waits for Loaded so the window can appear first, while Refresh
            // below fills the list and title at once.
            Loaded += async (_, _) => await StartDatabaseAsync();
            Refresh();
        }

        private async Task StartDatabaseAsync()
        {
            var manager = DatabaseServiceManager.Instance;
            // The activity panel and the realtime link are set up only when InitializeAsync
            // reports success; on failure the status shows the error's message, or nothing after
            // the colon if InitializationError is null.
            if (await manager.InitializeAsync())
            {
                ActivityPanel.Initialize(manager.SharedDatabaseService);
                await manager.SharedDatabaseService.InitializeRealtimeAsync();
                Status("Online sharelists connected.");
            }
            else
            {
                Status("Online sharelists unavailable: " + manager.InitializationError?.Message);
            }
        }

        private void Status(string text) => StatusText.Text = text;

        private void Refresh()
        {
            // The list always shows the search result, so an entry that is edited or added appears
            // only if it matches the current search text.
            EntryList.ItemsSource = _sdb.Search(SearchBox.Text);
            MangledMenuItem.IsChecked = _sdb.IsMangled;
            // For example, a dirty file at C:\x\KID_US.sdb with 120 entries in WWE2K26 format
            // gives "SDB Editor - KID_US.sdb * (120 entries, WWE2K26)".
            Title = $"SDB Editor - {(_path == null ? "untitled" : Path.GetFileName(_path))}{(_dirty ? " *" : "")} ({_sdb.Count} entries, {_sdb.Format})";
        }

        /// <summary>
        /// Every editing path ends here: the flag is set before Refresh so the title already
        /// carries the star.
        /// </summary>
        private void Changed(string status)
        {
            _dirty = true;
            Refresh();
            Status(status);
        }

        /// <summary>
        /// A clean file returns true without asking; a dirty one returns true only on Yes.
        /// </summary>
        private bool ConfirmDiscard() =>
            !_dirty || MessageBox.Show(this, "Discard unsaved changes?", "SDB Editor", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

        private string? PickOpen(string filter)
        {
            var dlg = new OpenFileDialog { Filter = filter };
            return dlg.ShowDialog(this) == true ? dlg.FileName : null;
        }

        private SdbEntry? Selected => EntryList.SelectedItem as SdbEntry;

        private void New_Click(object sender, RoutedEventArgs e)
        {
            if (!ConfirmDiscard()) return;
            // The format question comes after the discard check, so a refused discard never asks
            // it.
            _sdb = SdbCrypto.Create(AskFormat("New SDB"));
            _path = null;
            _dirty = false;
            Refresh();
            Status("New file.");
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            // Stops before any change if the user keeps the unsaved changes or cancels the file
            // dialog.
            if (!ConfirmDiscard() || PickOpen(SdbFilter) is not string path) return;
            try
            {
                // The fields are assigned only after Open returns, so a file that fails to open
                // leaves the current file, path and dirty flag as they were.
                _sdb = SdbCrypto.Open(path);
                _path = path;
                _dirty = false;
                Refresh();
                Status($"Opened {path}.");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Could not open the file: {ex.Message}", "Open", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // An untitled file goes through Save As, where cancelling changes nothing.
            if (_path == null) SaveAs_Click(sender, e);
            else SaveTo(_path);
        }

        private void SaveAs_Click(object sender, RoutedEventArgs e)
        {
            // Suggests KID_US.sdb for an untitled file, and the current file name otherwise.
            var dlg = new SaveFileDialog { Filter = SdbFilter, FileName = _path == null ? "KID_US.sdb" : Path.GetFileName(_path) };
            if (dlg.ShowDialog(this) == true) SaveTo(dlg.FileName);
        }

        private void SaveTo(string path)
        {
            try
            {
                // The path and flag change only after Save returns, so a failed Save As keeps the
                // old path and unsaved state.
                _sdb.Save(path);
                _path = path;
                _dirty = false;
                Refresh();
                Status($"Saved {path}.");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Could not save the file: {ex.Message}", "Save", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>Asks which string format mangling uses: WWE2K26 or Legacy.</summary>
        private SdbFormat AskFormat(string caption) =>
            MessageBox.Show(this, "Use the WWE2K26 string format?", caption, MessageBoxButton.YesNo) == MessageBoxResult.Yes ? SdbFormat.WWE2K26 : SdbFormat.Legacy;

        private void ToggleMangle_Click(object sender, RoutedEventArgs e)
        {
            // A plain file carries no format of its own (SdbLib detects it only on mangled files).
            if (!_sdb.IsMangled) _sdb.Format = AskFormat("Mangle");
            // Turning mangling on asks for the format each time; turning it off keeps the format
            // the file already had.
            _sdb.IsMangled = !_sdb.IsMangled;
            Changed(_sdb.IsMangled ? "The file will be saved mangled." : "The file will be saved as plain text.");
        }

        private void Exit_Click(object sender, RoutedEventArgs e) => Close();

        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            // A refused discard keeps the window open and the activity panel running; Cleanup runs
            // only when the close goes ahead.
            if (!ConfirmDiscard()) { e.Cancel = true; return; }
            ActivityPanel.Cleanup();
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => Refresh();

        private void EntryList_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
            EditBox.Text = Selected == null ? "" : SdbSpecialCharacters.ToDisplay(Selected.Text);

        private void ApplyEdit_Click(object sender, RoutedEventArgs e)
        {
            if (Selected is not SdbEntry entry) return;
            // The update goes by GUID, and the Refresh that follows may drop the entry from the
            // list if its new text no longer matches the search.
            _sdb.Update(entry.Guid, SdbSpecialCharacters.ToRaw(EditBox.Text));
            Changed($"Entry 0x{entry.Guid:X8} updated.");
        }

        private void AddEntry_Click(object sender, RoutedEventArgs e)
        {
            var text = Interaction.InputBox("Text of the new entry (glyphs as [labels]):", "Add Entry");
            // An empty answer adds nothing, so an entry with empty text cannot be added here.
            if (string.IsNullOrEmpty(text)) return;
            // SdbLib picks the GUID; it is shown as eight hex digits, for example 0x0000002A.
            uint guid = _sdb.Add(SdbSpecialCharacters.ToRaw(text));
            Changed($"Entry 0x{guid:X8} added.");
        }

        private void RemoveEntry_Click(object sender, RoutedEventArgs e)
        {
            // Every selected entry counts, and the GUIDs are copied into a list before RemoveRange
            // and the Refresh that replaces ItemsSource.
            var guids = EntryList.SelectedItems.Cast<SdbEntry>().Select(x => x.Guid).ToList();
            if (guids.Count == 0) return;
            Changed($"{_sdb.RemoveRange(guids)} entries removed.");
        }

        private void FindReplace_Click(object sender, RoutedEventArgs e)
        {
            var find = Interaction.InputBox("Find:", "Find and Replace");
            if (string.IsNullOrEmpty(find)) return;
            // An empty answer is passed on as the replacement text.
            var replace = Interaction.InputBox($"Replace \"{find}\" with:", "Find and Replace");
            bool caseSensitive = MessageBox.Show(this, "Match case?", "Find and Replace", MessageBoxButton.YesNo) == MessageBoxResult.Yes;
            // Changed runs whatever the count, so the file is marked dirty even when nothing
            // matched.
            Changed($"{_sdb.FindAndReplace(find, replace, caseSensitive)} entries changed.");
        }

        private void Merge_Click(object sender, RoutedEventArgs e)
        {
            if (PickOpen(SdbFilter) is not string path) return;
            // Yes maps to OverwriteConflicts and No to SkipConflicts, while Cancel returns before
            // the other file is read.
            var overwrite = MessageBox.Show(this, "Overwrite entries whose GUID is in both files?", "Merge", MessageBoxButton.YesNoCancel);
            if (overwrite == MessageBoxResult.Cancel) return;
            var (added, skipped, overwritten) = _sdb.Merge(SdbCrypto.Open(path),
                overwrite == MessageBoxResult.Yes ? MergeStrategy.OverwriteConflicts : MergeStrategy.SkipConflicts);
            Changed($"Merged: {added} added, {skipped} skipped, {overwritten} overwritten.");
        }

        private void Diff_Click(object sender, RoutedEventArgs e)
        {
            if (PickOpen(SdbFilter) is not string path) return;
            var diff = _sdb.Diff(SdbCrypto.Open(path));
            var lines = new List<string> { diff.AreEqual ? "The files have the same entries." : $"Only here: {diff.OnlyInSource.Count}, only there: {diff.OnlyInTarget.Count}, changed: {diff.Modified.Count}" };
            // Only the first 20 changed entries are listed under the summary; for example, 35
            // changes give the headline plus 20 lines. A diff leaves _sdb untouched, so Changed is
            // not called.
            lines.AddRange(diff.Modified.Take(20).Select(m => $"0x{m.Guid:X8}: \"{m.SourceText}\" → \"{m.TargetText}\""));
            MessageBox.Show(this, string.Join("\n", lines), "Diff");
        }

        private void Stats_Click(object sender, RoutedEventArgs e)
        {
            // Stats only read the file, so it stays clean.
            var s = _sdb.GetStats();
            MessageBox.Show(this,
                $"Entries: {s.TotalEntries}\nUnique texts: {s.UniqueTexts}\nEmpty: {s.EmptyEntries}\nDuplicated texts: {s.DuplicateTexts}\n" +
                $"GUIDs: 0x{s.MinGuid:X8} - 0x{s.MaxGuid:X8}\nText bytes: {s.TotalTextBytes}\nFormat: {s.Format}{(s.IsMangled ? ", mangled" : "")}", "Stats");
        }

        private void GlyphMapping_Click(object sender, RoutedEventArgs e)
        {
            new GlyphMappingDialog { Owner = this }.ShowDialog();
            // Refresh rebinds the list after the dialog closes, so the entries are rebuilt with
            // whatever mapping it left.
            Refresh();
        }

        private void MapGlyphs_Click(object sender, RoutedEventArgs e)
        {
            if (Selected is not SdbEntry entry) return;
            new MapGlyphsDialog(entry.Text, $"0x{entry.Guid:X8}") { Owner = this }.ShowDialog();
            Refresh();
        }

        private void AddToSharelist_Click(object sender, RoutedEventArgs e)
        {
            int added = EntryList.SelectedItems.Cast<SdbEntry>()
                .Count(x => SharelistManager.Instance.Entries.TryAdd(new SharelistEntry { HashId = x.Guid, Text = x.Text }));
            Status($"{added} entries added to the sharelist ({SharelistManager.Instance.Entries.Count} in all).");
        }

        private async void ExportSharelist_Click(object sender, RoutedEventArgs e)
        {
            var manager = SharelistManager.Instance;
            var dlg = new SaveFileDialog { Filter = SharelistFilter, FileName = "sharelist.sharesdb" };
            if (dlg.ShowDialog(this) != true) return;
            // Metadata is created once with version 1.0, and a title comes from the file name only
            // if none is set; "sharelist.sharesdb" gives "sharelist". The modified date is renewed
            // on every export.
            manager.CurrentMetadata ??= new Models.SharelistMetadata { Version = "1.0" };
            manager.CurrentMetadata.Title ??= Path.GetFileNameWithoutExtension(dlg.FileName);
            manager.CurrentMetadata.ModifiedDate = DateTime.UtcNow;
            Status(await manager.ExportToFileAsync(dlg.FileName, manager.CurrentMetadata)
                ? $"Sharelist exported to {dlg.FileName}." : "The sharelist could not be written.");
        }

        private void ImportSharelist_Click(object sender, RoutedEventArgs e)
        {
            if (PickOpen(SharelistFilter) is string path) ImportSharelist(path);
        }

        private void ImportSharelist(string path)
        {
            try
            {
                // ImportIntoSdb writes straight into _sdb and returns its counts; if it throws,
                // Changed is skipped and the error is shown.
                var (added, updated) = SharelistManager.Instance.ImportIntoSdb(path, _sdb);
                Changed($"Sharelist imported: {added} added, {updated} updated.");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Could not import the sharelist: {ex.Message}", "Import Sharelist", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnlineSharelists_Click(object sender, RoutedEventArgs e)
        {
            var browser = new SharelistOnlineBrowserDialog { Owner = this };
            // The browser passes the downloaded file's path back in Tag, so an import runs only on
            // a true result with a string Tag.
            if (browser.ShowDialog() == true && browser.Tag is string downloaded) ImportSharelist(downloaded);
        }
    }
}
