/*
 * Routes the page's toolbar buttons to download, update, sort and inspector actions, and picks a
 * default action from the list purpose, the grid selection and the store's status counts.
 * RefreshUpdateCapability asks the engine, or a one-shot CapabilitySource, whether real updates
 * are allowed, stores that flag and a lock reason in shared fields, then reapplies them to the
 * buttons. Handlers are async void and await the page's other async helpers.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using PortableManager.App;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Pages
{
    public sealed partial class ProgramManagerPage : UserControl, INavigationPage
    {

        private async void DownloadButton_Click(object sender, EventArgs e)
        {
            // Ordinal, case-sensitive match, so only a list purpose of exactly "Installer"
            // downloads.
            if (string.Equals(_listPurpose, "Installer", StringComparison.Ordinal))
            {
                await DownloadInstallersAsync();
            }
        }

        private async void UpdateButton_Click(object sender, EventArgs e)
        {
            if (IsManagedList)
            {
                // False runs a normal update; ForceUpdateButton_Click passes true for a forced
                // one.
                await RunUpdateAsync(false);
            }
        }

        private async void ForceUpdateButton_Click(object sender, EventArgs e)
        {
            if (IsManagedList)
            {
                await RunUpdateAsync(true);
            }
        }

        private async void SortButton_Click(object sender, EventArgs e)
        {
            await SortByNameAsync();
        }

        /// <summary>
        /// Cases are tried in order and the first that applies wins.
        /// </summary>
        private async Task RunDefaultActionAsync()
        {
            if (_listPurpose == "Installer" && _grid.SelectedCount > 0)
            {
                await DownloadInstallersAsync();
                return;
            }

            if (!IsManagedList)
            {
                await CheckLatestVersionsAsync(true);
                return;
            }

            int actionableCount = 0;
            foreach (AppItem item in _grid.SelectedItems)
            {
                if (AppStatusInfo.IsActionable(item.Status))
                {
                    actionableCount++;
                }
            }

            // When selected rows are actionable but the update button is disabled, the method does
            // nothing and skips the later fallbacks.
            if (actionableCount > 0)
            {
                if (_update.Enabled)
                {
                    await RunUpdateAsync(false);
                }
                return;
            }

            // Store-wide totals of four statuses, not just the selection.
            int pendingCount = _store.Count(AppStatus.UpdateAvailable, "")
                + _store.Count(AppStatus.InstallNeeded, "")
                + _store.Count(AppStatus.Reapply, "")
                + _store.Count(AppStatus.Repair, "");
            if (pendingCount > 0)
            {
                // Pending work exists, so rows are selected for the user rather than acted on.
                SelectRowsByCheckStatus(true);
                return;
            }

            await CheckLatestVersionsAsync(true);
        }

        private async void RefreshUpdateCapability()
        {
            try
            {
                Func<Task<EngineResponse>> source = CapabilitySource;
                // Cleared before use so the source is consumed once and later refreshes query the
                // engine.
                CapabilitySource = null;

                EngineResponse response;
                if (source != null)
                {
                    response = await source();
                }
                else
                {
                    response = await _engine.ExecuteAsync(new EngineRequest { Action = "updateCapability" }, CancellationToken.None);
                }

                _realUpdatesAllowed = response.Success && EngineData.Boolean(response.Data, "AllowRealUpdates", false);
                // A failed response leaves updates disallowed and uses its message as the lock
                // reason.
                _updateLockReason = response.Success ? EngineData.String(response.Data, "LockReason", "") : response.Message;
            }
            catch (Exception ex)
            {
                _realUpdatesAllowed = false;
                _updateLockReason = ex.Message;
            }

            // The awaited call can finish after the control is disposed, so no UI is touched then.
            if (IsDisposed)
            {
                return;
            }

            ApplyUpdateCapabilityToButtons();
            // The lock reason is not shown while an update is running, so it does not overwrite
            // progress text.
            if (!_realUpdatesAllowed && !string.IsNullOrWhiteSpace(_updateLockReason) && !_updateInProgress)
            {
                _status.Text = _updateLockReason;
            }
        }

        private async void InspectorButton_Click(object sender, EventArgs e)
        {
            if (_inspectorOpen)
            {
                // The inspector closes only if leaving the editor succeeds; otherwise it stays
                // open.
                if (await TryLeaveEditorAsync())
                {
                    _editingRow = null;
                    _editor.LoadApp(null);
                    SetEditorPaneVisible(false);
                    _status.Text = "목록 보기";
                }
                return;
            }

            SetEditorPaneVisible(true);
            ShowInspectorDetails();
        }

    }
}
