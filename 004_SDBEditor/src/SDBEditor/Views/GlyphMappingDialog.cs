/*
 * Lets the user view and edit the shared glyph mapping config as a table of code, label, color,
 * shape and category rows. The constructor builds the whole layout in code and then calls
 * LoadFromConfig, which copies GlyphMappingConfig.Instance into the observable row collection
 * bound to the grid. Edits stay only in the rows until SaveToConfig rebuilds the config's mappings
 * from them and saves it, and both Export and Save & Close run that first. Generate Defaults and
 * Import instead merge into the config and then reload the rows from it. GlyphMappingRow raises
 * change notifications so the grid, including its derived preview column, stays current.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SDBEditor.Handlers;
using SDBEditor.Services;
using Microsoft.Win32;

namespace SDBEditor.Views
{
    /// <summary>
    /// Must be opened with ShowDialog, because the Save &amp; Close and Cancel handlers set
    /// DialogResult.
    /// </summary>
    public class GlyphMappingDialog : Window
    {
        private DataGrid _grid;
        private TextBox _authorBox;
        private TextBox _versionBox;
        /// <summary>
        /// Bound as the grid's ItemsSource, so the adds and clears done by LoadFromConfig show in
        /// the grid without rebinding; it is the only place edits live until SaveToConfig runs.
        /// </summary>
        private readonly ObservableCollection<GlyphMappingRow> _rows = new();

        public GlyphMappingDialog()
        {
            Title = "Button Glyph Mapping Editor";
            Width = 780;
            Height = 620;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(20, 20, 22));
            Foreground = Brushes.White;

            // Children dock in the order added: header at the top, buttons at the bottom, and the
            // grid, added last, fills what is left because a DockPanel stretches its last child by
            // default.
            var root = new DockPanel { Margin = new Thickness(12) };

            // Header
            var header = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(header, Dock.Top);

            header.Children.Add(new TextBlock
            {
                Text = "Controller Button Glyph Mappings",
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(0, 200, 83)),
                Margin = new Thickness(0, 0, 0, 4)
            });

            header.Children.Add(new TextBlock
            {
                Text = "Play the game to see which icon each code renders as, then set the correct label here.\nExport and share your mappings with the community!",
                Foreground = new SolidColorBrush(Color.FromRgb(180, 180, 180)),
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            });

            // Author + Version row
            var metaRow = new Grid();
            // The label columns size to their text, and the two text boxes split the remaining
            // width equally.
            metaRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            metaRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            metaRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            metaRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            metaRow.RowDefinitions.Add(new RowDefinition());

            var authorLabel = new TextBlock { Text = "Author:", Foreground = Brushes.Gray, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
            Grid.SetColumn(authorLabel, 0);
            _authorBox = new TextBox
            {
                Background = new SolidColorBrush(Color.FromRgb(45, 45, 45)),
                Foreground = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(60, 60, 60)),
                Padding = new Thickness(4, 2, 4, 2),
                Margin = new Thickness(0, 0, 12, 0)
            };
            Grid.SetColumn(_authorBox, 1);

            var versionLabel = new TextBlock { Text = "Game:", Foreground = Brushes.Gray, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
            Grid.SetColumn(versionLabel, 2);
            _versionBox = new TextBox
            {
                Background = new SolidColorBrush(Color.FromRgb(45, 45, 45)),
                Foreground = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(60, 60, 60)),
                Padding = new Thickness(4, 2, 4, 2)
            };
            Grid.SetColumn(_versionBox, 3);

            metaRow.Children.Add(authorLabel);
            metaRow.Children.Add(_authorBox);
            metaRow.Children.Add(versionLabel);
            metaRow.Children.Add(_versionBox);
            header.Children.Add(metaRow);
            root.Children.Add(header);

            // Button bar at bottom
            var buttonBar = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 8, 0, 0)
            };
            DockPanel.SetDock(buttonBar, Dock.Bottom);

            // Each button's Click is wired straight to its handler, and the color strings are
            // parsed in MakeButton.
            buttonBar.Children.Add(MakeButton("Generate Defaults", OnGenerateDefaults, "#555555"));
            buttonBar.Children.Add(MakeButton("Import...", OnImport, "#0078D7"));
            buttonBar.Children.Add(MakeButton("Export...", OnExport, "#0078D7"));
            buttonBar.Children.Add(MakeButton("Save & Close", OnSaveClose, "#107C10"));
            buttonBar.Children.Add(MakeButton("Cancel", OnCancel, "#444444"));

            root.Children.Add(buttonBar);

            // DataGrid
            _grid = new DataGrid
            {
                AutoGenerateColumns = false,
                ItemsSource = _rows,
                CanUserAddRows = true,
                CanUserDeleteRows = true,
                Background = new SolidColorBrush(Color.FromRgb(35, 35, 35)),
                Foreground = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(60, 60, 60)),
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                HorizontalGridLinesBrush = new SolidColorBrush(Color.FromRgb(50, 50, 50)),
                RowBackground = new SolidColorBrush(Color.FromRgb(35, 35, 35)),
                AlternatingRowBackground = new SolidColorBrush(Color.FromRgb(40, 40, 40)),
                HeadersVisibility = DataGridHeadersVisibility.Column,
                SelectionMode = DataGridSelectionMode.Single,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };

            // Codes are typed as bare hex digits; the preview adds the U+ prefix, and SaveToConfig
            // trims and uppercases them before they become config keys.
            _grid.Columns.Add(new DataGridTextColumn { Header = "Code (Hex)", Binding = new System.Windows.Data.Binding("HexCode"), Width = 90, IsReadOnly = false });
            _grid.Columns.Add(new DataGridTextColumn { Header = "Label", Binding = new System.Windows.Data.Binding("Label"), Width = 120 });
            _grid.Columns.Add(new DataGridTextColumn { Header = "Color (#hex)", Binding = new System.Windows.Data.Binding("Color"), Width = 100 });
            // The choices are fixed to these strings; a row whose Shape is null is saved as badge.
            _grid.Columns.Add(new DataGridComboBoxColumn
            {
                Header = "Shape",
                SelectedItemBinding = new System.Windows.Data.Binding("Shape"),
                ItemsSource = new[] { "circle", "badge" },
                Width = 80
            });
            _grid.Columns.Add(new DataGridComboBoxColumn
            {
                Header = "Category",
                SelectedItemBinding = new System.Windows.Data.Binding("Category"),
                ItemsSource = new[] { "xbox", "ps", "input", "ui", "custom" },
                Width = 90
            });
            // Read-only and computed; it refreshes because the HexCode and Label setters also
            // raise a change for PreviewText.
            _grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Preview",
                Binding = new System.Windows.Data.Binding("PreviewText"),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                IsReadOnly = true
            });

            root.Children.Add(_grid);
            Content = root;

            // Rows are filled only after the grid exists, and the grid needs no reload because its
            // source is this same collection.
            LoadFromConfig();
        }

        /// <summary>Populate the grid from the current config.</summary>
        private void LoadFromConfig()
        {
            // Overwrites both text boxes and every row from the config, discarding anything typed
            // since the last save; rows follow the order of GetAllMappingsSorted, with each key
            // becoming the hex code.
            var config = GlyphMappingConfig.Instance;
            _authorBox.Text = config.Author;
            _versionBox.Text = config.GameVersion;

            _rows.Clear();
            foreach (var kvp in config.GetAllMappingsSorted())
            {
                _rows.Add(new GlyphMappingRow
                {
                    HexCode = kvp.Key,
                    Label = kvp.Value.Label,
                    Color = kvp.Value.Color,
                    Shape = kvp.Value.Shape,
                    Category = kvp.Value.Category
                });
            }
        }

        /// <summary>Save the grid contents back to the config.</summary>
        private void SaveToConfig()
        {
            var config = GlyphMappingConfig.Instance;
            config.Author = _authorBox.Text;
            config.GameVersion = _versionBox.Text;
            // Mappings are rebuilt from scratch, so a row deleted in the grid also disappears from
            // the config.
            config.Mappings.Clear();

            foreach (var row in _rows)
            {
                // Rows missing a code or a label, such as a newly added row the user left empty,
                // are dropped without any message.
                if (string.IsNullOrWhiteSpace(row.HexCode) || string.IsNullOrWhiteSpace(row.Label))
                    continue;

                // Normalizing means " e00a" and "E00A" both become key E00A, and assigning by key
                // leaves the later row's entry.
                var key = row.HexCode.Trim().ToUpper();
                // Label is trimmed but Color is stored as typed; null fields fall back to the same
                // defaults a new row starts with.
                config.Mappings[key] = new GlyphEntry
                {
                    Label = row.Label.Trim(),
                    Color = row.Color ?? "#444444",
                    Shape = row.Shape ?? "badge",
                    Category = row.Category ?? "custom"
                };
            }

            // Writes the config out at once, so Export persists the grid even if its file dialog
            // is then cancelled.
            config.Save();
        }

        private void OnGenerateDefaults(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show(
                "This will populate the table with default button mappings.\n" +
                "Existing entries will be overwritten.\n\nContinue?",
                "Generate Defaults", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                // The merge goes into the live config without saving the grid first, and
                // LoadFromConfig then rebuilds the rows from the config, so unsaved grid edits are
                // replaced; nothing reaches disk until Save & Close or Export.
                var starter = GlyphMappingConfig.GenerateStarter();
                var config = GlyphMappingConfig.Instance;
                // Merge defaults in, preserving author name
                config.MergeFrom(starter);
                // The text boxes are written back because LoadFromConfig below refills them from
                // the config.
                config.Author = _authorBox.Text;
                config.GameVersion = _versionBox.Text;
                LoadFromConfig();
            }
        }

        private void OnImport(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Import Glyph Mapping",
                Filter = "JSON files|*.json|All files|*.*",
                DefaultExt = ".json"
            };

            if (dlg.ShowDialog() == true)
            {
                try
                {
                    // If ImportFrom or MergeFrom throws, the catch below shows the message, and
                    // LoadFromConfig is never reached, so the grid is left as it was.
                    var imported = GlyphMappingConfig.ImportFrom(dlg.FileName);
                    var config = GlyphMappingConfig.Instance;
                    int added = config.MergeFrom(imported);

                    // Unlike Generate Defaults, the author and game boxes are not copied back
                    // first, so they now show the config's values; the merged result stays in
                    // memory until saved.
                    LoadFromConfig();
                    MessageBox.Show(
                        $"Imported {added} mappings from:\n{dlg.FileName}",
                        "Import Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Import failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void OnExport(object sender, RoutedEventArgs e)
        {
            // Runs before the file dialog so the exported file matches the grid, with incomplete
            // rows removed and codes normalized.
            SaveToConfig();

            var dlg = new SaveFileDialog
            {
                Title = "Export Glyph Mapping",
                Filter = "JSON files|*.json",
                DefaultExt = ".json",
                FileName = "glyph_mappings.json"
            };

            if (dlg.ShowDialog() == true)
            {
                try
                {
                    GlyphMappingConfig.Instance.ExportTo(dlg.FileName);
                    // The count is of the entries written, without the blank and duplicate rows
                    // that SaveToConfig skipped.
                    MessageBox.Show(
                        $"Exported {GlyphMappingConfig.Instance.Mappings.Count} mappings to:\n{dlg.FileName}",
                        "Export Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Export failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void OnSaveClose(object sender, RoutedEventArgs e)
        {
            SaveToConfig();
            // Setting DialogResult needs the window to have been opened with ShowDialog; otherwise
            // WPF throws InvalidOperationException.
            DialogResult = true;
            Close();
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            // Only closes; merges from Generate Defaults or Import already applied to the
            // in-memory config are not undone here.
            DialogResult = false;
            Close();
        }

        private Button MakeButton(string text, RoutedEventHandler handler, string bgHex)
        {
            // BrushConverter turns the "#RRGGBB" strings passed by the constructor into a
            // SolidColorBrush, and the cast relies on that.
            var bg = (SolidColorBrush)new BrushConverter().ConvertFrom(bgHex);
            var btn = new Button
            {
                Content = text,
                Background = bg,
                Foreground = Brushes.White,
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(4, 0, 0, 0),
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                FontWeight = FontWeights.SemiBold
            };
            btn.Click += handler;
            return btn;
        }
    }

    /// <summary>Observable row for the DataGrid. Implements INotifyPropertyChanged for binding.</summary>
    public class GlyphMappingRow : INotifyPropertyChanged
    {
        /// <summary>
        /// These starting values match the fallbacks in SaveToConfig, so a new row given only a
        /// code and label saves with color #444444, shape badge and category custom.
        /// </summary>
        private string _hexCode = "";
        private string _label = "";
        private string _color = "#444444";
        private string _shape = "badge";
        private string _category = "custom";

        /// <summary>
        /// HexCode and Label also raise PreviewText, because the preview is computed from them and
        /// has no setter of its own to signal a change.
        /// </summary>
        public string HexCode { get => _hexCode; set { _hexCode = value; OnPropertyChanged(nameof(HexCode)); OnPropertyChanged(nameof(PreviewText)); } }
        public string Label { get => _label; set { _label = value; OnPropertyChanged(nameof(Label)); OnPropertyChanged(nameof(PreviewText)); } }
        public string Color { get => _color; set { _color = value; OnPropertyChanged(nameof(Color)); } }
        public string Shape { get => _shape; set { _shape = value; OnPropertyChanged(nameof(Shape)); } }
        public string Category { get => _category; set { _category = value; OnPropertyChanged(nameof(Category)); } }

        /// <summary>
        /// For HexCode "E00A" and Label "A" this gives "U+E00A → [A]"; an empty Label yields an
        /// empty preview even when a code is set.
        /// </summary>
        public string PreviewText => string.IsNullOrEmpty(Label) ? "" : $"U+{HexCode} → [{Label}]";

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
