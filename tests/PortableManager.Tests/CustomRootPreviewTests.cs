/*
 * Checks that CustomRootPreview.From turns the dictionary the engine sends for a chosen-root
 * preview into a typed preview: its mode, plan key, rows, counts and block text. It also checks
 * that a null input still gives a preview, one that cannot be applied.
 */
using System.Collections;
using System.Collections.Generic;
using PortableManager.App.Controls;
using Xunit;

namespace PortableManager.Tests
{
    public class CustomRootPreviewTests
    {
        [Fact]
        public void FromReadsTheBatchCustomRootPreviewWireKeys()
        {
            // The third Rows item is a plain string, not a dictionary, so the expected count of 2
            // shows that From drops items that are not rows.
            var data = new Dictionary<string, object>
            {
                { "Root", "D:\\Apps" }, { "RootFull", "D:\\Apps" }, { "Mode", "Move" }, { "PlanKey", "k1" }, { "CanApply", false },
                { "BlockText", "대상 폴더가 비어 있지 않습니다." },
                { "Rows", new ArrayList
                    {
                        new Dictionary<string, object> { { "Name", "A" }, { "Status", "Change" }, { "OldPath", "Apps\\A" }, { "NewPath", "D:\\Apps\\A" }, { "WillMove", true } },
                        new Dictionary<string, object> { { "Name", "B" }, { "Status", "Blocked" }, { "Reason", "비어 있지 않음" } },
                        "not a row"
                    } }
            };
            CustomRootPreview preview = CustomRootPreview.From(data);
            Assert.True(preview.IsMove);
            Assert.Equal("k1", preview.PlanKey);
            Assert.Equal(2, preview.Rows.Count);
            // Counts the engine left out come from the rows; a "Blocked" status blocks without a Blocked flag.
            Assert.Equal(1, preview.ChangeCount);
            Assert.Equal(1, preview.MoveCount);
            Assert.Equal(1, preview.BlockedCount);
            Assert.Equal("막힘", preview.Rows[1].Label(true));
            // Row B's Reason is expected back unchanged from Remark, while its Blocked status
            // alone sets the row's label.
            Assert.Equal("비어 있지 않음", preview.Rows[1].Remark(true));
            Assert.False(preview.CanApply);
            Assert.Equal("대상 폴더가 비어 있지 않습니다.", preview.BlockText);
            Assert.False(CustomRootPreview.From(null).CanApply);
        }
    }
}
