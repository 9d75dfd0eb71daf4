/*
 * Plain data holders for one list session: counts from a link import, a saved scroll position, and
 * the session state that keeps view filters, the last operation's results, main DB display state
 * and one scroll anchor per list name. Anchors are keyed by ordinal string comparison, and a null
 * list name is treated as the empty string in both lookup and storage. Storing a null anchor
 * removes that list's entry instead of keeping a null value.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace PortableManager.App.Infrastructure
{
    public sealed class LinkImportReport
    {
        public int Added;
        public int Kept;
        public int Invalid;
        public int CategoriesMade;
    }

    public sealed class ScrollAnchor
    {
        public string Key = "";

        public int Offset;

        public bool GridMode;

        public string GroupId = "";

        public double Share;

        public string[] Following = new string[0];

        public string[] Preceding = new string[0];
    }

    public sealed class ListSessionState
    {
        /// <summary>
        /// Keys compare ordinally, so "Main" and "main" are separate lists.
        /// </summary>
        private readonly Dictionary<string, ScrollAnchor> _anchors =
            new Dictionary<string, ScrollAnchor>(StringComparer.Ordinal);
        private int _operationSequence;

        /// <summary>메인 DB 버전 표시가 켜져 있는지 여부입니다.</summary>
        public bool DbDisplayOn { get; set; }

        /// <summary>마지막 메인 DB 읽기 결과입니다.</summary>
        public MainDbSnapshot DbSnapshot { get; set; }

        /// <summary>메인 DB 읽기 완료 순서입니다.</summary>
        public int DbReadSequence { get; set; }

        /// <summary>확인한 메인 DB 존재 여부입니다.</summary>
        public bool MainDbPresent { get; set; }

        /// <summary>현재 값을 확인한 메인 DB 경로 설정입니다.</summary>
        public string MainDbPresenceSetting { get; set; }

        /// <summary>메인 DB 존재 여부를 확인한 순서입니다.</summary>
        public int MainDbPresenceSequence { get; set; }

        /// <summary>
        /// The counter is incremented before it is returned, so the first call returns 1, the
        /// second 2, and so on.
        /// </summary>
        public int NextOperationId()
        {
            _operationSequence++;
            return _operationSequence;
        }

        /// <summary>마지막 변경 실행 기록입니다.</summary>
        public string LastOperationKind { get; set; }

        public UpdateBatchResult LastUpdateResult { get; set; }

        public InstallerDownloadResult LastInstallerResult { get; set; }

        public List<string> LastInstallerLines { get; set; }

        public string LastPanelTitle { get; set; }

        public string LastPanelDetail { get; set; }

        public UpdateTerminalState LastPanelState { get; set; }

        /// <summary>목록 보기 필터를 유지하는지 여부입니다.</summary>
        public bool ViewFiltersKept { get; set; }

        public int StatusView { get; set; }

        public string CategoryFilter { get; set; }

        public string SearchQuery { get; set; }

        public string LinkCategoryFilter { get; set; }

        public ScrollAnchor GetAnchor(string list)
        {
            ScrollAnchor anchor;
            // A list with no stored anchor gives null, the same result as after SetAnchor was
            // called with null.
            return _anchors.TryGetValue(list ?? "", out anchor) ? anchor : null;
        }

        public void SetAnchor(string list, ScrollAnchor anchor)
        {
            // A null anchor deletes the entry, so GetAnchor then returns null through the
            // missing-key path.
            if (anchor == null)
            {
                _anchors.Remove(list ?? "");
                return;
            }
            _anchors[list ?? ""] = anchor;
        }
    }
}
