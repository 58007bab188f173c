using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>An insurance plan that is a community-health-center plan.</summary>
	public partial class ChcInsurancePlan : EntityObject
	{
		public Guid InsurancePlanUid => Get<Guid>();
	}

	public class ChcInsurancePlanFactory : ObjectFactory<ChcInsurancePlan> { public ChcInsurancePlanFactory(ObjectContext context) : base(context) { } }
}
