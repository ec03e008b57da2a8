/*
 * Scans a string for characters in the Basic Multilingual Plane Private Use Area (U+E000–U+F8FF),
 * keeps each distinct one once in order of first appearance, and then walks the user through them
 * one at a time. For each glyph it redraws the whole string with that glyph highlighted and offers
 * a fixed grid of controller button badges. Clicking a badge writes the mapping to
 * GlyphMappingConfig.Instance, saves it at once and moves on, while Skip moves on without saving.
 * After the last glyph the picker is disabled and Done closes the window, reporting whether
 * anything was mapped. _currentIndex and _mappedCount are the shared state that drives this flow.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using SDBEditor.Handlers;
using SDBEditor.Services;

namespace SDBEditor.Views;

/// <summary>
/// Shows each unmapped glyph in context and lets the user pick the correct button.
/// </summary>
public class MapGlyphsDialog : Window
{
    /// <summary>
    /// Kept so ShowGlyph can rebuild the highlighted context for every glyph.
    /// </summary>
    private readonly string _rawText;
    /// <summary>
    /// Distinct private-use glyphs in first-appearance order; _currentIndex points into this list.
    /// </summary>
    private readonly List<GlyphToMap> _glyphs;
    /// <summary>
    /// Set only by ShowGlyph for a valid index, so after the last glyph it keeps pointing at that
    /// glyph; the finished state relies on ShowDone disabling the picker and hiding Skip.
    /// </summary>
    private int _currentIndex;

    /// <summary>
    /// Assigned in BuildUI, which the constructor runs before any method reads these controls.
    /// </summary>
    private TextBlock _contextBlock = null!;
    private TextBlock _codeLabel = null!;
    private TextBlock _currentLabel = null!;
    private TextBlock _progressLabel = null!;
    private WrapPanel _buttonPicker = null!;
    private Button _skipButton = null!;
    private Button _doneButton = null!;
    /// <summary>
    /// Incremented once per picker click; it picks the finish message and the DialogResult.
    /// </summary>
    private int _mappedCount;

    public MapGlyphsDialog(string rawText, string hashId)
    {
        _rawText = rawText;
        _glyphs = new List<GlyphToMap>();

        var seen = new HashSet<char>();
        for (int i = 0; i < rawText.Length; i++)
        {
            char c = rawText[i];
            // The scan works on UTF-16 chars, so surrogate pairs (D800–DFFF) never match and
            // supplementary private-use planes are not collected.
            if (c >= '\uE000' && c <= '\uF8FF' && seen.Add(c))
            {
                _glyphs.Add(new GlyphToMap
                {
                    Code = c,
                    HexCode = $"U+{(int)c:X4}",
                    CurrentLabel = SdbSpecialCharacters.GetLabel(c) ?? $"[U+{(int)c:X4}]"
                });
            }
        }

        Title = "Map Button Glyphs — Hash " + hashId;
        Width = 580;
        Height = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(20, 20, 22));
        Foreground = Brushes.White;
        ResizeMode = ResizeMode.NoResize;

        // Must come before ShowGlyph or ShowDone, since both write into controls created here.
        BuildUI();

        // With no glyphs the dialog opens straight in the finished state, and because _mappedCount
        // is still 0 it shows the "No unmapped glyphs" message.
        if (_glyphs.Count > 0)
            ShowGlyph(0);
        else
            ShowDone();
    }

    /// <summary>
    /// Builds the whole layout in code: heading, context box, an info row (progress, hex code,
    /// current label), the picker and the navigation row.
    /// </summary>
    private void BuildUI()
    {
        var root = new StackPanel { Margin = new System.Windows.Thickness(16) };

        root.Children.Add(new TextBlock
        {
            Text = "Assign each button glyph to its correct label",
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(0, 200, 83)),
            Margin = new System.Windows.Thickness(0, 0, 0, 12)
        });

        root.Children.Add(new TextBlock
        {
            Text = "String context:",
            Foreground = Brushes.Gray,
            FontSize = 11,
            Margin = new System.Windows.Thickness(0, 0, 0, 4)
        });

        _contextBlock = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            Padding = new System.Windows.Thickness(8),
            Margin = new System.Windows.Thickness(0, 0, 0, 16)
        };

        var contextBorder = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(40, 40, 40)),
            CornerRadius = new System.Windows.CornerRadius(4),
            Child = _contextBlock,
            BorderBrush = new SolidColorBrush(Color.FromRgb(60, 60, 60)),
            BorderThickness = new System.Windows.Thickness(1)
        };
        root.Children.Add(contextBorder);

        var info = new StackPanel { Orientation = Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 0, 0, 4) };
        _progressLabel = new TextBlock { Foreground = Brushes.Gray, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new System.Windows.Thickness(0, 0, 12, 0) };
        _codeLabel = new TextBlock { FontSize = 14, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(0, 200, 83)), VerticalAlignment = VerticalAlignment.Center, Margin = new System.Windows.Thickness(0, 0, 12, 0) };
        _currentLabel = new TextBlock { FontSize = 12, Foreground = Brushes.Gray, VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(_progressLabel);
        info.Children.Add(_codeLabel);
        info.Children.Add(_currentLabel);

        root.Children.Add(info);

        var pickerHeader = new TextBlock { Text = "Click the correct button:", Foreground = Brushes.White, FontSize = 12, Margin = new System.Windows.Thickness(0, 8, 0, 8) };
        root.Children.Add(pickerHeader);

        _buttonPicker = new WrapPanel { Margin = new System.Windows.Thickness(0, 0, 0, 12) };

        var pickerBorder = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(35, 35, 35)),
            CornerRadius = new System.Windows.CornerRadius(6),
            Padding = new System.Windows.Thickness(8),
            Child = _buttonPicker,
            BorderBrush = new SolidColorBrush(Color.FromRgb(55, 55, 55)),
            BorderThickness = new System.Windows.Thickness(1)
        };
        root.Children.Add(pickerBorder);

        // Must follow the creation of _buttonPicker, because every helper it calls adds children
        // to that panel.
        PopulateButtonPicker();

        var nav = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new System.Windows.Thickness(0, 8, 0, 0) };

        _skipButton = MakeButton("Skip →", OnSkip, "#555555");
        _doneButton = MakeButton("Done", OnDone, "#107C10");
        // Done stays hidden until ShowDone swaps it in for Skip.
        _doneButton.Visibility = Visibility.Collapsed;

        nav.Children.Add(_skipButton);
        nav.Children.Add(_doneButton);
        root.Children.Add(nav);

        Content = root;
    }

    /// <summary>
    /// Each badge's label and background hex become the stored mapping, and the separators split
    /// the buttons into groups.
    /// </summary>
    private void PopulateButtonPicker()
    {
        AddPickerButton("A", "#107C10", "#FFFFFF", true);
        AddPickerButton("B", "#E81123", "#FFFFFF", true);
        AddPickerButton("X", "#0078D7", "#FFFFFF", true);
        AddPickerButton("Y", "#FFB900", "#1A1A1A", true);

        AddPickerSep();

        AddPickerButton("LB", "#444444", "#FFFFFF", false);
        AddPickerButton("RB", "#444444", "#FFFFFF", false);
        AddPickerButton("LT", "#444444", "#FFFFFF", false);
        AddPickerButton("RT", "#444444", "#FFFFFF", false);

        AddPickerSep();

        AddPickerButton("LS", "#555555", "#FFFFFF", true);
        AddPickerButton("RS", "#555555", "#FFFFFF", true);
        AddPickerButton("LS Click", "#555555", "#FFFFFF", false);
        AddPickerButton("RS Click", "#555555", "#FFFFFF", false);

        AddPickerSep();

        AddPickerButton("D-Pad", "#3A3A3A", "#00FF50", false);
        AddPickerButton("D-Up", "#3A3A3A", "#00FF50", false);
        AddPickerButton("D-Down", "#3A3A3A", "#00FF50", false);
        AddPickerButton("D-Left", "#3A3A3A", "#00FF50", false);
        AddPickerButton("D-Right", "#3A3A3A", "#00FF50", false);

        AddPickerSep();

        AddPickerButton("Menu", "#333333", "#FFFFFF", false);
        AddPickerButton("View", "#333333", "#FFFFFF", false);
        AddPickerButton("Share", "#333333", "#FFFFFF", false);

        AddPickerSep();

        AddPickerButton("LS Up", "#555555", "#FFFFFF", false);
        AddPickerButton("LS Down", "#555555", "#FFFFFF", false);
        AddPickerButton("LS Left", "#555555", "#FFFFFF", false);
        AddPickerButton("LS Right", "#555555", "#FFFFFF", false);
        AddPickerButton("RS Up", "#555555", "#FFFFFF", false);
        AddPickerButton("RS Down", "#555555", "#FFFFFF", false);
        AddPickerButton("RS Left", "#555555", "#FFFFFF", false);
        AddPickerButton("RS Right", "#555555", "#FFFFFF", false);

        AddPickerSep();

        AddPickerButton("LT Half", "#555555", "#FFFFFF", false);
        AddPickerButton("RT Half", "#555555", "#FFFFFF", false);
        AddPickerButton("LB+RB", "#444444", "#FFFFFF", false);
        AddPickerButton("Touchpad", "#333333", "#FFFFFF", false);

        AddPickerSep();

        AddPickerButton("PS Cross", "#2E6DB4", "#FFFFFF", true);
        AddPickerButton("PS Circle", "#E81123", "#FFFFFF", true);
        AddPickerButton("PS Square", "#C864C8", "#FFFFFF", true);
        AddPickerButton("PS Triangle", "#00CC88", "#FFFFFF", true);
        AddPickerButton("PS L1", "#444444", "#FFFFFF", false);
        AddPickerButton("PS R1", "#444444", "#FFFFFF", false);
        AddPickerButton("PS L2", "#444444", "#FFFFFF", false);
        AddPickerButton("PS R2", "#444444", "#FFFFFF", false);
    }

    /// <summary>
    /// The shape flag drives width, corner radius and padding, and the Tag carries label, colour
    /// and shape to OnPickerButtonClick.
    /// </summary>
    private void AddPickerButton(string label, string bgHex, string fgHex, bool isCircle)
    {
        // BrushConverter parses the "#RRGGBB" strings into brushes.
        var bg = (SolidColorBrush)new BrushConverter().ConvertFrom(bgHex)!;
        var fg = (SolidColorBrush)new BrushConverter().ConvertFrom(fgHex)!;

        var btn = new Button
        {
            Content = new TextBlock
            {
                Text = label,
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            },
            MinWidth = isCircle ? 32 : Math.Max(32, label.Length * 8 + 12),
            Height = 28,
            Margin = new System.Windows.Thickness(2),
            Background = bg,
            Foreground = fg,
            BorderThickness = new System.Windows.Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Tag = new PickerTag { Label = label, Color = bgHex, Shape = isCircle ? "circle" : "badge" }
        };

        // A custom template replaces the default button chrome, so the coloured Background and
        // rounded corners actually show.
        btn.Style = null;
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        // The template's border takes the button's own Background through a TemplatedParent
        // binding.
        border.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        // A radius of 14 is half the 28-pixel height, which rounds the ends fully; badges get a
        // small radius of 4.
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(isCircle ? 14 : 4));
        border.SetValue(Border.PaddingProperty, new Thickness(isCircle ? 0 : 4, 0, isCircle ? 0 : 4, 0));

        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);

        template.VisualTree = border;
        btn.Template = template;

        btn.Click += OnPickerButtonClick;
        _buttonPicker.Children.Add(btn);
    }

    /// <summary>
    /// Adds a separator as wide as the panel, which forces the WrapPanel to start a new row.
    /// </summary>
    private void AddPickerSep()
    {
        _buttonPicker.Children.Add(new Border
        {
            Width = _buttonPicker.ActualWidth > 0 ? _buttonPicker.ActualWidth : 530,
            Height = 1,
            Background = new SolidColorBrush(Color.FromRgb(55, 55, 55)),
            Margin = new System.Windows.Thickness(0, 4, 0, 4)
        });
    }

    /// <summary>
    /// Fills the info row and rebuilds the context as Runs, with the current glyph highlighted and
    /// the others dimmed.
    /// </summary>
    private void ShowGlyph(int index)
    {
        // Stepping past the last glyph, by click or Skip, ends in the finished state.
        if (index >= _glyphs.Count)
        {
            ShowDone();
            return;
        }

        _currentIndex = index;
        var g = _glyphs[index];

        _progressLabel.Text = $"Glyph {index + 1} of {_glyphs.Count}";
        _codeLabel.Text = g.HexCode;
        _currentLabel.Text = $"(currently: {g.CurrentLabel})";

        _contextBlock.Inlines.Clear();
        // batchStart marks the start of plain text not yet emitted, and each private-use char
        // flushes it.
        int batchStart = 0;
        for (int i = 0; i < _rawText.Length; i++)
        {
            char ch = _rawText[i];
            if (ch >= '\uE000' && ch <= '\uF8FF')
            {
                if (i > batchStart)
                    _contextBlock.Inlines.Add(new Run(_rawText[batchStart..i]) { Foreground = Brushes.White });

                string label = SdbSpecialCharacters.GetLabel(ch) ?? $"[U+{(int)ch:X4}]";
                if (ch == g.Code)
                {
                    _contextBlock.Inlines.Add(new Run($" {g.HexCode} ")
                    {
                        Background = new SolidColorBrush(Color.FromRgb(0, 200, 83)),
                        Foreground = Brushes.Black,
                        FontWeight = FontWeights.Bold
                    });
                }
                else
                {
                    // Other glyphs show the label from SdbSpecialCharacters, or the bracketed hex
                    // fallback, rather than the CurrentLabel kept in _glyphs.
                    _contextBlock.Inlines.Add(new Run(label)
                    {
                        Foreground = new SolidColorBrush(Color.FromRgb(120, 120, 120))
                    });
                }

                // Plain text resumes after the glyph, so the glyph char itself is never echoed.
                batchStart = i + 1;
            }
        }

        // Emits any text after the last glyph, or the whole string if it has none.
        if (batchStart < _rawText.Length)
            _contextBlock.Inlines.Add(new Run(_rawText[batchStart..]) { Foreground = Brushes.White });
    }

    private void ShowDone()
    {
        // Pluralised by count: 1 gives "Mapped 1 glyph.", 3 gives "Mapped 3 glyphs.".
        _progressLabel.Text = _mappedCount > 0
            ? $"Done! Mapped {_mappedCount} glyph{(_mappedCount == 1 ? "" : "s")}."
            : "No unmapped glyphs found in this string.";
        _codeLabel.Text = "";
        _currentLabel.Text = "";

        _skipButton.Visibility = Visibility.Collapsed;
        _doneButton.Visibility = Visibility.Visible;

        // Only the Button children are disabled; separators are Borders and are passed over.
        foreach (var child in _buttonPicker.Children)
            if (child is Button b) b.IsEnabled = false;
    }

    private void OnPickerButtonClick(object sender, RoutedEventArgs e)
    {
        // Guards the empty case, where index 0 has no glyph.
        if (_currentIndex >= _glyphs.Count) return;

        if (sender is not Button btn || btn.Tag is not PickerTag tag)
            return;

        // The mapping applies to the glyph currently shown.
        var g = _glyphs[_currentIndex];

        var config = GlyphMappingConfig.Instance;
        // Codes U+E000–U+E00F are stored under "input" and all higher codes under "xbox". Saving
        // after every click keeps earlier choices even if the window is closed without Done.
        config.SetMapping(g.Code, tag.Label, tag.Color, tag.Shape, g.Code < '\uE010' ? "input" : "xbox");
        config.Save();

        g.CurrentLabel = $"[{tag.Label}]";
        _mappedCount++;

        // Advancing by one also ends in ShowDone after the last glyph.
        ShowGlyph(_currentIndex + 1);
    }

    /// <summary>
    /// Skipping leaves the config unchanged and does not count toward _mappedCount.
    /// </summary>
    private void OnSkip(object sender, RoutedEventArgs e) => ShowGlyph(_currentIndex + 1);

    private void OnDone(object sender, RoutedEventArgs e)
    {
        // Tells the caller whether any mapping was written during this session.
        DialogResult = _mappedCount > 0;
        Close();
    }

    /// <summary>
    /// Builds the plain text buttons used for Skip and Done in the navigation row.
    /// </summary>
    private Button MakeButton(string text, RoutedEventHandler handler, string bgHex)
    {
        var bg = (SolidColorBrush)new BrushConverter().ConvertFrom(bgHex)!;
        var btn = new Button
        {
            Content = text,
            Background = bg,
            Foreground = Brushes.White,
            Padding = new System.Windows.Thickness(16, 8, 16, 8),
            Margin = new System.Windows.Thickness(4, 0, 0, 0),
            BorderThickness = new System.Windows.Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            FontWeight = FontWeights.SemiBold,
            FontSize = 13
        };
        btn.Click += handler;
        return btn;
    }

    /// <summary>
    /// One distinct glyph: its code, its "U+XXXX" text and the label it had when the dialog opened.
    /// </summary>
    private class GlyphToMap
    {
        public char Code;
        public string HexCode = null!;
        public string CurrentLabel = null!;
    }

    /// <summary>
    /// The data attached to a picker button; Color is the background hex as passed in, and Shape is
    /// "circle" or "badge".
    /// </summary>
    private class PickerTag
    {
        public string Label = null!;
        public string Color = null!;
        public string Shape = null!;
    }
}
