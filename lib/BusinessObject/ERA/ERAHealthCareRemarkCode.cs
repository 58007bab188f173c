using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A service-line remark code (LQ in loop 2110).</summary>
	public partial class ERAHealthCareRemarkCode : EntityObject
	{
		public string CodeListQualifierCode { get => Get<string>(); set => Set(value); }
		public string IndustryCode { get => Get<string>(); set => Set(value); }
	}

	public class ERAHealthCareRemarkCodeFactory : ObjectFactory<ERAHealthCareRemarkCode> { public ERAHealthCareRemarkCodeFactory(ObjectContext context) : base(context) { } }
}
