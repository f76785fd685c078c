/*
 * Keeps each account's list of custom destination folders, which together with the default folders
 * and Trash makes up DestinationOptions. A load replaces the list for the connected account.
 * Adding a folder saves the full custom list to the store. Removing a folder first asks the
 * organization service to delete the server folder and then saves the remaining names. Loads use a
 * version counter and a session id to drop stale results, while add and remove only check that the
 * same session is still connected. Store writes are chained into _customFolderMutationTask, and
 * loads into _customFolderLoadTask, so pending work can be awaited later.
 */
using EmailJanitor.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace EmailJanitor.Desktop.ViewModels;

public sealed partial class OrganizationViewModel
{
    private void BeginCustomFolderLoad(ConnectedAccountContext account)
    {
        int loadVersion = ++_customFolderLoadVersion;
        // Resetting before the load means custom folders from an earlier account are not offered
        // while the new list loads; if the load fails, these defaults remain.
        ResetDestinationOptions();
        ClearCustomFolderStatus();
        IsCustomFolderLoading = true;

        Task loadTask = LoadCustomFoldersAsync(account, loadVersion);
        _customFolderLoadTask = Task.WhenAll(_customFolderLoadTask, loadTask);
    }

    private async Task LoadCustomFoldersAsync(ConnectedAccountContext account, int loadVersion)
    {
        try
        {
            IReadOnlyList<string> names =
                await _customFolderStore.LoadAsync(account.AccountId, _lifetime.Token);

            if (!IsCurrentCustomFolderLoad(account, loadVersion))
            {
                return;
            }

            ApplyCustomFolderNames(names);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch
        {
            // The defaults set before loading stay in place, which is what the message tells the
            // user.
            if (IsCurrentCustomFolderLoad(account, loadVersion))
            {
                SetCustomFolderStatus(
                    "Saved custom folders could not be loaded. The default folders are still available.",
                    isError: true);
            }
        }
        finally
        {
            if (IsCurrentCustomFolderLoad(account, loadVersion))
            {
                IsCustomFolderLoading = false;
            }
        }
    }

    private bool IsCurrentCustomFolderLoad(ConnectedAccountContext account, int loadVersion)
        => loadVersion == _customFolderLoadVersion
            && Account is not null
            && Account.SessionId == account.SessionId;

    /// <summary>
    /// Adding is blocked while any load, save or delete runs, so writes of the full list do not
    /// overlap, and while a dialog is open.
    /// </summary>
    private bool CanAddCustomFolder()
        => IsReady
            && IsAvailable
            && !IsAnyDialogOpen
            && !IsCustomFolderLoading
            && !IsCustomFolderSaving
            && !IsCustomFolderDeleting
            && !string.IsNullOrWhiteSpace(NewCustomFolderName);

    private async Task AddCustomFolderAsync()
    {
        ConnectedAccountContext? account = Account;
        if (account is null)
        {
            SetCustomFolderStatus("Connect the account before adding a folder.", isError: true);
            return;
        }

        // Only the normalized form is checked and saved; the policy's own validation message is
        // shown unchanged.
        if (!OrganizationFolderNamePolicy.TryNormalizeCustomName(
            NewCustomFolderName,
            out string normalizedName,
            out string validationMessage))
        {
            SetCustomFolderStatus(validationMessage, isError: true);
            return;
        }

        // The name is compared against every option, defaults and Trash included, ignoring case,
        // so a custom name cannot duplicate a built-in destination.
        if (DestinationOptions.Any(option => string.Equals(
            option.DisplayName,
            normalizedName,
            StringComparison.OrdinalIgnoreCase)))
        {
            SetCustomFolderStatus("That destination is already available.", isError: true);
            return;
        }

        // The store receives the complete custom list, not just the new name. For example,
        // existing Receipts and travel plus a new Bills give Bills, Receipts, travel in
        // case-insensitive order.
        string[] customNames = DestinationOptions
            .Where(option => option.IsCustom)
            .Select(option => option.DisplayName)
            .Append(normalizedName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        IsCustomFolderSaving = true;
        try
        {
            Task saveTask = _customFolderStore.SaveAsync(account.AccountId, customNames, _lifetime.Token);
            _customFolderMutationTask = Task.WhenAll(_customFolderMutationTask, saveTask);
            await saveTask;

            // There is no version counter here: the result is dropped only if the session changed
            // during the save.
            if (Account is null || Account.SessionId != account.SessionId)
            {
                return;
            }

            // Applied from the saved array, so the view shows exactly the list that was stored.
            ApplyCustomFolderNames(customNames);
            NewCustomFolderName = string.Empty;
            SetCustomFolderStatus(
                $"{normalizedName} is available for this account. It will be created only when a confirmed plan uses it.",
                isError: false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch
        {
            if (Account is not null && Account.SessionId == account.SessionId)
            {
                SetCustomFolderStatus(
                    "The folder name could not be saved. No server folder was created.",
                    isError: true);
            }
        }
        finally
        {
            // Cleared on every path, including the early return for a changed session.
            IsCustomFolderSaving = false;
        }
    }

    private bool CanRequestRemoveCustomFolder(ProFolderOption option)
        => option.IsCustom
            && IsReady
            && IsAvailable
            && !IsAnyDialogOpen
            && !IsCustomFolderLoading
            && !IsCustomFolderSaving
            && !IsCustomFolderDeleting;

    /// <summary>
    /// The guard is checked again for this option; the option is held until the confirmation is
    /// confirmed or canceled.
    /// </summary>
    private void RequestRemoveCustomFolder(ProFolderOption option)
    {
        if (!CanRequestRemoveCustomFolder(option))
        {
            return;
        }

        ClearCustomFolderStatus();
        _pendingCustomFolderDeletion = option;
        IsCustomFolderDeleteConfirmationOpen = true;
    }

    private bool CanConfirmRemoveCustomFolder()
        => IsCustomFolderDeleteConfirmationOpen
            && !IsCustomFolderDeleting
            && _pendingCustomFolderDeletion is not null
            && IsAvailable;

    private async Task ConfirmRemoveCustomFolderAsync()
    {
        ConnectedAccountContext? account = Account;
        ProFolderOption? option = _pendingCustomFolderDeletion;
        // The account and pending option are captured before any await, so later state changes
        // cannot change which folder is removed.
        if (!CanConfirmRemoveCustomFolder() || account is null || option is null)
        {
            return;
        }

        IsCustomFolderDeleting = true;
        try
        {
            // The server folder is handled before the stored list changes; ConfigureAwait(true)
            // resumes on the captured context because view state is updated afterwards.
            OrganizationFolderDeletionResult result = await _organizationService
                .DeleteCustomOrganizationFolderAsync(option.DisplayName, _lifetime.Token)
                .ConfigureAwait(true);
            if (Account is null || Account.SessionId != account.SessionId)
            {
                return;
            }

            if (result.Status is OrganizationFolderDeletionStatus.NotEmpty)
            {
                // The count is formatted with N0 in the current culture, and the plural s is added
                // for any count other than 1, so 1 gives "1 message" and 3 gives "3 messages".
                SetCustomFolderStatus(
                    $"{option.DisplayName} was not removed because the server folder contains {result.MessageCount:N0} message{(result.MessageCount == 1 ? string.Empty : "s")}. The folder was left unchanged.",
                    isError: true);
                return;
            }

            // Only Deleted and NotFound go on to update the stored list; any other status leaves
            // both the server and the list as they were.
            if (result.Status is not (OrganizationFolderDeletionStatus.Deleted or OrganizationFolderDeletionStatus.NotFound))
            {
                SetCustomFolderStatus($"{option.DisplayName} cannot be removed. Nothing was changed.", isError: true);
                return;
            }

            // The list is rebuilt without this option, matched ignoring case. If this save fails,
            // the server folder may already be gone, which is why the catch asks the user to check
            // it.
            string[] remainingNames = DestinationOptions
                .Where(destination => destination.IsCustom
                    && !string.Equals(destination.DisplayName, option.DisplayName, StringComparison.OrdinalIgnoreCase))
                .Select(destination => destination.DisplayName)
                .ToArray();
            Task saveTask = _customFolderStore.SaveAsync(account.AccountId, remainingNames, _lifetime.Token);
            _customFolderMutationTask = Task.WhenAll(_customFolderMutationTask, saveTask);
            await saveTask.ConfigureAwait(true);

            if (Account is null || Account.SessionId != account.SessionId)
            {
                return;
            }

            ApplyCustomFolderNames(remainingNames);
            SetCustomFolderStatus(
                result.Status == OrganizationFolderDeletionStatus.Deleted
                    ? $"{option.DisplayName} was removed, and its empty server folder was deleted."
                    : $"{option.DisplayName} was removed. No server folder existed for it.",
                isError: false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch
        {
            if (Account is not null && Account.SessionId == account.SessionId)
            {
                SetCustomFolderStatus(
                    $"{option.DisplayName} could not be removed safely. Check the server folder before trying again.",
                    isError: true);
            }
        }
        finally
        {
            // Runs on every path, so the confirmation closes and the pending option is cleared
            // even after an error or a changed session.
            IsCustomFolderDeleting = false;
            CancelRemoveCustomFolder();
        }
    }

    private void CancelRemoveCustomFolder()
    {
        _pendingCustomFolderDeletion = null;
        IsCustomFolderDeleteConfirmationOpen = false;
    }

    private void ClearCustomFolderStatus()
    {
        IsCustomFolderStatusError = false;
        CustomFolderStatus = string.Empty;
    }

    private void SetCustomFolderStatus(string message, bool isError)
    {
        IsCustomFolderStatusError = isError;
        CustomFolderStatus = message;
    }

    /// <summary>
    /// With an empty list only the default folders and Trash remain.
    /// </summary>
    private void ResetDestinationOptions() => ApplyCustomFolderNames([]);

    /// <summary>
    /// Rebuilds the shared destination vocabulary in place: the default folders,
    /// the account's valid custom folders, then Trash.
    /// </summary>
    private void ApplyCustomFolderNames(IReadOnlyCollection<string> names)
    {
        // Names that fail the policy are skipped, but the remaining names go to CreateCustom as
        // stored, not in normalized form; among names differing only in case, the first one is
        // kept.
        ProFolderOption[] customOptions = names
            .Where(name => OrganizationFolderNamePolicy.TryNormalizeCustomName(name, out _, out _))
            .Select(ProFolderOption.CreateCustom)
            .DistinctBy(option => option.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Trash is filtered out of the defaults and appended after the custom folders, so it is
        // always the last option.
        DestinationOptions.Clear();
        foreach (ProFolderOption option in ProFolderOption.LockedDefaults
            .Where(option => !option.IsTrash)
            .Concat(customOptions)
            .Append(ProFolderOption.Trash))
        {
            DestinationOptions.Add(option);
        }
    }
}
