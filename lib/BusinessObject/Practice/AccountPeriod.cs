using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A period of a patient account, with its insurances.</summary>
	public partial class AccountPeriod : EntityObject
	{
		public ObjectRelation<AccountInsurance> AccountInsuranceAccountPeriod => GetRelation<AccountInsurance>("AccountPeriodUid");

		/// <summary>The period's insurances, primary (display order 1) first.</summary>
		public IEntityObjectList<AccountInsurance> GetOrderedInsuranceList() => AccountInsuranceAccountPeriod.GetSortedList("DisplayOrder", SortDirection.Ascending);
	}

	public class AccountPeriodFactory : ObjectFactory<AccountPeriod> { public AccountPeriodFactory(ObjectContext context) : base(context) { } }
}
