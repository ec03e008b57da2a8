/*
 * When the RawText attached property changes on a TextBlock, the block's inlines are rebuilt by
 * splitting the string at private use area characters (U+E000–U+F8FF). Plain text between those
 * characters becomes Run elements, and each such character becomes an InlineUIContainer holding a
 * small coloured Border with a bold label. A style is picked in this order: a user mapping from
 * GlyphMappingConfig with a non-empty label, then the built-in table, then a grey fallback
 * labelled from SdbSpecialCharacters or the character's hex code. The built-in table is static and
 * shared, and only the static constructor writes to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using SDBEditor.Services;

namespace SDBEditor.Handlers;

/// <summary>
/// Attached property that parses private use area characters (0xE000-0xF8FF)
/// in RawText and renders each one as a styled inline button element with its
/// own shape, color and label.
/// </summary>
public static class ButtonGlyphBehavior
{
    /// <summary>
    /// Each change of value runs OnRawTextChanged; on elements that are not TextBlocks the value is
    /// stored but nothing is rendered.
    /// </summary>
    public static readonly DependencyProperty RawTextProperty =
        DependencyProperty.RegisterAttached("RawText", typeof(string), typeof(ButtonGlyphBehavior),
            new PropertyMetadata(null, OnRawTextChanged));

    public static string GetRawText(DependencyObject obj) => (string)obj.GetValue(RawTextProperty);
    public static void SetRawText(DependencyObject obj, string value) => obj.SetValue(RawTextProperty, value);

    // Button style definition
    private struct ButtonStyle
    {
        /// <summary>
        /// Text drawn inside the shape; for non-circle buttons its length also sets the width.
        /// </summary>
        public string Label;
        /// <summary>
        /// Background and Foreground are colour strings that BrushConverter parses later, such as
        /// "#107C10".
        /// </summary>
        public string Background;
        public string Foreground;
        /// <summary>
        /// True gives a fixed 14-unit circle; false gives a rounded rectangle that widens with the
        /// label.
        /// </summary>
        public bool IsCircle;
    }

    /// <summary>
    /// Keyed by glyph character. AddButton assigns through the indexer, so a repeated code replaces
    /// the earlier entry instead of throwing.
    /// </summary>
    private static readonly Dictionary<char, ButtonStyle> _buttonStyles = new();

    /// <summary>
    /// Fills the table before first use. Several codes share a label, such as U+E000 and U+E010
    /// both showing "A". Codes left out, such as U+E017, fall through to the grey fallback unless a
    /// user mapping covers them.
    /// </summary>
    static ButtonGlyphBehavior()
    {
        // Xbox buttons (green/red/blue/yellow)
        AddButton('\uE000', "A",  "#107C10", "#FFFFFF", true);
        AddButton('\uE001', "B",  "#E81123", "#FFFFFF", true);
        AddButton('\uE002', "X",  "#0078D7", "#FFFFFF", true);
        AddButton('\uE003', "Y",  "#FFB900", "#1A1A1A", true);

        // D-Pad
        AddButton('\uE004', "D↑", "#3A3A3A", "#00FF50", false);
        AddButton('\uE005', "D↓", "#3A3A3A", "#00FF50", false);
        AddButton('\uE006', "D←", "#3A3A3A", "#00FF50", false);
        AddButton('\uE007', "D→", "#3A3A3A", "#00FF50", false);

        // Shoulders
        AddButton('\uE008', "LB", "#444444", "#FFFFFF", false);
        AddButton('\uE009', "RB", "#444444", "#FFFFFF", false);

        // Stick clicks
        AddButton('\uE00A', "LS", "#555555", "#FFFFFF", true);
        AddButton('\uE00B', "RS", "#555555", "#FFFFFF", true);

        // System buttons (Back/Menu)
        AddButton('\uE00C', "Back", "#333333", "#FFFFFF", false);
        AddButton('\uE00D', "Menu", "#333333", "#FFFFFF", false);

        // Reserved slots
        AddButton('\uE00E', "IN14", "#663399", "#FFFFFF", false);
        AddButton('\uE00F', "IN15", "#663399", "#FFFFFF", false);

        // Face buttons
        AddButton('\uE010', "A",  "#107C10", "#FFFFFF", true);
        AddButton('\uE011', "B",  "#E81123", "#FFFFFF", true);
        AddButton('\uE012', "X",  "#0078D7", "#FFFFFF", true);
        AddButton('\uE013', "Y",  "#FFB900", "#1A1A1A", true);

        // Shoulders/Triggers
        AddButton('\uE014', "LB", "#444444", "#FFFFFF", false);
        AddButton('\uE015', "RB", "#444444", "#FFFFFF", false);
        AddButton('\uE016', "LT", "#444444", "#FFFFFF", false);
        AddButton('\uE018', "RT", "#444444", "#FFFFFF", false);
        AddButton('\uE032', "LT\u00BD", "#555555", "#FFFFFF", false);
        AddButton('\uE034', "RT\u00BD", "#555555", "#FFFFFF", false);
        AddButton('\uE035', "LB+RB", "#444444", "#FFFFFF", false);

        // Sticks
        AddButton('\uE01B', "LS", "#555555", "#FFFFFF", true);
        AddButton('\uE01C', "RS", "#555555", "#FFFFFF", true);
        AddButton('\uE01D', "LS\u2193", "#555555", "#FFFFFF", true);
        AddButton('\uE01E', "RS\u2193", "#555555", "#FFFFFF", true);

        // D-Pad
        AddButton('\uE020', "D",  "#3A3A3A", "#00FF50", false);
        AddButton('\uE021', "D\u2191", "#3A3A3A", "#00FF50", false);
        AddButton('\uE022', "D\u2193", "#3A3A3A", "#00FF50", false);
        AddButton('\uE023', "D\u2190", "#3A3A3A", "#00FF50", false);
        AddButton('\uE024', "D\u2192", "#3A3A3A", "#00FF50", false);

        // System buttons
        AddButton('\uE025', "\u2630", "#333333", "#FFFFFF", true);
        AddButton('\uE026', "\u229e", "#333333", "#FFFFFF", true);
        AddButton('\uE027', "\u2295", "#333333", "#FFFFFF", true);
        AddButton('\uE036', "⬒", "#333333", "#FFFFFF", true);
        AddButton('\uE037', "▬", "#333333", "#FFFFFF", false);

        // Directional arrows
        AddButton('\uE028', "LS\u2191", "#555555", "#FFFFFF", false);
        AddButton('\uE029', "LS\u2193", "#555555", "#FFFFFF", false);
        AddButton('\uE02A', "LS\u2190", "#555555", "#FFFFFF", false);
        AddButton('\uE02D', "LS\u2192", "#555555", "#FFFFFF", false);
        AddButton('\uE02E', "RS\u2191", "#555555", "#FFFFFF", false);
        AddButton('\uE02F', "RS\u2193", "#555555", "#FFFFFF", false);
        AddButton('\uE030', "RS\u2190", "#555555", "#FFFFFF", false);
        AddButton('\uE031', "RS\u2192", "#555555", "#FFFFFF", false);

        // PlayStation
        AddButton('\uE162', "\u2715", "#2E6DB4", "#FFFFFF", true); // X - PS Blue
        AddButton('\uE166', "\u25cb", "#E81123", "#FFFFFF", true); // Circle - PS Red
        AddButton('\uE167', "\u25a1", "#C864C8", "#FFFFFF", true); // Square - PS Pink
        AddButton('\uE168', "\u25b3", "#00CC88", "#FFFFFF", true); // Triangle - PS Teal
        AddButton('\uE169', "L1", "#444444", "#FFFFFF", false);
        AddButton('\uE16A', "R1", "#444444", "#FFFFFF", false);
        AddButton('\uE16B', "L2", "#444444", "#FFFFFF", false);
        AddButton('\uE16C', "R2", "#444444", "#FFFFFF", false);
        AddButton('\uE16F', "L3", "#555555", "#FFFFFF", true);
        AddButton('\uE172', "R3", "#555555", "#FFFFFF", true);
        AddButton('\uE174', "OPT", "#333333", "#FFFFFF", false);
        AddButton('\uE176', "TP", "#333333", "#FFFFFF", false);
        AddButton('\uE177', "PS", "#0070D1", "#FFFFFF", true);
    }

    private static void AddButton(char code, string label, string bg, string fg, bool circle)
    {
        _buttonStyles[code] = new ButtonStyle { Label = label, Background = bg, Foreground = fg, IsCircle = circle };
    }

    private static void OnRawTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only TextBlocks are handled, because the output is written into Inlines.
        if (d is not TextBlock textBlock) return;

        var rawText = e.NewValue as string;
        // Clearing first removes the previous value's inlines, so a null or empty value leaves the
        // block empty.
        textBlock.Inlines.Clear();

        if (string.IsNullOrEmpty(rawText)) return;

        // This pre-scan lets text without any glyph become a single Run, skipping the segmenting
        // loop.
        bool hasGlyphs = false;
        for (int i = 0; i < rawText.Length; i++)
        {
            if (rawText[i] >= 0xE000 && rawText[i] <= 0xF8FF)
            {
                hasGlyphs = true;
                break;
            }
        }

        if (!hasGlyphs)
        {
            textBlock.Inlines.Add(new Run(rawText));
            return;
        }

        int segmentStart = 0;
        for (int i = 0; i < rawText.Length; i++)
        {
            char ch = rawText[i];
            if (ch >= 0xE000 && ch <= 0xF8FF)
            {
                // Add text before the glyph
                if (i > segmentStart)
                {
                    // The i > segmentStart check keeps adjacent glyphs, or a glyph at index 0,
                    // from producing empty Runs.
                    textBlock.Inlines.Add(new Run(rawText.Substring(segmentStart, i - segmentStart)));
                }

                // Add the glyph as a styled button
                textBlock.Inlines.Add(CreateButtonInline(ch));
                segmentStart = i + 1;
            }
        }

        // Add remaining text
        if (segmentStart < rawText.Length)
        {
            textBlock.Inlines.Add(new Run(rawText.Substring(segmentStart)));
        }
    }

    /// <summary>
    /// Order of choice: a user mapping, then the built-in table, then the fallback. A user mapping
    /// therefore overrides a built-in style for the same code.
    /// </summary>
    private static InlineUIContainer CreateButtonInline(char glyphCode)
    {
        // Check user-configured mappings first
        var userEntry = SDBEditor.Services.GlyphMappingConfig.Instance.GetEntry(glyphCode);
        // A user entry with an empty label is ignored. A missing colour becomes #444444, the
        // foreground is always white, and the shape is a circle only when Shape is exactly
        // "circle".
        if (userEntry != null && !string.IsNullOrEmpty(userEntry.Label))
        {
            var userStyle = new ButtonStyle
            {
                Label = userEntry.Label,
                Background = userEntry.Color ?? "#444444",
                Foreground = "#FFFFFF",
                IsCircle = userEntry.Shape == "circle"
            };
            return CreateStyledButton(userStyle);
        }

        if (_buttonStyles.TryGetValue(glyphCode, out var style)) return CreateStyledButton(style);
        // Any leading '[' and trailing ']' characters are removed from the looked-up label. With
        // no label, the hex code is used instead, so U+E017 shows "E017" in grey on dark grey.
        var label = SdbSpecialCharacters.GetLabel(glyphCode);
        if (label != null) label = label.TrimStart('[').TrimEnd(']');
        else label = $"{(int)glyphCode:X4}";
        return CreateStyledButton(new ButtonStyle { Label = label, Background = "#3A3A3A", Foreground = "#999999", IsCircle = false });
    }

    private static InlineUIContainer CreateStyledButton(ButtonStyle style)
    {
        double size = 14;
        double fontSize = 9;

        // BrushConverter turns strings such as "#E81123" into brushes. A string it cannot parse
        // makes ConvertFrom throw, and user-configured colours reach this line too.
        var bgBrush = (SolidColorBrush)new BrushConverter().ConvertFrom(style.Background)!;
        var fgBrush = (SolidColorBrush)new BrushConverter().ConvertFrom(style.Foreground)!;

        // A fixed 12-unit line height with BlockLineHeight keeps the label from growing taller
        // than the 14-unit border, whatever the font metrics.
        var labelBlock = new TextBlock
        {
            Text = style.Label,
            FontSize = fontSize,
            FontWeight = FontWeights.Bold,
            Foreground = fgBrush,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            TextAlignment = System.Windows.TextAlignment.Center,
            LineHeight = 12,
            LineStackingStrategy = System.Windows.LineStackingStrategy.BlockLineHeight
        };

        // Circles are 14 wide. Rectangles use Math.Max(14, length * 6 + 6): "LB" gives 18, "Back"
        // gives 30, and "A" gives 12, which is raised to 14. This is set as MinWidth, so a long
        // label can still widen the border.
        double width = style.IsCircle ? size : Math.Max(size, style.Label.Length * 6 + 6);
        double height = size;
        // Half of 14 rounds the 14x14 box into a circle; rectangles get small corners of 3.
        double cornerRadius = style.IsCircle ? size / 2 : 3;

        var border = new Border
        {
            MinWidth = width,
            Height = height,
            MaxHeight = size,
            CornerRadius = new CornerRadius(cornerRadius),
            Background = bgBrush,
            Padding = new Thickness(style.IsCircle ? 0 : 3, 0, style.IsCircle ? 0 : 3, 0),
            Margin = new Thickness(1, 0, 1, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            SnapsToDevicePixels = true,
            Child = labelBlock
        };

        var container = new InlineUIContainer(border);
        // TextBottom lines the box's bottom up with the bottom of the surrounding text, so the
        // 14-unit button sits in the line instead of rising above it.
        container.BaselineAlignment = System.Windows.BaselineAlignment.TextBottom;

        return container;
    }
}
