/*
 * Wraps Avalonia's storage pickers on the main window of the classic desktop lifetime. Each method
 * throws a plain Exception when there is no main window. Cancelling is reported differently by
 * each method: an empty string from the open and save pickers, an exception from the create-folder
 * prompt.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using NODE.Desktop.ViewModels;
using System;
using System.Threading.Tasks;

namespace NODE.Services
{
    public class FileDialogService
    {
        public async Task<string> ShowOpenFolderDialogAsync()
        {
            var mainWindow = (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            if (mainWindow == null)
            {
                throw new Exception("Main window not found");
            }
            var folderPickerOptions = new FolderPickerOpenOptions
            {
                AllowMultiple = false
            };
            var result = await mainWindow.StorageProvider.OpenFolderPickerAsync(folderPickerOptions);
            // A cancelled picker returns an empty list, reported to the caller as an empty string.
            if (result.Count == 0)
            {
                return "";
            }
            // TryGetLocalPath can give null for an entry that has no local file system path.
            return result[0].TryGetLocalPath();
        }

        /// <summary>
        /// No folder is created here. The user is asked, through the picker's title, to create it
        /// and then pick it. The method only checks that some folder was picked, not its name or
        /// location.
        /// </summary>
        public async Task ShowCreateFolderDialogAsync(string folderPath)
        {
            var mainWindow = (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            if (mainWindow == null)
            {
                throw new Exception("Main window not found");
            }

            // For example, "C:\Music\Plugins" gives parentPath "C:\Music", folderName "Plugins"
            // and parentFolderName "Music".
            var parentPath = System.IO.Path.GetDirectoryName(folderPath);
            var folderName = System.IO.Path.GetFileName(folderPath);
            var parentFolderName = System.IO.Path.GetFileName(parentPath);

            // The parent must already exist so the picker can open there; otherwise this throws.
            var folder = await mainWindow.StorageProvider.TryGetFolderFromPathAsync(parentPath);
            if (folder == null)
            {
                throw new Exception($"Folder not found: {parentPath}");
            }

            var folderPickerOptions = new FolderPickerOpenOptions
            {
                AllowMultiple = false,
                Title = $"Please create folder '{folderName}' in '{parentFolderName}'",
                SuggestedStartLocation = folder,
                SuggestedFileName = folderName
            };

            var result = await mainWindow.StorageProvider.OpenFolderPickerAsync(folderPickerOptions);
            // A cancel here throws rather than returning, so callers must catch it.
            if (result.Count == 0)
            {
                throw new Exception($"No folder selected");
            }
        }

        public async Task<string> ShowSaveFileDialogAsync(string title, string suggestedFileName)
        {
            var mainWindow = (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            if (mainWindow == null)
            {
                throw new Exception("Main window not found");
            }
            var saveFileOptions = new FilePickerSaveOptions
            {
                Title = title,
                SuggestedFileName = suggestedFileName
            };
            var file = await mainWindow.StorageProvider.SaveFilePickerAsync(saveFileOptions);
            // A cancelled save returns a null file, which becomes an empty string, as does a path
            // that is not local.
            return file?.TryGetLocalPath() ?? "";
        }
    }
}
