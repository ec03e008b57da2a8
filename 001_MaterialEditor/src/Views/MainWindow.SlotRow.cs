/*
 * Builds one row of a material slot list as a five-column grid whose text and buttons bind by
 * property name to the row's inherited data context. The fifth column holds the JMTL link controls
 * and shows only when the window's data context reports IsDualFormat. Inside it, three status
 * texts overlap in one cell, and their visibility bindings decide which of them appear. The method
 * creates and returns the row without attaching it, so bindings without a source resolve only once
 * it is placed in the tree.
 */
using System;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using MaterialEditor.Models;

namespace MaterialEditor.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The family string lists fallbacks, so the first of these fonts installed on the machine is
    /// used.
    /// </summary>
    private static readonly FontFamily MonospaceFont = new FontFamily("Consolas,Menlo,monospace");

    /// <summary>
    /// Returns a new, detached control on each call, so every slot gets its own controls and
    /// bindings.
    /// </summary>
    private Control BuildMaterialSlotRow()
    {
        var row = new Grid
        {
            Margin = new Thickness(4, 4, 4, 4)
        };
        // The first four columns use fixed pixel widths so that every row lines up with the others
        // regardless of content. The total is 150+80+120+140 = 490 pixels, plus the 8 pixels of
        // horizontal margin.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150, GridUnitType.Pixel) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80, GridUnitType.Pixel) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120, GridUnitType.Pixel) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140, GridUnitType.Pixel) });

        var linkColumn = new ColumnDefinition();
        // The link column's width follows the window's IsDualFormat flag through the
        // BoolToGridLength resource, with "*" passed as the width for true. Without that resource
        // the converter is null and the binding yields a bool that cannot become a width.
        // A column definition is not in the visual tree, so it binds to this window directly.
        linkColumn.Bind(ColumnDefinition.WidthProperty, new Binding("DataContext.IsDualFormat")
        {
            Source = this,
            Converter = this.FindResource("BoolToGridLength") as IValueConverter,
            ConverterParameter = "*"
        });
        row.ColumnDefinitions.Add(linkColumn);

        var nameText = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(Color.Parse("#E0E0E0")),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(nameText, 0);
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        row.Children.Add(nameText);

        var modifyButton = new Button
        {
            Content = "Modify",
            Margin = new Thickness(4, 0, 4, 0)
        };
        Grid.SetColumn(modifyButton, 1);
        modifyButton.Classes.Add("small");
        // Pressing the button runs the slot's ApplyTemplateCommand. If the data context has no
        // such property, the button gets no command.
        modifyButton.Bind(Button.CommandProperty, new Binding("ApplyTemplateCommand"));
        row.Children.Add(modifyButton);

        var shaderText = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(Color.Parse("#B0B0B0")),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(shaderText, 2);
        shaderText.Bind(TextBlock.TextProperty, new Binding("Shader"));
        row.Children.Add(shaderText);

        var templateTypeText = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(Color.Parse("#909090")),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(templateTypeText, 3);
        templateTypeText.Bind(TextBlock.TextProperty, new Binding("TemplateType"));
        row.Children.Add(templateTypeText);

        // Auto,*,Auto keeps the browse button at the left and the clear button at the right, while
        // the hash cell between them takes the remaining width.
        var linkGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(linkGrid, 4);
        // The link grid sits in the visual tree, so it can find the enclosing Window as an
        // ancestor and read IsDualFormat from that window's data context. Before the row is
        // attached, there is no ancestor to resolve.
        linkGrid.Bind(Visual.IsVisibleProperty, new Binding("DataContext.IsDualFormat")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        });
        row.Children.Add(linkGrid);

        var browseButton = new Button
        {
            Content = "🔗",
            Width = 26,
            Height = 22,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = new ImmutableSolidColorBrush(Color.Parse("#A0A0A0"))
        };
        Grid.SetColumn(browseButton, 0);
        browseButton.Bind(Button.CommandProperty, new Binding("BrowseJmtlCommand"));
        ToolTip.SetTip(browseButton, "Link this slot to a JMTL file (local or MaterialLibrary)...");
        linkGrid.Children.Add(browseButton);

        // All three status texts go into this grid's single cell and overlap, so at most the
        // visible ones are seen at this spot.
        var hashGrid = new Grid
        {
            Margin = new Thickness(4, 0, 4, 0)
        };
        Grid.SetColumn(hashGrid, 1);
        linkGrid.Children.Add(hashGrid);

        var linkedText = new TextBlock
        {
            FontFamily = MonospaceFont,
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(Color.Parse("#909090")),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        linkedText.Bind(TextBlock.TextProperty, new Binding("TocHashDisplay"));
        // The linked and predicted texts show the same TocHashDisplay value. Only their colour,
        // italic style and visibility flag tell the two states apart.
        linkedText.Bind(Visual.IsVisibleProperty, new Binding("IsJmtlLinked"));
        linkedText.Bind(ToolTip.TipProperty, new Binding("TocHashTooltip"));
        hashGrid.Children.Add(linkedText);

        var predictedText = new TextBlock
        {
            FontFamily = MonospaceFont,
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(Color.Parse("#7AAFE0")),
            FontStyle = FontStyle.Italic,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        predictedText.Bind(TextBlock.TextProperty, new Binding("TocHashDisplay"));
        predictedText.Bind(Visual.IsVisibleProperty, new Binding("IsLinkPredicted"));
        predictedText.Bind(ToolTip.TipProperty, new Binding("TocHashTooltip"));
        hashGrid.Children.Add(predictedText);

        var unlinkedText = new TextBlock
        {
            Text = "⚠ Unlinked",
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(Color.Parse("#D48F3C")),
            VerticalAlignment = VerticalAlignment.Center
        };
        unlinkedText.Bind(ToolTip.TipProperty, new Binding("TocHashTooltip"));
        // BoolConverters.And yields true only when every inner binding is true. The "!" prefix
        // negates each flag, so the warning shows only when the slot is neither linked nor
        // predicted. For example, linked false and predicted false give true and true, which shows
        // the warning. Predicted true gives false, which hides it.
        var unlinkedVisibility = new MultiBinding
        {
            Converter = BoolConverters.And
        };
        unlinkedVisibility.Bindings.Add(new Binding("!IsJmtlLinked"));
        unlinkedVisibility.Bindings.Add(new Binding("!IsLinkPredicted"));
        unlinkedText.Bind(Visual.IsVisibleProperty, unlinkedVisibility);
        hashGrid.Children.Add(unlinkedText);

        var clearButton = new Button
        {
            Content = "✕",
            Width = 22,
            Height = 22,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = new ImmutableSolidColorBrush(Color.Parse("#808080"))
        };
        Grid.SetColumn(clearButton, 2);
        clearButton.Bind(Button.CommandProperty, new Binding("ClearJmtlLinkCommand"));
        ToolTip.SetTip(clearButton, "Clear this link. On next save the engine path will be recomputed from the local layout.");
        // The clear button appears only for an actual link, not for a predicted one, so a
        // prediction cannot be cleared from here.
        clearButton.Bind(Visual.IsVisibleProperty, new Binding("IsJmtlLinked"));
        linkGrid.Children.Add(clearButton);

        // The caller receives the complete row. Its bindings stay attached to the controls and
        // follow the data context it inherits.
        return row;
    }
}
