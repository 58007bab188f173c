using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>An insurance plan of a carrier.</summary>
	public partial class InsurancePlan : EntityObject
	{
		public Guid InsuranceCarrierUid => Get<Guid>();
	}

	public class InsurancePlanFactory : ObjectFactory<InsurancePlan> { public InsurancePlanFactory(ObjectContext context) : base(context) { } }
}
