/*
 * Shuts the view model down: it cancels the lifetime token and running operations, waits for every
 * chained load and save to settle, and then disposes the token source.
 */
using System;
using System.Threading.Tasks;

namespace EmailJanitor.Desktop.ViewModels;

public sealed partial class OrganizationViewModel : IAsyncDisposable
{
    public async ValueTask DisposeAsync()
    {
        _lifetime.Cancel();
        CancelOperation();
        CancelMailboxRead();
        CancelReviewPreviewRead();

        try
        {
            await Task.WhenAll(
                _customFolderLoadTask,
                _customFolderMutationTask,
                _statisticsLoadTask,
                _dailyCutoffLoadTask,
                _dailyCutoffSaveTask,
                _dailyScheduleLoadTask,
                _dailyScheduleSaveTask).ConfigureAwait(false);
        }
        catch
        {
            // Pending loads and saves may fault or be canceled during shutdown.
        }

        // The token source is disposed last, after the pending tasks that use its token have
        // finished.
        _lifetime.Dispose();
    }
}
