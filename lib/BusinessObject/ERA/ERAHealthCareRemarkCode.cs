using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A service-line remark code (LQ in loop 2110).</summary>
	public partial class ERAHealthCareRemarkCode : EntityObject
	{
		public string CodeListQualifierCode => Get<string>();
		public string IndustryCode => Get<string>();
	}
}
