/*
 * Shows a texture's game path, root folder and hash, lets the user choose another root folder, and
 * hands the final values back to the caller. The caller calls Initialize after construction and
 * then shows the dialog. OK copies the current fields into the Result properties and closes with
 * true. Cancel clears them and closes with false.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using MaterialEditor.Services;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using System.Buffers.Binary;
using System.IO;

namespace MaterialEditor.Views
{

    public partial class TexturePathDialog : Window
    {
        /// <summary>
        /// These fields hold the dialog's working state; the Result properties are written only
        /// when OK or Cancel is clicked.
        /// </summary>
        private string _fullPath;
        private string _rootFolder;
        private string _gamePath;
        private ulong _hash;

        public ulong ResultHash { get; private set; }
        public string ResultTextureName { get; private set; }
        public string ResultGamePath { get; private set; }

        public TexturePathDialog()
        {
            InitializeComponent();
            _fullPath = "";
            _rootFolder = "";
            _gamePath = "";
        }

        public void Initialize(string fullPath, string rootFolder, string gamePath, ulong hash)
        {
            _fullPath = fullPath;
            _rootFolder = rootFolder;
            _gamePath = gamePath;
            _hash = hash;
            UpdateDisplay();
        }

        private void UpdateDisplay()
        {
            GamePathTextBox.Text = _gamePath;
            RootFolderTextBox.Text = _rootFolder;
            // Only the displayed text is byte-reversed, so 0x0102030405060708 shows as
            // 0x0807060504030201; _hash and ResultHash keep the unswapped value.
            var swappedHash = BinaryPrimitives.ReverseEndianness(_hash);
            HashTextBox.Text = $"0x{swappedHash:X16}";
        }

        private async void OnChangeRootClick(object? sender, RoutedEventArgs e)
        {
            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Select Root Folder (parent of Characters/Arena/etc.)",
                AllowMultiple = false
            });

            if (folders.Count > 0)
            {
                var newRoot = folders[0].Path.LocalPath;
                
                // Validate: texture must be under this root
                var (newGamePath, newHash) = TextureRefService.ComputeHashWithRoot(_fullPath, newRoot);
                
                // A zero hash is taken as the texture not lying under the new root, and in that
                // case none of the fields change.
                if (newHash != 0)
                {
                    _rootFolder = newRoot;
                    // If GetRelativeGamePath returns null, the previous game path is kept while
                    // the root and hash still update.
                    _gamePath = TextureRefService.GetRelativeGamePath(_fullPath, newRoot) ?? _gamePath;
                    _hash = newHash;
                    UpdateDisplay();
                }
                else
                {
                    var errBox = MessageBoxManager.GetMessageBoxStandard(
                        "Invalid Root",
                        "The texture file is not inside the selected folder.\n\n" +
                        "The root folder must be a parent directory of the texture file.",
                        ButtonEnum.Ok,
                        MsBox.Avalonia.Enums.Icon.Warning);
                    await errBox.ShowWindowDialogAsync(this);
                }
            }
        }

        private void OnOkClick(object? sender, RoutedEventArgs e)
        {
            ResultHash = _hash;
            // The directory and extension are dropped, so a full path ending in rock.dds gives
            // "rock".
            ResultTextureName = Path.GetFileNameWithoutExtension(_fullPath);
            ResultGamePath = _gamePath;
            Close(true);
        }

        private void OnCancelClick(object? sender, RoutedEventArgs e)
        {
            // A zero hash and null strings let the caller tell a cancelled dialog apart from a
            // confirmed one.
            ResultHash = 0;
            ResultTextureName = null;
            ResultGamePath = null;
            Close(false);
        }
    }
}
