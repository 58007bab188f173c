using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A period of a patient account, with its insurances.</summary>
	public partial class AccountPeriod : EntityObject
	{
		/// <summary>The period's insurances, primary (display order 1) first.</summary>
		public IEntityObjectList<AccountInsurance> GetOrderedInsuranceList() =>
			GetRelation<AccountInsurance>("AccountPeriodUid").GetSortedList("DisplayOrder", SortDirection.Ascending);
	}
}
