/*
 * Supplies the main window's file-save pickers and info message box as awaitable methods, and
 * handles the menu and toolbar clicks. The picker methods return the chosen storage file, or null
 * when the window has no top level or no file is picked. The toggle handlers flip a flag on the
 * MainWindowViewModel and then write a status message that describes the new state. Every handler
 * that touches the view model does nothing unless DataContext is a MainWindowViewModel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using MaterialEditor.Models;
using MaterialEditor.Services;
using MaterialEditor.ViewModels;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace MaterialEditor.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Handler for save file requested from ViewModel
        /// </summary>
        private async Task<IStorageFile?> OnSaveFileRequested(string suggestedName)
        {
            // StorageProvider is reached through the window's TopLevel, and a window that is not
            // attached has none, so null is returned just as for a cancelled pick.
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel == null) return null;

            var savePicker = new FilePickerSaveOptions
            {
                Title = "Save MTL File",
                SuggestedFileName = string.IsNullOrEmpty(suggestedName) ? "materials.mtls" : System.IO.Path.GetFileName(suggestedName),
                DefaultExtension = "mtls",
                FileTypeChoices = new FilePickerFileType[]
                {
                    new FilePickerFileType("MTL Files") { Patterns = new[] { "*.mtls", "*.mtl", "*.jmtl" } },
                    new FilePickerFileType("All Files") { Patterns = new[] { "*.*" } }
                }
            };

            // The picker yields null when the user dismisses it, so callers must handle a null
            // file.
            return await topLevel.StorageProvider.SaveFilePickerAsync(savePicker);
        }

        /// <summary>
        /// Handler for save JSON file requested from ViewModel
        /// </summary>
        private async Task<IStorageFile?> OnSaveJsonFileRequested(string suggestedName)
        {
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel == null) return null;

            var savePicker = new FilePickerSaveOptions
            {
                Title = "Save Compiled Shader Params",
                SuggestedFileName = string.IsNullOrEmpty(suggestedName) ? "compiled_shaders.json" : suggestedName,
                DefaultExtension = "json",
                FileTypeChoices = new FilePickerFileType[]
                {
                    new FilePickerFileType("JSON Files") { Patterns = new[] { "*.json" } },
                    new FilePickerFileType("All Files") { Patterns = new[] { "*.*" } }
                }
            };

            return await topLevel.StorageProvider.SaveFilePickerAsync(savePicker);
        }

        /// <summary>
        /// Handler for show message requested from ViewModel
        /// </summary>
        private async Task OnShowMessageRequested(string title, string message)
        {
            // Awaiting ShowAsync means the caller resumes only after the user presses OK.
            await MessageBoxManager.GetMessageBoxStandard(title, message, ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Info).ShowAsync();
        }

        private void OnExitClick(object? sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnRefreshClick(object? sender, RoutedEventArgs e)
        {
            if (DataContext is MainWindowViewModel viewModel)
            {
                // Only the status text changes here; nothing is reloaded.
                viewModel.StatusMessage = "Refreshed";
            }
        }

        private async void OnAboutClick(object? sender, RoutedEventArgs e)
        {
            // The version and feature list shown are fixed text inside this string, so they must
            // be edited here by hand.
            await MessageBoxManager.GetMessageBoxStandard(
                "About Material Editor",
                "Material Editor v1.9.0\n\nWWE 2K21-2K25 / NBA 2K Material Editor\nBased on the MTLs Format Specification\n\nFeatures:\n• Full format support: V5 (2K21-2K23), V6/V1 (2K24), V6/V3 (2K25)\n• Auto-retarget on open to selected game target\n• Drag & drop MTLS/MCD files\n• Texture @ref auto-sync with FNV-1a hashing\n• Self-improving shader database\n• Shader and property type evolution handling\n• Cross-game conversion (yCS_* ↔ yCh_*)\n\nCreated for the modding community.",
                ButtonEnum.Ok,
                MsBox.Avalonia.Enums.Icon.Info).ShowAsync();
        }

        /// <summary>
        /// Handler for Auto-Sync Texture Refs toolbar button
        /// </summary>
        private void OnToggleAutoSyncClick(object? sender, RoutedEventArgs e)
        {
            if (DataContext is MainWindowViewModel viewModel)
            {
                // The flag is flipped first and the message then reads it, so the text always
                // describes the state after the click.
                viewModel.AutoSyncTextureRefs = !viewModel.AutoSyncTextureRefs;
                viewModel.StatusMessage = viewModel.AutoSyncTextureRefs
                    ? "Texture @ref auto-sync enabled"
                    : "Texture @ref auto-sync disabled (preserve mode)";
            }
        }

        /// <summary>
        /// Handler for Dual Format toggle button
        /// </summary>
        private void OnToggleDualFormatClick(object? sender, RoutedEventArgs e)
        {
            if (DataContext is MainWindowViewModel viewModel)
            {
                // As with auto-sync, the message is chosen from the value just set, so true
                // reports the dual JMTL+MTLs mode and false the standalone mode.
                viewModel.IsDualFormat = !viewModel.IsDualFormat;
                viewModel.StatusMessage = viewModel.IsDualFormat
                    ? "Save format: JMTL+MTLs (dual — hollow stubs + Materials folder)"
                    : "Save format: MTLs standalone (full material blocks, no JMTL pairing)";
            }
        }
    }
}
