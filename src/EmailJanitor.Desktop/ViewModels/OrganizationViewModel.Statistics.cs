/*
 * Loads an account's lifetime organization statistics in the background. It uses the same version
 * and session checks as the other settings loads and chains each task into _statisticsLoadTask so
 * it can be awaited on shutdown.
 */
using EmailJanitor.Abstractions;
using System;
using System.Threading.Tasks;

namespace EmailJanitor.Desktop.ViewModels;

public sealed partial class OrganizationViewModel
{
    /// <summary>
    /// Unlike the other loads there is no loading flag; only the previous error status is cleared.
    /// </summary>
    private void BeginStatisticsLoad(ConnectedAccountContext account)
    {
        int loadVersion = ++_statisticsLoadVersion;
        StatisticsStatus = string.Empty;

        Task loadTask = LoadStatisticsAsync(account, loadVersion);
        _statisticsLoadTask = Task.WhenAll(_statisticsLoadTask, loadTask);
    }

    private async Task LoadStatisticsAsync(ConnectedAccountContext account, int loadVersion)
    {
        try
        {
            OrganizationStatisticsSnapshot statistics =
                await _statisticsStore.LoadAsync(account.AccountId, _lifetime.Token);

            if (!IsCurrentStatisticsLoad(account, loadVersion))
            {
                return;
            }

            // The second argument is whether the view is in the Completed state at the moment the
            // snapshot arrives.
            ApplyStatisticsSnapshot(statistics, State == OrganizationUiState.Completed);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch
        {
            // A failure only sets the status text; values already shown are left in place.
            if (IsCurrentStatisticsLoad(account, loadVersion))
            {
                StatisticsStatus = "Lifetime Organization statistics could not be loaded. Current-run results are still available.";
            }
        }
    }

    private bool IsCurrentStatisticsLoad(ConnectedAccountContext account, int loadVersion)
        => loadVersion == _statisticsLoadVersion
            && Account is not null
            && Account.SessionId == account.SessionId;
}
