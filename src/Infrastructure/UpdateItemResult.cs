using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;

namespace PortableManager.App.Infrastructure
{
public sealed class UpdateItemResult
{
	public string Name { get; set; }
	public string PreviousVersion { get; set; }
	public string ResultVersion { get; set; }
	public UpdateItemCategory Category { get; set; }
	public string RawStatus { get; set; }
	public string Detail { get; set; }
	public string Hint { get; set; }
	public bool CleanupPending { get; set; }
	public string ListDetail { get; set; }
	/// <summary>고유 ID. 결과 목록에서는 이름보다 이것으로 대조합니다.</summary>
	public string Id { get; set; }
	/// <summary>확인 점검표. 성공 판정에는 쓰지 않습니다.</summary>
	public IDictionary<string, object> PostCheck { get; set; }
	public string PostCheckWhy { get; set; }

	/// <summary>
	/// Only NewInstall, Updated and UpToDate count as success; PostCheck is not consulted.
	/// </summary>
	public bool Succeeded
	{
		get
		{
			return Category == UpdateItemCategory.NewInstall
				|| Category == UpdateItemCategory.Updated
				|| Category == UpdateItemCategory.UpToDate;
		}
	}

	/// <summary>
	/// The label comes from UpdateBatchResult, so the text always follows Category.
	/// </summary>
	public string CategoryText { get { return UpdateBatchResult.CategoryLabel(Category); } }
}
}
