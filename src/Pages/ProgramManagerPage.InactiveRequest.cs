/*
 * Moves the given rows to inactive or back to active through one setAppsInactive engine request.
 * Only one operation runs at a time: a non-null _operationCancellation marks one in progress, and
 * action buttons are disabled until it ends. On success the store is reloaded and null is
 * returned. Engine failure, cancellation or any exception is passed to AfterUncertainChange along
 * with whether the change had already been confirmed, and its message is returned. The finally
 * block always clears the token and re-enables buttons unless an update is in progress.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

using PortableManager.App.Controls;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Pages
{
    public sealed partial class ProgramManagerPage : UserControl, INavigationPage
    {
        private async Task<string> SetInactiveWork(List<AppItem> rows, bool inactive)
        {
            // Returns before the try block, so the running operation's token and button state are
            // left untouched.
            if (_operationCancellation != null) return "다른 작업이 진행 중입니다";
            _operationCancellation = new CancellationTokenSource();
            SetActionButtonsEnabled(false);
            _status.Text = inactive ? "선택한 항목을 비활성으로 옮기는 중..." : "선택한 항목을 활성화하는 중...";
            bool mutated = false;
            try
            {
                var r = new EngineRequest { Action = "setAppsInactive" };
                var idx = new List<int>(); var names = new List<string>(); var engineIds = new List<string>();
                // The three arrays are filled in row order, so position i in each one describes
                // the same row; a null name or id is sent as an empty string.
                foreach (AppItem row in rows) { idx.Add(row.Index); names.Add(row.Name ?? ""); engineIds.Add(row.EngineId ?? ""); }
                r.Data["Indices"] = idx.ToArray();
                r.Data["ExpectedNames"] = names.ToArray();
                r.Data["ExpectedIds"] = engineIds.ToArray();
                r.Data[InactiveListPurpose] = inactive;
                AppDiagnostics.Perf("INACTIVE engine-request n=" + rows.Count + " inactive=" + inactive);
                var response = await _engine.ExecuteAsync(r, _operationCancellation.Token);
                AppDiagnostics.Perf("INACTIVE engine-answer success=" + response.Success);
                if (!response.Success)
                    return AfterUncertainChange(rows, inactive, ProgramShareCodec.EngineMessage(response.Message, "다시 시도하세요."), false);
                // mutated becomes true only after the engine reports success, so an exception
                // thrown by Reload is reported as a change that did happen.
                mutated = true;
                _store.Reload(true);
                AppDiagnostics.Perf("INACTIVE reloaded");
                return null;
            }
            catch (OperationCanceledException)
            {
                return AfterUncertainChange(rows, inactive, "취소되었습니다", mutated);
            }
            catch (Exception ex)
            {
                return AfterUncertainChange(rows, inactive, ex.Message, mutated);
            }
            finally
            {
                _operationCancellation.Dispose();
                _operationCancellation = null;
                // Buttons stay disabled if an update started while this request ran.
                SetActionButtonsEnabled(!_updateInProgress);
            }
        }

        internal enum StatusView
        {
            All, UpdateWork, NewVersion, InstallNeeded, SameVersionWork, Latest, Failed, Unchecked
        }
    }
}
