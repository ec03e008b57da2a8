/*
 * Shows a window that lists sharelists stored online, keeps the list current from realtime events,
 * and lets the user upload, update, delete, download and search them. When the window loads,
 * InitializeAsync creates a database service for this dialog alone, subscribes to its sharelist
 * events and fills the list; OnClosed disposes the subscription and then the service. Full
 * refreshes go through LoadSharelistsAsync, which reads the filter fields and rebuilds the bound
 * collection, so handlers set those fields first and then reload. Uploads and updates of the
 * loaded sharelist are exported to a temporary .sharesdb file before being passed to the service,
 * and ownership decides whether a secret key is asked for. Row buttons reach the Border-based
 * handlers through RoutedEventArgs overloads that wrap the row's item in a new Border.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using System.Collections.Generic;

using Microsoft.Win32;
using System.Threading.Tasks;
using System.IO;
using SDBEditor.Handlers;
using SDBEditor.Services;
using SDBEditor.Models;
using SDBEditor.Helpers;

namespace SDBEditor.Views
{
    public partial class SharelistOnlineBrowserDialog : Window
    {
        /// <summary>
        /// Created for this dialog in InitializeAsync and disposed in OnClosed; it stays null until
        /// the window has loaded, and AccountManagerDialog is given this same instance.
        /// </summary>
        private SharelistDatabaseService? _dbService;
        /// <summary>
        /// Bound once as the list box's ItemsSource and then cleared and refilled rather than
        /// replaced, so the binding keeps seeing changes; every change is made on the UI thread.
        /// </summary>
        private ObservableCollection<OnlineSharelistItemViewModel> _sharelists;
        /// <summary>
        /// One-based page index sent to the service with a page size of 20; searches reset it to 1,
        /// and live inserts of new uploads happen only on page 1.
        /// </summary>
        private int _currentPage = 1;
        /// <summary>
        /// Empty means no text filter; only then are new uploads inserted live at the top of the
        /// list.
        /// </summary>
        private string _searchQuery = "";
        /// <summary>
        /// This and _sortBy are passed unchanged to GetSharelistsAsync as the author filter and the
        /// sort key.
        /// </summary>
        private string _selectedAuthor = "";
        private string _sortBy = "uploadedAt";
        /// <summary>
        /// When true, LoadSharelistsAsync lists only the user's own sharelists and ignores page,
        /// search, author and sort, and UpdateResultsInfo switches to its "Your ..." wording.
        /// </summary>
        private bool _showOnlyMine = false;
        /// <summary>
        /// Handle for the realtime event subscription; OnClosed disposes it before the service it
        /// came from.
        /// </summary>
        private IDisposable? _realtimeSubscription;

        public SharelistOnlineBrowserDialog()
        {
            InitializeComponent();
            _sharelists = new ObservableCollection<OnlineSharelistItemViewModel>();
            // Set once here; because the collection is an ObservableCollection, the later Insert,
            // Remove, Clear and Add calls show up in the list without rebinding.
            SharelistsListBox.ItemsSource = _sharelists;

            // Running after Loaded means the window has been shown, which WPF requires before a
            // window can be set as another window's Owner, as the error dialog does;
            // InitializeAsync catches its own exceptions, so none escape this event handler.
            Loaded += async (s, e) => await InitializeAsync();
        }

        private async Task InitializeAsync()
        {
            try
            {
                // Both this check and the null check below throw into the catch at the end, which
                // reports the problem and closes the window.
                if (!DatabaseServiceManager.Instance.IsDatabaseAvailable())
                {
                    throw new InvalidOperationException("Database service is not available.");
                }

                _dbService = DatabaseServiceManager.Instance.CreateNewServiceInstance();
                if (_dbService == null)
                {
                    throw new InvalidOperationException("Failed to create database service instance.");
                }

                // Realtime is started before subscribing to SharelistEvents and before the first
                // load.
                await _dbService.InitializeRealtimeAsync();

                _realtimeSubscription = _dbService.SharelistEvents.Subscribe(evt =>
                {
                    // The callback's thread is not assumed: InvokeAsync moves the handling onto
                    // the UI thread, where the bound collection and the text blocks may be
                    // changed, since WPF rejects changes to a bound collection from other threads.
                    Dispatcher.InvokeAsync(async () =>
                    {
                        switch (evt.Type)
                        {
                            case RealtimeEventType.NewUpload:
                                // In "only mine" mode, a new upload is inserted only if the
                                // current user owns it. Index 0 puts it at the top of the list
                                // without a full reload.
                                // A search or a later page is not the newest list, so it is left as is.
                                if ((!_showOnlyMine || _dbService.IsUserSharelist(evt.Sharelist.Id)) && _currentPage == 1 && string.IsNullOrEmpty(_searchQuery))
                                {
                                    var newItem = new OnlineSharelistItemViewModel(evt.Sharelist, _dbService.IsUserSharelist(evt.Sharelist.Id));
                                    _sharelists.Insert(0, newItem);
                                    UpdateResultsInfo(_sharelists.Count);
                                }
                                break;

                            case RealtimeEventType.DownloadCountUpdate:
                                // Rows are matched by Id; an event for a sharelist not in the
                                // current view is ignored, and a matching row is updated in place
                                // without a reload.
                                var itemToUpdate = _sharelists.FirstOrDefault(s => s.Id == evt.Sharelist.Id);
                                if (itemToUpdate != null)
                                {
                                    itemToUpdate.UpdateFrom(evt.Sharelist);
                                }
                                break;

                            // Handled the same way as a download count change: the visible row
                            // copies the new values.
                            case RealtimeEventType.SharelistUpdated:
                                var updatedItem = _sharelists.FirstOrDefault(s => s.Id == evt.Sharelist.Id);
                                if (updatedItem != null)
                                {
                                    updatedItem.UpdateFrom(evt.Sharelist);
                                }
                                break;

                            case RealtimeEventType.SharelistDeleted:
                                var itemToDelete = _sharelists.FirstOrDefault(s => s.Id == evt.Sharelist.Id);
                                if (itemToDelete != null)
                                {
                                    // Only this row leaves the view; the results text is recounted
                                    // from what remains, e.g. 5 rows become "Found 4 sharelists".
                                    _sharelists.Remove(itemToDelete);
                                    UpdateResultsInfo(_sharelists.Count);
                                }
                                break;

                            // Changes to the user's own sharelists can affect both the list and
                            // the count in UserInfoText, so both are refreshed; silent keeps a
                            // background event from raising the overlay or an error dialog.
                            case RealtimeEventType.UserUpload:
                            case RealtimeEventType.UserUpdate:
                            case RealtimeEventType.UserDelete:
                                await LoadSharelistsAsync(silent: true);
                                await UpdateUserInfoAsync();
                                break;

                            // Any other event type falls back to a full silent reload.
                            default:
                                await LoadSharelistsAsync(silent: true);
                                break;
                        }
                    });
                });

                // User info is filled before the list, and both run only once the subscription is
                // in place.
                await UpdateUserInfoAsync();
                await LoadSharelistsAsync();
            }
            catch (Exception ex)
            {
                // Any setup failure, including the two thrown above, ends the dialog: the message
                // is shown modally and then the window closes.
                var errorDialog = new ThemedMessageDialog("Connection Error",
                    $"Failed to access online services: {ex.Message}")
                {
                    Owner = this
                };
                errorDialog.ShowDialog();
                Close();
            }
        }

        /// <summary>
        /// Fills UserInfoText from the user's uploaded sharelists, e.g. 1 gives "You have 1
        /// sharelist uploaded" and 3 gives "You have 3 sharelists uploaded"; none, or any error,
        /// leaves the text empty, so callers never see an exception from here.
        /// </summary>
        private async Task UpdateUserInfoAsync()
        {
            try
            {
                var userSharelists = await _dbService.GetUserSharelistsAsync();
                if (userSharelists.Count > 0)
                {
                    UserInfoText.Text = $"You have {userSharelists.Count} sharelist{(userSharelists.Count == 1 ? "" : "s")} uploaded";
                }
                else
                {
                    UserInfoText.Text = "";
                }
            }
            catch
            {
                UserInfoText.Text = "";
            }
        }

        /// <summary>
        /// Rebuilds the whole view from the service using the current filter fields. silent is used
        /// for refreshes caused by realtime events: it suppresses the loading overlay and the error
        /// dialog, leaving failures only in the console output.
        /// </summary>
        private async Task LoadSharelistsAsync(bool silent = false)
        {
            try
            {
                Console.WriteLine($"[LoadSharelistsAsync] Starting load - ShowOnlyMine: {_showOnlyMine}, SearchQuery: '{_searchQuery}', Page: {_currentPage}");

                if (!silent)
                {
                    // Show loading only if we have a search query or it's not the initial load
                    if (!string.IsNullOrEmpty(_searchQuery) || _currentPage > 1)
                    {
                        ShowLoading(true, "Loading...");
                    }
                }

                List<SharelistUpload> sharelists;
                // In "only mine" mode the user's whole list is fetched, with no paging, search,
                // author or sort applied.
                if (_showOnlyMine)
                {
                    Console.WriteLine($"[LoadSharelistsAsync] Getting user sharelists");
                    sharelists = await _dbService.GetUserSharelistsAsync();
                }
                else
                {
                    Console.WriteLine($"[LoadSharelistsAsync] Getting all sharelists - page: {_currentPage}, searchQuery: '{_searchQuery}'");
                    // The page size of 20 is fixed here; page, query, author and sort all come
                    // from the fields.
                    sharelists = await _dbService.GetSharelistsAsync(_currentPage, 20, _searchQuery, _selectedAuthor, _sortBy);
                }

                Console.WriteLine($"[LoadSharelistsAsync] Retrieved {sharelists?.Count ?? 0} sharelists");

                // Cleared only after the fetch has returned, so a fetch that throws leaves the
                // previous rows on screen.
                _sharelists.Clear();

                // A null result is treated as an empty list, which gives the "No sharelists found"
                // or "You haven't uploaded any sharelists yet" text.
                if (sharelists != null)
                {
                    foreach (var sharelist in sharelists)
                    {
                        Console.WriteLine($"[LoadSharelistsAsync] Adding sharelist: ID={sharelist.Id}, Title={sharelist.Title}, Author={sharelist.Author}");
                        // Ownership is looked up for each row as it is built.
                        var item = new OnlineSharelistItemViewModel(sharelist, _dbService.IsUserSharelist(sharelist.Id));
                        _sharelists.Add(item);
                    }
                }

                // The count is the number of rows now in view, not a total held by the server.
                UpdateResultsInfo(_sharelists.Count);
                Console.WriteLine($"[LoadSharelistsAsync] Completed - Total items in view: {_sharelists.Count}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[LoadSharelistsAsync] Error: {ex.Message}");
                Console.WriteLine($"[LoadSharelistsAsync] Stack trace: {ex.StackTrace}");

                if (!silent)
                {
                    var errorDialog = new ThemedMessageDialog("Error", $"Failed to load sharelists: {ex.Message}")
                    {
                        Owner = this
                    };
                    errorDialog.ShowDialog();
                }
            }
            finally
            {
                // Non-silent loads always hide the overlay, even when the first-page, no-search
                // case never showed it; hiding only sets Collapsed.
                if (!silent)
                {
                    ShowLoading(false);
                }
            }
        }

        /// <summary>
        /// Shows or hides the overlay; the text is written in both cases, so hiding with no message
        /// resets it to "Loading...".
        /// </summary>
        private void ShowLoading(bool show, string message = "Loading...")
        {
            LoadingOverlay.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            LoadingText.Text = message;
        }

        /// <summary>
        /// Picks the wording by mode and makes it plural by count; N0 adds the culture's group
        /// separator, e.g. 1234 gives "Found 1,234 sharelists" under an English culture and 1 gives
        /// "Found 1 sharelist".
        /// </summary>
        private void UpdateResultsInfo(int count)
        {
            if (_showOnlyMine)
            {
                ResultsInfoText.Text = count == 0 ? "You haven't uploaded any sharelists yet" :
                    $"Your {count:N0} sharelist{(count == 1 ? "" : "s")}";
            }
            else
            {
                ResultsInfoText.Text = count == 0 ? "No sharelists found" :
                    $"Found {count:N0} sharelist{(count == 1 ? "" : "s")}";
            }
        }

        /// <summary>
        /// With sharelist entries loaded, a three-way choice follows: closing with X (null)
        /// cancels, the first button uploads the loaded sharelist, and the second falls through to
        /// picking a file. With nothing loaded the file picker opens straight away.
        /// </summary>
        private async void UploadButton_Click(object sender, MouseButtonEventArgs e)
        {
            if (SharelistManager.Instance.Entries.Count > 0)
            {
                var confirmDialog = new ThemedConfirmDialog("Upload Sharelist",
                    "Do you want to upload your current sharelist?\n\n(Click X to cancel)",
                    "Current Sharelist", "Browse File")
                {
                    Owner = this
                };

                var useCurrentResult = confirmDialog.ShowDialog();
                if (useCurrentResult == null)
                {
                    return;
                }
                else if (useCurrentResult == true)
                {
                    await UploadCurrentSharelist();
                    return;
                }
            }

            // Only a confirmed file choice starts an upload; cancelling the picker does nothing.
            var openDialog = new OpenFileDialog
            {
                Filter = "Sharelist Files (*.sharesdb)|*.sharesdb|All Files (*.*)|*.*",
                Title = "Select Sharelist to Upload"
            };

            if (openDialog.ShowDialog() == true)
            {
                await UploadSharelistFile(openDialog.FileName);
            }
        }

        /// <summary>
        /// Uploads the sharelist loaded in SharelistManager. If its metadata already carries an
        /// online ID above 0 it offers an update of that ID instead and returns either way;
        /// otherwise it asks for title, description and anonymity, exports to a temporary file,
        /// uploads it, records the returned ID and refreshes the list and user info.
        /// </summary>
        private async Task UploadCurrentSharelist()
        {
            try
            {
                // Get auth service from DatabaseServiceManager
                object authService = null;

                // Use reflection to access AuthService in a compatible way
                var authProperty = DatabaseServiceManager.Instance.GetType().GetProperty("AuthService");
                // When the manager has no AuthService property, or its value is not a
                // UserAuthenticationService, null is passed to the upload dialog and the result is
                // reported as not authenticated.
                if (authProperty != null)
                {
                    authService = authProperty.GetValue(DatabaseServiceManager.Instance);
                }

                // A null metadata or a null OnlineId makes this comparison false, so such a
                // sharelist takes the new-upload path.
                if (SharelistManager.Instance.CurrentMetadata?.OnlineId > 0)
                {
                    var updateDialog = new ThemedConfirmDialog("Update Existing Sharelist",
                        $"This sharelist has already been uploaded (ID: {SharelistManager.Instance.CurrentMetadata.OnlineId}).\n\n" +
                        "Do you want to update the online version?",
                        "Update", "Cancel")
                    {
                        Owner = this
                    };

                    if (updateDialog.ShowDialog() == true)
                    {
                        await UpdateExistingSharelist(SharelistManager.Instance.CurrentMetadata.OnlineId.Value);
                    }
                    // Returns whether or not the update was confirmed, so a sharelist with an
                    // online ID is never uploaded again as a new entry from here.
                    return;
                }

                // Show upload dialog with auth service (not database service)
                var result = SharelistAuthHelper.ShowUploadDialog(this, authService as UserAuthenticationService);

                // A null result means the upload dialog was cancelled, and nothing else happens.
                if (result.HasValue)
                {
                    var (title, description, forceAnonymous) = result.Value;

                    ShowLoading(true, "Preparing upload...");

                    var tempFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());
                    // ChangeExtension returns a different path with the .sharesdb extension, and
                    // the export writes to that path; nothing is created at either until then.
                    tempFile = System.IO.Path.ChangeExtension(tempFile, ".sharesdb");

                    // Metadata is created if missing so the title and description have somewhere
                    // to go; these values stay on the loaded sharelist's metadata even if the
                    // upload later fails.
                    if (SharelistManager.Instance.CurrentMetadata == null)
                    {
                        SharelistManager.Instance.CurrentMetadata = new SharelistMetadata();
                    }
                    // The service reads the title and description from the exported file's metadata.
                    SharelistManager.Instance.CurrentMetadata.Title = title;
                    SharelistManager.Instance.CurrentMetadata.Description = description;

                    var exported = await SharelistManager.Instance.ExportToFileAsync(
                        tempFile, SharelistManager.Instance.CurrentMetadata);

                    // A false export is turned into an exception so the catch below hides the
                    // overlay and shows the error.
                    if (!exported)
                    {
                        throw new Exception("Failed to export sharelist");
                    }

                    ShowLoading(true, "Uploading to database...");

                    // forceAnonymous comes from the upload dialog; the returned ID and message are
                    // passed to ShowUploadResult below.
                    var (id, message) = await _dbService.UploadSharelistAsync(tempFile, forceAnonymous: forceAnonymous);

                    // Storing the new ID links the loaded sharelist to its online copy, so the
                    // next upload of the current sharelist goes through the update offer above.
                    SharelistManager.Instance.CurrentMetadata.OnlineId = id;

                    // Clean up temp file
                    try { System.IO.File.Delete(tempFile); } catch { }

                    ShowLoading(false);

                    bool isAuthenticated = false;
                    // Reported as authenticated only when the upload was not forced anonymous and
                    // the auth service exposes an IsAuthenticated property that is true; the
                    // property is read by reflection and its value cast to bool.
                    if (authService != null && !forceAnonymous)
                    {
                        var authenticatedProperty = authService.GetType().GetProperty("IsAuthenticated");
                        if (authenticatedProperty != null)
                        {
                            isAuthenticated = (bool)authenticatedProperty.GetValue(authService);
                        }
                    }

                    SharelistAuthHelper.ShowUploadResult(this, id, message, isAuthenticated);

                    // The list is reloaded before the user info so the new upload appears under
                    // whatever filter is active.
                    await LoadSharelistsAsync();
                    await UpdateUserInfoAsync();
                }
            }
            catch (Exception ex)
            {
                ShowLoading(false);

                var errorDialog = new ThemedMessageDialog("Upload Error", $"Failed to upload sharelist: {ex.Message}")
                {
                    Owner = this
                };
                errorDialog.ShowDialog();
            }
        }

        /// <summary>
        /// Uploads a file chosen from disk without touching the loaded sharelist: its metadata is
        /// read, given the dialog's title and description, and written with the file's entries into
        /// a copy that is uploaded and then removed.
        /// </summary>
        private async Task UploadSharelistFile(string filePath)
        {
            try
            {
                object authService = null;

                var authProperty = DatabaseServiceManager.Instance.GetType().GetProperty("AuthService");
                if (authProperty != null)
                {
                    authService = authProperty.GetValue(DatabaseServiceManager.Instance);
                }

                var result = SharelistAuthHelper.ShowUploadDialog(this, authService as UserAuthenticationService);

                if (result.HasValue)
                {
                    var (title, description, forceAnonymous) = result.Value;

                    ShowLoading(true, "Uploading sharelist...");

                    // The title and description reach the row through a copy of the file with them in its metadata.
                    var metadata = SharelistManager.GetFileMetadata(filePath);
                    metadata.Title = title;
                    metadata.Description = description;
                    // A folder of its own keeps the file name (the row's file name) and never meets the picked file.
                    var tempDir = Directory.CreateTempSubdirectory("sharelist").FullName;
                    var tempFile = System.IO.Path.Combine(tempDir, System.IO.Path.GetFileName(filePath));
                    await SharelistManager.ExportToFileAsync(tempFile, metadata, SharelistManager.ReadEntries(filePath));
                    var (id, message) = await _dbService.UploadSharelistAsync(tempFile, forceAnonymous: forceAnonymous);
                    // The temporary folder and the copy in it are removed recursively; a failure
                    // to delete is ignored.
                    try { Directory.Delete(tempDir, true); } catch { }

                    ShowLoading(false);

                    bool isAuthenticated = false;
                    if (authService != null && !forceAnonymous)
                    {
                        var authenticatedProperty = authService.GetType().GetProperty("IsAuthenticated");
                        if (authenticatedProperty != null)
                        {
                            isAuthenticated = (bool)authenticatedProperty.GetValue(authService);
                        }
                    }

                    SharelistAuthHelper.ShowUploadResult(this, id, message, isAuthenticated);

                    await LoadSharelistsAsync();
                    await UpdateUserInfoAsync();
                }
            }
            catch (Exception ex)
            {
                ShowLoading(false);

                var errorDialog = new ThemedMessageDialog("Upload Error", $"Failed to upload sharelist: {ex.Message}")
                {
                    Owner = this
                };
                errorDialog.ShowDialog();
            }
        }

        /// <summary>
        /// Handles an Update row button whose Border carries the row's view model in Tag; any other
        /// sender is ignored.
        /// </summary>
        private async void UpdateButton_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border border && border.Tag is OnlineSharelistItemViewModel item)
            {
                await UpdateExistingSharelist(item.Id);
            }
        }


        /// <summary>
        /// Replaces an existing online sharelist, either with the loaded sharelist (exported with
        /// an incremented version) or with a file picked from disk. Sharelists the user owns are
        /// updated with a null key; any other needs a secret key, and an empty entry cancels.
        /// Callers are the row buttons, the already-uploaded branch of UploadCurrentSharelist and
        /// an "Update" action returned by AccountManagerDialog.
        /// </summary>
        private async Task UpdateExistingSharelist(int sharelistId)
        {
            try
            {
                // Check if user owns this sharelist
                object authService = null;
                var authProperty = DatabaseServiceManager.Instance.GetType().GetProperty("AuthService");
                if (authProperty != null)
                {
                    authService = authProperty.GetValue(DatabaseServiceManager.Instance);
                }


                var isUserSharelist = false;
                if (_dbService.IsUserSharelist(sharelistId))
                {
                    isUserSharelist = true;
                }

                // Always ask for secret key if not logged in or not owner
                string secretKey = null;
                // Ownership as _dbService reports it is the only thing that skips the key prompt;
                // owners send null as the key.
                bool needsSecretKey = !isUserSharelist;

                if (needsSecretKey)
                {
                    secretKey = SharelistAuthHelper.ShowSecretKeyDialog(this, "Update Sharelist",
                        "Enter your secret key to update this sharelist:");

                    if (string.IsNullOrEmpty(secretKey))
                    {
                        return; // User cancelled
                    }
                }

                // Only changes the wording of the confirmation: a sharelist already linked to the
                // loaded one is not named by number.
                var isLinkedToCurrent = SharelistManager.Instance.CurrentMetadata?.OnlineId == sharelistId;

                // With entries loaded, X cancels, "Use Current" exports the loaded sharelist and
                // "Browse File" picks a file; with none loaded only the file route is offered.
                if (SharelistManager.Instance.Entries.Count > 0)
                {
                    var confirmMessage = isLinkedToCurrent
                        ? "Do you want to update with your current loaded sharelist?\n\nThe version number will be automatically incremented.\n\n(Click X to cancel)"
                        : $"Do you want to update sharelist #{sharelistId} with your current loaded sharelist?\n\n" +
                          "The version number will be automatically incremented.\n\n(Click X to cancel)";

                    var confirmDialog = new ThemedConfirmDialog("Update Sharelist", confirmMessage,
                        "Use Current", "Browse File")
                    {
                        Owner = this
                    };

                    var useCurrentResult = confirmDialog.ShowDialog();
                    if (useCurrentResult == null)
                    {
                        return;
                    }
                    else if (useCurrentResult == true)
                    {
                        ShowLoading(true, "Preparing update...");

                        // Ensure metadata exists
                        if (SharelistManager.Instance.CurrentMetadata == null)
                        {
                            SharelistManager.Instance.CurrentMetadata = new SharelistMetadata();
                        }

                        // Increment version number
                        var currentVersion = SharelistManager.Instance.CurrentMetadata.Version ?? "1.0";
                        SharelistManager.Instance.CurrentMetadata.Version = IncrementVersion(currentVersion);
                        // ModifiedDate is set from local time and, unlike Version, is not put back
                        // if the update is refused.
                        SharelistManager.Instance.CurrentMetadata.ModifiedDate = DateTime.Now;

                        var tempFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());
                        tempFile = System.IO.Path.ChangeExtension(tempFile, ".sharesdb");

                        // Export with updated metadata
                        var exported = await SharelistManager.Instance.ExportToFileAsync(
                            tempFile, SharelistManager.Instance.CurrentMetadata);

                        if (!exported)
                        {
                            throw new Exception("Failed to export sharelist");
                        }

                        ShowLoading(true, "Updating sharelist...");

                        // A refused update leaves the version as it was, so a retry bumps it once.
                        try { await _dbService.UpdateSharelistAsync(sharelistId, tempFile, secretKey); }
                        catch { SharelistManager.Instance.CurrentMetadata.Version = currentVersion; throw; }

                        // Clean up temp file
                        try { System.IO.File.Delete(tempFile); } catch { }

                        ShowLoading(false);

                        // The account note is added only when the user is logged in and the
                        // service reports this sharelist as theirs.
                        bool isOwner = false;
                        if (authService != null)
                        {
                            var authenticatedProperty = authService.GetType().GetProperty("IsAuthenticated");
                            if (authenticatedProperty != null)
                            {
                                isOwner = (bool)authenticatedProperty.GetValue(authService);
                                isOwner = isOwner && _dbService.IsUserSharelist(sharelistId);
                            }
                        }

                        // Shows the version that was just sent, e.g. "1.1" when the metadata held
                        // "1.0" before.
                        var successMessage = "Sharelist updated successfully!\n\n" +
                                           $"Version: {SharelistManager.Instance.CurrentMetadata.Version}";

                        if (isOwner)
                        {
                            successMessage += "\n\nThis sharelist is linked to your account.";
                        }

                        var resultDialog = new ThemedMessageDialog("Update Complete", successMessage)
                        {
                            Owner = this
                        };
                        resultDialog.ShowDialog();

                        // Reloads so the updated row shows its new values.
                        await LoadSharelistsAsync();
                    }
                    else
                    {
                        var openDialog = new OpenFileDialog
                        {
                            Filter = "Sharelist Files (*.sharesdb)|*.sharesdb|All Files (*.*)|*.*",
                            Title = "Select Updated Sharelist File"
                        };

                        if (openDialog.ShowDialog() == true)
                        {
                            ShowLoading(true, "Updating sharelist...");

                            // The picked file is sent as it is: no version is incremented and the
                            // loaded sharelist's metadata is left alone.
                            await _dbService.UpdateSharelistAsync(sharelistId, openDialog.FileName, secretKey);

                            ShowLoading(false);

                            bool isOwner = false;
                            if (authService != null)
                            {
                                var authenticatedProperty = authService.GetType().GetProperty("IsAuthenticated");
                                if (authenticatedProperty != null)
                                {
                                    isOwner = (bool)authenticatedProperty.GetValue(authService);
                                    isOwner = isOwner && _dbService.IsUserSharelist(sharelistId);
                                }
                            }

                            var successMessage = "Sharelist updated successfully!";
                            if (isOwner)
                            {
                                successMessage += "\n\nThis sharelist is linked to your account.";
                            }

                            var resultDialog = new ThemedMessageDialog("Update Complete", successMessage)
                            {
                                Owner = this
                            };
                            resultDialog.ShowDialog();

                            await LoadSharelistsAsync();
                        }
                    }
                }
                else
                {
                    // Same file route as "Browse File" above, used when no entries are loaded.
                    var openDialog = new OpenFileDialog
                    {
                        Filter = "Sharelist Files (*.sharesdb)|*.sharesdb|All Files (*.*)|*.*",
                        Title = "Select Updated Sharelist File"
                    };

                    if (openDialog.ShowDialog() == true)
                    {
                        ShowLoading(true, "Updating sharelist...");

                        await _dbService.UpdateSharelistAsync(sharelistId, openDialog.FileName, secretKey);

                        ShowLoading(false);

                        bool isOwner = false;
                        if (authService != null)
                        {
                            var authenticatedProperty = authService.GetType().GetProperty("IsAuthenticated");
                            if (authenticatedProperty != null)
                            {
                                isOwner = (bool)authenticatedProperty.GetValue(authService);
                                isOwner = isOwner && _dbService.IsUserSharelist(sharelistId);
                            }
                        }

                        var successMessage = "Sharelist updated successfully!";
                        if (isOwner)
                        {
                            successMessage += "\n\nThis sharelist is linked to your account.";
                        }

                        var resultDialog = new ThemedMessageDialog("Update Complete", successMessage)
                        {
                            Owner = this
                        };
                        resultDialog.ShowDialog();

                        await LoadSharelistsAsync();
                    }
                }

            }
            catch (UnauthorizedAccessException)
            {
                // This catch must come before the general one, as C# rejects a catch clause placed
                // after one that already covers its type; an UnauthorizedAccessException from any
                // step gets the access-denied message.
                ShowLoading(false);

                var errorDialog = new ThemedMessageDialog("Access Denied",
                    "Invalid secret key. You don't have permission to update this sharelist.")
                {
                    Owner = this
                };
                errorDialog.ShowDialog();
            }
            catch (Exception ex)
            {
                ShowLoading(false);

                var errorDialog = new ThemedMessageDialog("Update Error", $"Failed to update sharelist: {ex.Message}")
                {
                    Owner = this
                };
                errorDialog.ShowDialog();
            }
        }

        /// <summary>
        /// Bumps a version string. "major.minor" with two integer parts adds 1 to minor and rolls
        /// over at 10, e.g. "1.0" gives "1.1", "1.9" gives "2.0", and "1.12" also gives "2.0" since
        /// 13 is at least 10. A single integer goes up by 1, so "3" gives "4". Anything else, such
        /// as "1.2.3", "v2" or an empty string, gives "1.1".
        /// </summary>
        private string IncrementVersion(string version)
        {
            if (string.IsNullOrEmpty(version))
                return "1.1";

            // Handle different version formats
            if (version.Contains("."))
            {
                var parts = version.Split('.');
                if (parts.Length == 2 &&
                    int.TryParse(parts[0], out int major) &&
                    int.TryParse(parts[1], out int minor))
                {
                    minor++;
                    // Any minor of 10 or more after the increment carries into major and resets to
                    // 0, so the result's minor is never above 9.
                    if (minor >= 10)
                    {
                        major++;
                        minor = 0;
                    }
                    return $"{major}.{minor}";
                }
            }

            // Try to parse as single number
            if (int.TryParse(version, out int singleVersion))
            {
                return (singleVersion + 1).ToString();
            }

            // Default fallback
            return "1.1";
        }

        /// <summary>
        /// Confirms, then asks non-owners for a secret key before deleting; cancelling either
        /// prompt changes nothing, and a successful delete reloads the list and the user count.
        /// </summary>
        private async void DeleteButton_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border border && border.Tag is OnlineSharelistItemViewModel item)
            {
                var confirmDialog = new ThemedConfirmDialog("Confirm Delete",
                    $"Are you sure you want to delete '{item.Title}'?\n\nThis action cannot be undone.",
                    "Delete", "Cancel")
                {
                    Owner = this
                };

                var result = confirmDialog.ShowDialog();

                if (result == true)
                {
                    try
                    {
                        // Check if user is logged in
                        object authService = null;
                        var authProperty = DatabaseServiceManager.Instance.GetType().GetProperty("AuthService");
                        if (authProperty != null)
                        {
                            authService = authProperty.GetValue(DatabaseServiceManager.Instance);
                        }


                        var isUserSharelist = false;
                        if (_dbService.IsUserSharelist(item.Id))
                        {
                            isUserSharelist = true;
                        }

                        // Always ask for secret key if not logged in or not owner
                        string secretKey = null;
                        bool needsSecretKey = !isUserSharelist;

                        // Same rule as for updates: owners send a null key, anyone else must enter
                        // one.
                        if (needsSecretKey)
                        {
                            secretKey = SharelistAuthHelper.ShowSecretKeyDialog(this, "Delete Sharelist",
                                "Enter your secret key to delete this sharelist:");

                            if (string.IsNullOrEmpty(secretKey))
                            {
                                return; // User cancelled
                            }
                        }

                        ShowLoading(true, "Deleting sharelist...");

                        // The row is not removed locally here; the reload after the success dialog
                        // rebuilds the list.
                        await _dbService.DeleteSharelistAsync(item.Id, secretKey);

                        ShowLoading(false);

                        var successDialog = new ThemedMessageDialog("Delete Complete", "Sharelist deleted successfully!")
                        {
                            Owner = this
                        };
                        successDialog.ShowDialog();

                        await LoadSharelistsAsync();
                        await UpdateUserInfoAsync();
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // Must precede the general catch for the same reason as in
                        // UpdateExistingSharelist; this exception is reported as a wrong key.
                        ShowLoading(false);

                        var errorDialog = new ThemedMessageDialog("Access Denied",
                            "Invalid secret key. You don't have permission to delete this sharelist.")
                        {
                            Owner = this
                        };
                        errorDialog.ShowDialog();
                    }
                    catch (Exception ex)
                    {
                        ShowLoading(false);

                        var errorDialog = new ThemedMessageDialog("Delete Error", $"Failed to delete sharelist: {ex.Message}")
                        {
                            Owner = this
                        };
                        errorDialog.ShowDialog();
                    }
                }
            }
        }

        /// <summary>
        /// Asks for a folder with the Windows Forms folder picker, downloads the row's sharelist
        /// into it and offers to import it now; cancelling the picker does nothing.
        /// </summary>
        private async void DownloadButton_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border border && border.Tag is OnlineSharelistItemViewModel item)
            {
                // Show folder browser for download location
                var folderDialog = new System.Windows.Forms.FolderBrowserDialog
                {
                    Description = "Select download location",
                    ShowNewFolderButton = true
                };

                if (folderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    try
                    {
                        ShowLoading(true, "Downloading sharelist...");

                        // The service returns the path it wrote, which is both shown in the prompt
                        // and handed out of the dialog.
                        var downloadPath = await _dbService.DownloadSharelistAsync(
                            item.Id,
                            folderDialog.SelectedPath
                        );

                        ShowLoading(false);

                        var confirmDialog = new ThemedConfirmDialog("Download Complete",
                            $"Downloaded successfully to:\n{downloadPath}\n\nDo you want to import it now?",
                            "Import", "Later")
                        {
                            Owner = this
                        };

                        var importNow = confirmDialog.ShowDialog();

                        // Import has an effect only when this dialog is owned by a MainWindow;
                        // otherwise choosing Import just closes the prompt. WPF allows setting
                        // DialogResult only on a window opened with ShowDialog and throws
                        // otherwise, which would land in the catch below.
                        if (importNow == true && Owner is MainWindow mainWindow)
                        {
                            this.DialogResult = true;
                            // Tag carries the downloaded path out of the dialog alongside
                            // DialogResult true.
                            this.Tag = downloadPath;
                            Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        ShowLoading(false);

                        var errorDialog = new ThemedMessageDialog("Download Error",
                            $"Failed to download sharelist: {ex.Message}")
                        {
                            Owner = this
                        };
                        errorDialog.ShowDialog();
                    }
                }
            }
        }

        /// <summary>
        /// Switches the view to the user's own sharelists and keeps the checkbox in step with the
        /// field.
        /// </summary>
        private async void MySharelistsButton_Click(object sender, MouseButtonEventArgs e)
        {
            _showOnlyMine = true;
            ShowOnlyMineCheckBox.IsChecked = true;
            await LoadSharelistsAsync();
        }

        private async void ShowOnlyMineCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // An indeterminate (null) checkbox counts as unchecked.
            _showOnlyMine = ShowOnlyMineCheckBox.IsChecked ?? false;
            await LoadSharelistsAsync();
        }

        /// <summary>
        /// AccountManagerDialog works on this dialog's service instance. Only when it returns true
        /// is its Tag checked for a requested action, and the user info and list are then refreshed
        /// whether or not an action ran.
        /// </summary>
        private async void ManageKeysButton_Click(object sender, RoutedEventArgs e)
        {
            var manageDialog = new AccountManagerDialog(_dbService)
            {
                Owner = this
            };

            if (manageDialog.ShowDialog() == true)
            {
                // Check if an action was requested
                if (manageDialog.Tag != null)
                {
                    try
                    {
                        // Tag is read dynamically; an object without Action or SharelistId raises
                        // a binder exception that the catch below shows as an error. Only an
                        // "Update" action with an ID above 0 is acted on.
                        dynamic actionInfo = manageDialog.Tag;

                        if (actionInfo.Action == "Update" && actionInfo.SharelistId > 0)
                        {
                            await UpdateExistingSharelist((int)actionInfo.SharelistId);
                        }
                    }
                    catch (Exception ex)
                    {
                        var errorDialog = new ThemedMessageDialog("Error", $"Failed to perform action: {ex.Message}")
                        {
                            Owner = this
                        };
                        errorDialog.ShowDialog();
                    }
                }

                await UpdateUserInfoAsync();
                await LoadSharelistsAsync();
            }
        }

        private async void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            // Searching starts again from page 1; an empty box clears the filter, which also lets
            // live inserts of new uploads resume.
            _searchQuery = SearchTextBox.Text;
            _currentPage = 1;
            await LoadSharelistsAsync();
        }

        private async void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter runs the same search as the button; other keys are ignored.
            if (e.Key == Key.Enter)
            {
                _searchQuery = SearchTextBox.Text;
                _currentPage = 1;
                await LoadSharelistsAsync();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // The subscription is disposed before the service it came from, and both fields are
            // nulled afterwards.
            base.OnClosed(e);


            if (_realtimeSubscription != null)
            {
                _realtimeSubscription.Dispose();
                _realtimeSubscription = null;
            }

            if (_dbService != null)
            {
                _dbService.Dispose();
                _dbService = null;
            }
        }

        /// <summary>
        /// XAML Click handlers need the RoutedEventHandler signature, so the buttons in the item
        /// template land on this overload, which hands the click on to the MouseButtonEventArgs one
        /// above (download, then the offer to import it now), as Update and Delete do.
        /// </summary>
        private void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is OnlineSharelistItemViewModel item)
            {
                var border = new Border { Tag = item };
                // null is passed as the event args because the Border handler reads only the
                // sender.
                DownloadButton_Click(border, null);
            }
        }

        /// <summary>
        /// Same wrapping as the download overload: the button's Tag item is placed on a new Border
        /// so the Border-based update handler accepts it.
        /// </summary>
        private async void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is OnlineSharelistItemViewModel item)
            {
                var border = new Border { Tag = item };
                UpdateButton_Click(border, null);
            }
        }

        /// <summary>
        /// Routes a Delete button click to the Border-based handler the same way; the confirmation
        /// and key prompts happen there.
        /// </summary>
        private async void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is OnlineSharelistItemViewModel item)
            {
                var border = new Border { Tag = item };
                DeleteButton_Click(border, null);
            }
        }
    }
}
