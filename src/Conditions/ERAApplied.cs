/*
 * Decides whether an ERA transaction set duplicates one already applied. It queries other stored
 * sets that match it on the fields the condition's parameters switch on, then checks whether any
 * match has a deposit link. Objects below the transaction set (header, claim payment, service
 * payment, adjustment, amount) are walked up their parent chain and evaluated again at the set
 * level. If no field is switched on, or the object is of any other type, the result is false.
 */
using Neo.Core;
using Neo.Core.Qualifiers;
using cyviRix.Prm.BusinessObject;

namespace cyviRix.Framework.eRARules.Conditions
{
	/// <summary>
	/// Summary description for ERAApplied.
	/// </summary>
	internal class ERAApplied : ConditionBase
	{
		/// <summary>
		/// Creates a new Applied condition.
		/// </summary>
		public ERAApplied() : base(false) {}

		
		/// <summary>
		/// Evaluate will return true if the ERATransactionSet has already been applied in the system.
		/// </summary>
		public override bool Evaluate(object BusinessObject) 
		{ 
			if (!ValidateDataObject(BusinessObject))
				return false;

			if (BusinessObject == null)
				return false;
			else if (BusinessObject is ERATransactionSet)
			{
				// Each flag turns on one field of the duplicate match. A parameter counts only
				// when it equals "true" ignoring case, so "True" or "TRUE" enable it, while "yes"
				// or a missing value leave it off.
				bool checkRefID = false;
				bool checkTotal = false;
				bool checkDate = false;
				bool checkName = false;

				string parmRefID = GetParameterValue("ReferenceID");
				if( !string.IsNullOrEmpty(parmRefID) && parmRefID.ToLower() == bool.TrueString.ToLower())
					checkRefID = true;

				string parmTotal = GetParameterValue("TotalMonetaryAmount");
				if( !string.IsNullOrEmpty(parmTotal) && parmTotal.ToLower() == bool.TrueString.ToLower())
					checkTotal = true;

				string parmDate = GetParameterValue("CheckIssueDate");
				if( !string.IsNullOrEmpty(parmDate) && parmDate.ToLower() == bool.TrueString.ToLower())
					checkDate = true;

				string parmName = GetParameterValue("PayerName");
				if ( !string.IsNullOrEmpty(parmName) && parmName.ToLower() == bool.TrueString.ToLower())
					checkName = true;

				// With every flag off the query would match on the uid exclusion alone, so the
				// condition answers false without touching the database.
				if (!checkRefID && !checkTotal && !checkDate && !checkName)
					return false;

				ERATransactionSet set = (ERATransactionSet)BusinessObject;

				// Here, we need to check if we have an entry in the DB.
				// Build our duplication test qualifier.
				DynamicQualifier q = new DynamicQualifier();
				// The set under test is excluded by uid so it never counts as its own duplicate.
				// For example, with only ReferenceID enabled, the query is uid not equal to this
				// set's uid and ReferenceID equal to this set's value.
				q.AppendCondition("ERATransactionSetUid",
					DynamicQualifier.ComparisonType.NotEqualTo,
					set.ERATransactionSetUid);
				if (checkRefID)
					q.AppendCondition("ReferenceID", set.ReferenceID);
				if (checkTotal)
					q.AppendCondition("TotalMonetaryAmount", set.TotalMonetaryAmount);
				if (checkDate)
					q.AppendCondition("CheckIssueDate", set.CheckIssueDate);
				if (checkName)
					q.AppendCondition("PayerName", set.PayerName);

				FetchSpecification fs = new FetchSpecification();
				fs.Qualifier = q.Qualifer;

				System.Collections.IList transactionList = null;
				
				// The search runs in a sibling context, which the using block disposes on every
				// exit, including the early return from inside the loop.
				using (ObjectContext siblingContext = set.Context.CreateSiblingContext())
				{
					ERATransactionSetFactory setFactory = new ERATransactionSetFactory(siblingContext);
					ERATransactionSetDepositFactory setDepFactory = new ERATransactionSetDepositFactory(siblingContext);
					transactionList = setFactory.Find(fs);
					foreach (ERATransactionSet ts in transactionList)
					{
						string filter = "ERATransactionSetUid = {0} AND DepositUid != {1}";
						// A matched set counts as applied only when the deposit factory returns an
						// entry for it under this filter, and the first such hit returns true.
						object deposit = setDepFactory.FindFirst(filter, ts.ERATransactionSetUid, null);
						if (deposit != null)
							return true;
					}
				}

				return false;
			}
			else if (BusinessObject is ERAHeader)
			{
				ERAHeader header = (ERAHeader)BusinessObject;
				return Evaluate(header.ERATransactionSet);
			}
			else if (BusinessObject is ERAClaimPaymentInfo)
			{
				ERAClaimPaymentInfo claim = (ERAClaimPaymentInfo)BusinessObject;
				return Evaluate(claim.ERAHeader);
			}
			else if (BusinessObject is ERAServicePaymentInfo)
			{
				ERAServicePaymentInfo service = (ERAServicePaymentInfo)BusinessObject;
				return Evaluate(service.ERAClaimPaymentInfo);
			}
			else if (BusinessObject is ERAServiceAdjustment)
			{
				ERAServiceAdjustment adjustment = (ERAServiceAdjustment)BusinessObject;
				return Evaluate(adjustment.ERAServicePaymentInfo);
			}
			if (BusinessObject is ERAServiceAmount)
			{
				ERAServiceAmount amount = (ERAServiceAmount)BusinessObject;
				return Evaluate(amount.ERAServicePaymentInfo);
			}			
			return false; 
		}
	}
}
