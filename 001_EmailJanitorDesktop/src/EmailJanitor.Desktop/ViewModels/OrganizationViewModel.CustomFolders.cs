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

            if (!IsCurrentFolderLoad(account, loadVersion))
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
            if (IsCurrentFolderLoad(account, loadVersion))
            {
                SetCustomFolderStatus(
                    "Saved custom folders could not be loaded. The default folders are still available.",
                    isError: true);
            }
        }
        finally
        {
            if (IsCurrentFolderLoad(account, loadVersion))
            {
                IsCustomFolderLoading = false;
            }
        }
    }

    private bool IsCurrentFolderLoad(ConnectedAccountContext account, int loadVersion)
        => loadVersion == _customFolderLoadVersion
            && Account is not null
            && Account.SessionId == account.SessionId;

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

        if (!OrganizationFolderNamePolicy.TryNormalizeCustomName(
            NewCustomFolderName,
            out string normalizedName,
            out string validationMessage))
        {
            SetCustomFolderStatus(validationMessage, isError: true);
            return;
        }

        if (DestinationOptions.Any(option => string.Equals(
            option.DisplayName,
            normalizedName,
            StringComparison.OrdinalIgnoreCase)))
        {
            SetCustomFolderStatus("That destination is already available.", isError: true);
            return;
        }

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

            if (Account is null || Account.SessionId != account.SessionId)
            {
                return;
            }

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
}
