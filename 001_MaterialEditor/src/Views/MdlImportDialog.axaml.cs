/*
 * Shows a modal choice about a dropped file's slots, reporting the open file's name and slot count
 * and the dropped file's slot and new-slot counts, then closes with the mode matching the clicked
 * button.
 */
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace MaterialEditor.Views;

public partial class MdlImportDialog : Window
{
    /// <summary>
    /// Starts as Cancel, so closing the window without pressing a button still reports Cancel.
    /// </summary>
    public MdlImportMode Result { get; private set; } = MdlImportMode.Cancel;

    public MdlImportDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Only fills the two info texts, so call it before showing the dialog; counts of 1 read "1
    /// slot", others such as 3 read "3 slots".
    /// </summary>
    public void Initialize(string currentFilePath, int currentSlotCount, string mdlFileName, int mdlSlotCount, int newSlotCount)
    {
        string currentName = string.IsNullOrEmpty(currentFilePath) ? "(unsaved)" : Path.GetFileName(currentFilePath);
        FileInfoText.Text = $"Currently open: {currentName} ({currentSlotCount} slot{(currentSlotCount == 1 ? "" : "s")})";
        MdlInfoText.Text = $"Dropped file '{mdlFileName}' has {mdlSlotCount} slot{(mdlSlotCount == 1 ? "" : "s")} " +
            $"({newSlotCount} not in current file).";
    }

    private void OnAddClick(object? sender, RoutedEventArgs e)
    {
        Result = MdlImportMode.AddToExisting;
        // Passing Result to Close also hands the chosen mode to whoever awaits the dialog.
        Close(Result);
    }

    private void OnGenerateClick(object? sender, RoutedEventArgs e)
    {
        Result = MdlImportMode.GenerateNew;
        Close(Result);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Result = MdlImportMode.Cancel;
        Close(Result);
    }
}

public enum MdlImportMode
{
    Cancel,
    // Diff dropped vs current, add only new entries.
    AddToExisting,
    // Discard current and start fresh from dropped.
    GenerateNew,
}
