/*
 * Holds one saved link as plain public fields with non-null defaults; Copy builds a separate
 * instance with all nine fields copied, so edits to the copy leave the original unchanged.
 */
using System;
using System.Web.Script.Serialization;

namespace PortableManager.App.Infrastructure
{
    public sealed class LinkItem
    {
        public string Id = "";
        public string Name = "";
        public string Version = "";
        public string Url = "";
        /// <summary>
        /// A new item starts in this category id until one is assigned.
        /// </summary>
        public string CategoryId = "uncategorized";
        public int Order;            // 같은 분류 안 순번
        public string AddedUtc = "";
        public bool Inactive;        // '관리 비활성' — 사용자가 직접 끈 표식
        public string InactiveUtc = "";
        public LinkItem Copy()
        {
            return new LinkItem { Id = Id, Name = Name, Version = Version, Url = Url, CategoryId = CategoryId,
                Order = Order, AddedUtc = AddedUtc, Inactive = Inactive, InactiveUtc = InactiveUtc };
        }
    }
}
