using System;

namespace cyviRix.Prm.BusinessObject
{
	public partial class ERATransactionSet
	{
		/// <summary>
		/// The payer (carrier CorporationUid) of the set's deposit rows whose carriers all have one rule group; Guid.Empty
		/// when no carrier is mapped, one has no rule group, or they have several.
		/// </summary>
		public Guid GetPayerUidWithRuleGroup()
		{
			Guid payer = Guid.Empty, group = Guid.Empty;
			var carriers = new InsuranceCarrierFactory(Context);
			foreach (ERATransactionSetDeposit deposit in ERATransactionSetDepositERATransactionSet)
			{
				InsuranceCarrier carrier = carriers.FindObject(deposit.PayerUid);
				if (carrier == null) continue;
				if (carrier.PrmRuleGroupUid == Guid.Empty || (group != Guid.Empty && group != carrier.PrmRuleGroupUid)) return Guid.Empty;
				group = carrier.PrmRuleGroupUid;
				payer = carrier.CorporationUid;
			}
			return payer;
		}
	}
}
