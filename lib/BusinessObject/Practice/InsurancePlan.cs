using System;
using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>An insurance plan of a carrier.</summary>
	public partial class InsurancePlan : EntityObject
	{
		public Guid InsuranceCarrierUid => Get<Guid>();
	}
}
