/*
 * Answers two questions for the host about the program manager page, then turns a finished update
 * batch into post-update check work. First, whether the user is in the middle of something: an
 * open menu, the search popup, or focus in an editable control. Second, whether a page rebuild
 * should wait. ApplyPostUpdateStates applies each successful item's post-check to the store, lists
 * ids that went stale, and snapshots the engine id, record key, version and job sequence of each
 * affected row. CurrentPostCheckRow later uses that snapshot to confirm a row is still the same
 * one before a check result is used for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PortableManager.App.Controls;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Pages
{
    public sealed partial class ProgramManagerPage
    {
        /// <summary>
        /// Menus and the search popup are checked before ContainsFocus, so they count as open even
        /// when the page itself does not hold focus.
        /// </summary>
        internal bool InteractionOpen
        {
            get
            {
                ContextMenuStrip[] menus = new ContextMenuStrip[] { _categoryMenu, _sortMenu, _moreMenu, _managerMenu, _inactiveMenu, _linkMenu, _linkMoreMenu };
                for (int i = 0; i < menus.Length; i++)
                {
                    var menu = menus[i];
                    // Null or disposed menus are skipped, so a menu torn down during a rebuild is
                    // not read.
                    if (menu != null && !menu.IsDisposed && menu.Visible) return true;
                }
                if (_searchPopupOpen) return true;
                if (!this.ContainsFocus) return false;
                Control focused;
                // Where user32 is missing (Mono) no interaction is taken to be open.
                try { focused = Control.FromChildHandle(GetFocusedHandle()); } catch (Exception) { return false; }
                // Only editable controls count; focus on the grid, a button or any other control
                // does not mark an interaction as open.
                return focused is TextBoxBase || focused is ComboBox;
            }
        }

        /// <summary>
        /// True while any operation could still touch the rows: an update, a live cancellation
        /// source, a running post-update or version check, an unsaved order change, or a link being
        /// opened.
        /// </summary>
        internal bool BusyForPageRebuild
        {
            get
            {
                return _updateInProgress || _operationCancellation != null || _postUpdateChecksRunning > 0 || _checks.IsRunning || HasPendingOrderSave || _linkOpening;
            }
        }

        internal List<AppItem> LastPostUpdateCheckTargets { get; private set; }

        internal List<string> LastPostUpdateStale { get; private set; }

        internal List<string> LastPostUpdateCheckSkipped { get; private set; }

        /// <summary>
        /// Only succeeded items that carry a PostCheck reach the store. A store exception is logged
        /// and treated as Undecided, so that item is skipped. A Stale outcome is reported only when
        /// the row no longer shows its pre-job state; otherwise it is queued like any other decided
        /// outcome. A null batch returns an empty list.
        /// </summary>
        List<PendingPostCheck> ApplyPostUpdateStates(UpdateBatchResult batch)
        {
            var pending = new List<PendingPostCheck>();
            var stale = new List<string>();
            // Reset first, so a null batch or a run with nothing stale leaves null rather than the
            // previous run's list.
            LastPostUpdateStale = null;
            if (batch == null) return pending;
            foreach (UpdateItemResult item in batch.Items)
            {
                if (!item.Succeeded) continue;
                PostUpdateOutcome outcome = PostUpdateOutcome.Undecided;
                try { if (item.PostCheck != null) outcome = _store.ApplyPostUpdate(item.Id, item.PostCheck, _updateJobSequence); }
                catch (Exception ex) { AppDiagnostics.LogException("ApplyPostUpdateStates", ex); }
                if (outcome == PostUpdateOutcome.Undecided) continue;
                AppItem row = FindRowById(item.Id);
                if (outcome == PostUpdateOutcome.Stale && !ShowsProgramBeforeJob(row)) { stale.Add(item.Id ?? ""); continue; }
                if (row == null) continue;
                bool dup = false;
                // Rows are compared by reference, so two batch items that resolve to the same row
                // queue one check.
                foreach (var existing in pending) if (ReferenceEquals(existing.Row, row)) { dup = true; break; }
                if (!dup) pending.Add(new PendingPostCheck { Row = row, Id = (row.EngineId ?? "").Trim(), RecordKey = row.RecordKey ?? "", Version = row.CurrentVersion ?? "", JobSequence = _updateJobSequence });
            }
            if (stale.Count > 0) LastPostUpdateStale = stale;
            return pending;
        }

        bool ShowsProgramBeforeJob(AppItem row)
        {
            if (row == null || _updateJobBefore == null || row.ResultSequence > _updateJobSequence) return false;
            string version;
            if (!_updateJobBefore.TryGetValue((row.EngineId ?? "").Trim(), out version)) return false;
            return string.Equals(version, (row.RecordKey ?? "") + "\u001E" + (row.CurrentVersion ?? "").Trim(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Matches only managed, active rows by trimmed id, ignoring case; a blank id yields null.
        /// </summary>
        AppItem FindRowById(string engineId)
        {
            if (string.IsNullOrWhiteSpace(engineId)) return null;
            AppItem match = null;
            foreach (AppItem row in _store.Items)
            {
                if (!row.IsManaged || row.IsInactive) continue;
                if (!string.Equals((row.EngineId ?? "").Trim(), engineId.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                // A second match makes the id ambiguous, so null is returned rather than an
                // arbitrary row.
                if (match != null) return null;
                match = row;
            }
            return match;
        }

        Task StartPostUpdateCheck(List<PendingPostCheck> pending)
        {
            LastPostUpdateCheckSkipped = null;
            // Returns a null Task when nothing is queued, and callers must allow for that; the
            // targets list is cleared in the same case.
            if (pending == null || pending.Count == 0) { LastPostUpdateCheckTargets = null; return null; }
            var targets = new List<AppItem>();
            foreach (PendingPostCheck p in pending) targets.Add(p.Row);
            LastPostUpdateCheckTargets = targets;
            return RunPostUpdateChecksAsync(pending);
        }

        /// <summary>
        /// Resolves the row again and returns it only if its record key (ordinal), trimmed version
        /// (ignoring case) and result sequence still fit the snapshot. Otherwise it returns null,
        /// so a check never lands on a row that changed or was re-checked after the job.
        /// </summary>
        AppItem CurrentPostCheckRow(PendingPostCheck p)
        {
            AppItem row = FindRowById(p.Id);
            if (row == null) return null;
            if (!string.Equals(row.RecordKey ?? "", p.RecordKey, StringComparison.Ordinal)) return null;
            if (!string.Equals((row.CurrentVersion ?? "").Trim(), (p.Version ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return null;
            if (row.ResultSequence > p.JobSequence) return null;
            return row;
        }

        void AppendPostCheckOutcome(List<string> bucket, string id)
        {
            // A blank id is recorded with a fixed placeholder label so every outcome still appears
            // in the list.
            bucket.Add(string.IsNullOrWhiteSpace(id) ? "(항목)" : id.Trim());
        }
    }
}
