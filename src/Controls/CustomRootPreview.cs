using System;
using System.Collections;
using System.Collections.Generic;

using PortableManager.App.Engine;

namespace PortableManager.App.Controls
{
    /// <summary>
    /// One program of the custom-root plan: its install path now and under the new root.
    /// </summary>
    internal sealed class CustomRootPreviewRow
    {
        public int Index;
        public string Name = "";
        public string Id = "";
        // Change, Same or Blocked.
        public string Status = "";
        public bool Blocked;
        public string Reason = "";
        // The stored setting (as written to the config) and its absolute form.
        public string OldPath = "";
        public string OldFull = "";
        public string NewPath = "";
        public string NewFull = "";
        public bool WillMove;

        public bool Same { get { return string.Equals(Status, "Same", StringComparison.OrdinalIgnoreCase); } }

        /// <summary>
        /// Blocked wins over Same, so a row the engine refused never reads as "unchanged".
        /// </summary>
        public string Label(bool move)
        {
            if (Blocked) return "막힘";
            if (Same) return "그대로";
            return move ? (WillMove ? "이동" : "경로 변경") : "경로 변경";
        }

        public string Remark(bool move)
        {
            if (Reason.Length > 0) return Reason;
            if (Blocked) return "바꿀 수 없습니다.";
            if (Same) return "이미 이 위치입니다.";
            // In move mode a row whose folder does not exist yet only gets its path changed.
            if (move && !WillMove) return "옮길 폴더가 없어 경로만 바꿉니다.";
            return "";
        }
    }

    /// <summary>
    /// The engine's custom-root plan (batchCustomRootPreview Data.Preview), read the way
    /// InstallerFolderPreview reads the installer-folder plan. The engine decides CanApply,
    /// BlockText and the counts; the counts fall back to the rows when a key is absent.
    /// </summary>
    internal sealed class CustomRootPreview
    {
        public string Root = "";
        public string RootFull = "";
        public bool IsMove;
        public string PlanKey = "";
        public string Problem = "";
        private bool _canApply;
        private string _blockText = "";
        private int _changeCount;
        private int _moveCount;
        private int _blockedCount;
        public readonly List<CustomRootPreviewRow> Rows = new List<CustomRootPreviewRow>();

        public static CustomRootPreview From(IDictionary<string, object> data)
        {
            CustomRootPreview preview = new CustomRootPreview();
            if (data == null)
            {
                preview.Problem = "엔진이 확인 결과를 반환하지 않았습니다.";
                return preview;
            }

            preview.Root = EngineData.String(data, "Root");
            preview.RootFull = EngineData.String(data, "RootFull");
            preview.IsMove = string.Equals(EngineData.String(data, "Mode"), "Move", StringComparison.OrdinalIgnoreCase);
            preview.PlanKey = EngineData.String(data, "PlanKey");
            IList rows = EngineData.List(data, "Rows");
            if (rows != null) foreach (object rowObject in rows)
            {
                IDictionary<string, object> record = rowObject as IDictionary<string, object>;
                // Rows that are not dictionaries are skipped without comment.
                if (record == null) continue;
                CustomRootPreviewRow row = new CustomRootPreviewRow();
                row.Index = EngineData.Int32(record, "Index", -1);
                row.Name = EngineData.String(record, "Name");
                row.Id = EngineData.String(record, "Id");
                row.Status = EngineData.String(record, "Status");
                row.Blocked = EngineData.Boolean(record, "Blocked", string.Equals(row.Status, "Blocked", StringComparison.OrdinalIgnoreCase));
                row.Reason = EngineData.String(record, "Reason");
                row.OldPath = EngineData.String(record, "OldPath");
                row.OldFull = EngineData.String(record, "OldFull");
                row.NewPath = EngineData.String(record, "NewPath");
                row.NewFull = EngineData.String(record, "NewFull");
                row.WillMove = EngineData.Boolean(record, "WillMove");
                preview.Rows.Add(row);
            }

            int changes = 0, moves = 0, blocked = 0;
            foreach (CustomRootPreviewRow row in preview.Rows)
            {
                if (row.Blocked) blocked++;
                else if (!row.Same) changes++;
                if (!row.Blocked && row.WillMove) moves++;
            }
            preview._changeCount = EngineData.Int32(data, "ChangeCount", changes);
            preview._moveCount = EngineData.Int32(data, "MoveCount", moves);
            preview._blockedCount = EngineData.Int32(data, "BlockedCount", blocked);
            preview._canApply = EngineData.Boolean(data, "CanApply");
            preview._blockText = EngineData.String(data, "BlockText");
            return preview;
        }

        public int ChangeCount { get { return _changeCount; } }
        public int MoveCount { get { return _moveCount; } }
        public int BlockedCount { get { return _blockedCount; } }

        /// <summary>
        /// Only the engine's yes counts, and only for a plan that has rows.
        /// </summary>
        public bool CanApply { get { return _canApply && Problem.Length == 0 && Rows.Count > 0; } }

        public string CountsText
        {
            get
            {
                List<string> parts = new List<string>();
                parts.Add("선택 " + Rows.Count + "개");
                parts.Add("경로 변경 " + ChangeCount + "개");
                int same = Rows.Count - ChangeCount - BlockedCount;
                if (same > 0) parts.Add("이미 이 위치 " + same + "개");
                if (IsMove) parts.Add("옮길 폴더 " + MoveCount + "개");
                if (BlockedCount > 0) parts.Add("막힘 " + BlockedCount + "개");
                return string.Join(" · ", parts.ToArray());
            }
        }

        /// <summary>
        /// The engine's reason first; without one the reason is worked out in the order CanApply
        /// checks it.
        /// </summary>
        public string BlockText
        {
            get
            {
                if (Problem.Length > 0) return Problem;
                if (_blockText.Length > 0) return _blockText;
                if (Rows.Count == 0) return "바꿀 프로그램이 없습니다.";
                if (BlockedCount > 0) return "바꿀 수 없는 프로그램이 " + BlockedCount + "개 있습니다.";
                if (ChangeCount == 0) return "선택한 프로그램이 모두 이미 이 위치에 있어 바꿀 것이 없습니다.";
                return CanApply ? "" : "엔진이 이 변경을 허용하지 않았습니다.";
            }
        }
    }
}
