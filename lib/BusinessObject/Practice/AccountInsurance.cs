using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>An insurance of an account period; DisplayOrder is its position (1 primary) and the liability owner number.</summary>
	public partial class AccountInsurance : EntityObject
	{
		public int DisplayOrder => Get<int>();
		public PersonInsurancePlan PersonInsurancePlan => GetRelated<PersonInsurancePlan>("PersonInsurancePlanUid");
	}

	public class AccountInsuranceFactory : ObjectFactory<AccountInsurance> { public AccountInsuranceFactory(ObjectContext context) : base(context) { } }
}
