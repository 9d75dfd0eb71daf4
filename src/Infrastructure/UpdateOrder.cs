/*
 * Orders update entries by display name under Korean culture rules and defines the event payload
 * that reports the tallies of one version-check run.
 */
using System;
using System.Globalization;

namespace PortableManager.App.Infrastructure
{
    public static class UpdateOrder
    {
        /// <summary>
        /// Culture comparison data is fetched once and reused by every Compare call.
        /// </summary>
        private static readonly CompareInfo Korean = CultureInfo.GetCultureInfo("ko-KR").CompareInfo;

        /// <summary>
        /// Names are trimmed, null becomes empty, and case, kana and width differences are ignored,
        /// so " Foo" and "foo" count as equal names.
        /// </summary>
        public static int Compare(string leftName, int leftIndex, string rightName, int rightIndex)
        {
            int comparison = Korean.Compare(
                (leftName ?? "").Trim(),
                (rightName ?? "").Trim(),
                CompareOptions.IgnoreCase | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth);
            // Equal names fall back to their original indexes, which keeps the order stable; "Foo"
            // at index 2 against "foo" at index 5 yields -1.
            return comparison == 0 ? leftIndex.CompareTo(rightIndex) : comparison;
        }
    }

    public sealed class VersionCheckRunInfo : EventArgs
    {
        public int RunId { get; set; }
        public int Targets { get; set; }
        public int Succeeded { get; set; }
        public int Failed { get; set; }
        public bool Cancelled { get; set; }
        public bool Aborted { get; set; }
        public bool AfterUpdate { get; set; }
    }
}
