#region Namespaces

using System;


using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.Exceptions;


#endregion

namespace cyviRix.Framework.eRARules.Conditions
{
	/// <summary>
	/// This class tests that the electronic superbill was sent to
	/// the payer found in the 835 transaction set.
	/// </summary>
	class CheckPayers : ConditionBase
	{
		#region Constructors
		/// <summary>
		/// Null business objects are rejected once a condition record is assigned.
		/// </summary>
		public CheckPayers() : base (false)
		{
		}
		#endregion

		#region Overriden methods
		/// <summary>
		/// This method test the business object that it is of the correct type,
		/// extract the relevant portion of text from the business object, then
		/// tests if that text matches the mapping in the rules engine.
		/// </summary>
		/// <param name="BusinessObject">Business object that is being evaluated (should be 
		/// of type ERATransactionSet).</param>
		/// <returns>true, if it matches the condition. false, if it doesn't match the condition
		/// or the business object doesn't apply.</returns>
		public override bool Evaluate(object BusinessObject)
		{
			if (!ValidateDataObject(BusinessObject))
				return false;

			if (BusinessObject is ERATransactionSet)
			{
				ERATransactionSet objERATransactionSet = (ERATransactionSet)BusinessObject;
				// Cannot be true after the type test above; kept only as a guard.
				if (objERATransactionSet == null)
					return false;

				// The payer is resolved at transaction-set level, so every lower record matches on
				// the same payer as its set.
				Guid payerUid = objERATransactionSet.GetPayerUidWithRuleGroup();
				// A set with no resolvable payer throws rather than quietly failing to match.
				if (payerUid == Guid.Empty)
					throw new ERAException("No insurance payer has been mapped in the ERATransactionSet.");

				return ContainsGuidParameter(payerUid, Enums.ParameterType.Payer.ToString());
			}

			if (BusinessObject is ERAClaimPaymentInfo)
			{
				ERAClaimPaymentInfo info = (ERAClaimPaymentInfo)BusinessObject;
				if (info == null)
					return false;

				// A missing parent at any level gives a non-match, not an error.
				ERAHeader header = info.ERAHeader;
				if (header == null)
					return false;

				return Evaluate(header.ERATransactionSet);
			}

			// Service, adjustment and amount records walk up one level at a time until they reach
			// the transaction set.
			if (BusinessObject is ERAServicePaymentInfo)
			{
				ERAServicePaymentInfo payment = (ERAServicePaymentInfo)BusinessObject;
				if ((payment.ERAClaimPaymentInfo == null))
					return false;

				return Evaluate(payment.ERAClaimPaymentInfo);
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

			// Other object types are a configuration error.
			throw new ERAException("CheckPayers action can not act on this business object.");
		}
		#endregion
	}
}
