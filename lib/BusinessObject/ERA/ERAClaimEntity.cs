using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A claim entity name (NM1 in loop 2100): patient, insured, provider ...</summary>
	public partial class ERAClaimEntity : EntityObject
	{
		public string IdentifierCode { get => Get<string>(); set => Set(value); }
		public string TypeQualifier { get => Get<string>(); set => Set(value); }
		public string IDCodeQualifier { get => Get<string>(); set => Set(value); }
		public string IDCode { get => Get<string>(); set => Set(value); }
	}

	public class ERAClaimEntityFactory : ObjectFactory<ERAClaimEntity> { public ERAClaimEntityFactory(ObjectContext context) : base(context) { } }
}
