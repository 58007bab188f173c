#region Namespaces


using Neo.Core;

using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.Exceptions;

using cyviRix.Framework.eRARules.Actions;

#endregion

namespace cyviRix.Framework.eRARules.Conditions
{
	/// <summary>
	/// This class contains logic that implements the PrimaryTransaction
	/// Condition which allows the administrator to limit the scope of
	/// a rule to claims that have insurance as the primary payer.
	/// </summary>
	class PrimaryTransaction : ConditionBase
	{
		#region Constructors
		/// <summary>
		/// Null business objects are rejected once a condition record is assigned.
		/// </summary>
		public PrimaryTransaction() : base (false)
		{
		}
		#endregion

		#region Overriden methods
		/// <summary>
		/// Evaluate business object to determine if it matches the condition
		/// </summary>
		/// <param name="BusinessObject">Business object that is being evaluated</param>
		/// <returns>true, if it matches the condition. false, if it doesn't.</returns>
		public override bool Evaluate(object BusinessObject)
		{
			if (!ValidateDataObject(BusinessObject))
				return false;

			// Unlike the other conditions, a set matches only when every claim matches; an empty
			// set or a set with no claims matches.
			if (BusinessObject is ERATransactionSet)
			{
				foreach (ERAHeader h in ((ERATransactionSet)BusinessObject).ERAHeaderERATransactionSet.GetReadOnlyList())
				{
					IEntityObjectList<ERAClaimPaymentInfo> claims = h.ERAClaimPaymentInfoERAHeader.GetReadOnlyList();
					if (claims != null)
						foreach (ERAClaimPaymentInfo c in claims)
							if (!Evaluate(c))
								return false;
				}

				return true;
			}

			if (BusinessObject is ERAClaimPaymentInfo)
			{
				ERAClaimPaymentInfo claim = (ERAClaimPaymentInfo)BusinessObject;
				// A claim with no deposit found is never treated as primary.
				ERATransactionSetDeposit deposit = ActionBase.FindDeposit(claim);
				if (deposit == null)
					return false;

				string claimStatusCode = claim.ClaimStatusCode;
				// Only claim status codes "1" and "19" count as primary; any other code, including
				// null, fails.
				if ((claimStatusCode != "1") && (claimStatusCode != "19"))
					return false;

				return true;
			}

			if (BusinessObject is ERAServicePaymentInfo)
			{
				ERAServicePaymentInfo service = (ERAServicePaymentInfo)BusinessObject;
				// A service line not tied to a superbill procedure is excluded even when its claim
				// would qualify.
				if ((service == null) || (service.ERAClaimPaymentInfo == null) || (service.SuperbillProcedure == null))
					return false;

				return Evaluate(service.ERAClaimPaymentInfo);
			}

			if (BusinessObject is ERAServiceAdjustment)
			{
				ERAServiceAdjustment adjustment = (ERAServiceAdjustment)BusinessObject;
				if (adjustment.ERAServicePaymentInfo == null)
					return false;

				return Evaluate(adjustment.ERAServicePaymentInfo);
			}

			if (BusinessObject is ERAServiceAmount)
			{
				ERAServiceAmount amount = (ERAServiceAmount)BusinessObject;
				if (amount.ERAServicePaymentInfo == null)
					return false;

				return Evaluate(amount.ERAServicePaymentInfo);
			}

			// Other types are a configuration error, though the message names fewer types than the
			// branches above accept.
			throw new ERAException("PrimaryTransaction condition can only be evaluated against either a Service Amount or Transaction business object.");
		}
		#endregion
	}
}
