using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A person's membership in an insurance plan.</summary>
	public partial class PersonInsurancePlan : EntityObject
	{
		public string PlanMemberID => Get<string>();
		public InsurancePlan InsurancePlan => GetRelated<InsurancePlan>("InsurancePlanUid");
	}
}
