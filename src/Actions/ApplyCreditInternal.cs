/*
 * Turns ERA remittance records into ledger postings on a superbill procedure. A payment-info
 * record becomes a distribution from the insurance deposit, and a service amount or service
 * adjustment becomes an adjustment entry. Execute reads the TransactionType credit type and the
 * ReverseSign, Abs and UseAmountAllowed flags into instance state, then dispatches on the business
 * object's type. Every posting path first resolves the claim transaction through
 * ValidateAndInitTransaction. Adjustment paths reduce the posted amount by contractuals or
 * adjustments already on the procedure. For payment info and service adjustments, the uid of the
 * posting's first procedure-linked detail is written back to the source record.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Neo.Core;

using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.Exceptions;

namespace cyviRix.Framework.eRARules.Actions
{
	/// <summary>
	/// Shared base for the credit actions. The allAdjustments argument of the protected Execute
	/// only affects how prior adjustments are totaled for service adjustments.
	/// </summary>
	internal class ApplyCreditInternal : ActionBase
	{
		/// <summary>
		/// These flags are reset from the action parameters at the start of every Execute(object,
		/// bool) call. ExecuteServiceAdjustment reads them, so they only have meaning during that
		/// call.
		/// </summary>
		bool _UseReverseSign;
		bool _UseAbs;
		bool _UseAmountAllowed;
		public ApplyCreditInternal()
			: base(false)
		{
		}

		/// <summary>
		/// Defaults to allAdjustments false, the same behavior as
		/// ApplyCreditContractualAdjustments.
		/// </summary>
		public override bool Execute(object BusinessObject)
		{
			return Execute(BusinessObject, false);
		}

		/// <summary>
		/// Returns false when validation fails. Throws ERAException for a missing or non-Guid
		/// TransactionType, or for an object of an unhandled type. A true result does not always
		/// mean a ledger was posted; see the zero-adjustment exit for service amounts.
		/// </summary>
		protected bool Execute(object BusinessObject, bool allAdjustments)
		{
			if (!ValidateDataObject(BusinessObject))
				return false;

			Guid creditTypeUid = Guid.Empty;
			// Any parse failure, including a null parameter value, is rethrown as an ERAException
			// naming the parameter.
			try
			{
				creditTypeUid = new Guid(GetParameterValue("TransactionType"));
			}
			catch (Exception)
			{
				throw new ERAException("Missing or invalid parameter TransactionType in action ApplyCredit.");
			}

			_UseReverseSign = false;
			// Only a case-insensitive "true" enables a flag; any other value, an empty value or an
			// absent parameter leaves it false.
			string useReverse = GetParameterValue("ReverseSign");
			if (!string.IsNullOrEmpty(useReverse) && string.Compare(useReverse, "true", true) == 0)
				_UseReverseSign = true;

			_UseAbs = false;
			string useAbs = GetParameterValue("Abs");
			if (!string.IsNullOrEmpty(useAbs) && string.Compare(useAbs, "true", true) == 0)
				_UseAbs = true;

			_UseAmountAllowed = false;
			string useAmountAllowed = GetParameterValue("UseAmountAllowed");
			if (!string.IsNullOrEmpty(useAmountAllowed))
			{
				if (string.Compare(useAmountAllowed, "true", true) == 0)
					_UseAmountAllowed = true;
			}

			if (BusinessObject is ERAServiceAdjustment)
			{
				ERAServiceAdjustment sa = BusinessObject as ERAServiceAdjustment;

				return ExecuteServiceAdjustment(sa, creditTypeUid, allAdjustments);
			}
			else if (BusinessObject is ERAServicePaymentInfo)
			{
				ERAServicePaymentInfo spi = BusinessObject as ERAServicePaymentInfo;
				// A database-null paid amount counts as 0. Sign reversal runs before Abs, so with
				// both flags set the result is never negative.
				decimal amount = spi.IsDBNullValue("ProviderPaidAmount") ? 0 : spi.ProviderPaidAmount;
				if (_UseReverseSign)
					amount = amount * -1;
				if (_UseAbs)
					amount = Math.Abs(amount);
				// UseAmountAllowed replaces the amount entirely, discarding the sign handling
				// above; a missing procedure or allowed total gives 0.
				if (_UseAmountAllowed)
					amount = (spi.SuperbillProcedure?.TotalAllowedNull).GetValueOrDefault(decimal.Zero);
				//When we are making an adjustment, there has to be a superbill procedure 
				//since the LiabilityOwner of the charge has to be known.
				if (spi.SuperbillProcedure == null)
					throw new ERAException(string.Format("Service Payment Information({0} not associated with a superbill procedure.", spi.ProcedureCode));

				AR_Transaction transaction = ValidateAndInitTransaction(spi);
				if (transaction == null)
					throw new ERAException("Unable to create a transaction from this ERAServicePaymentInfo.");
				// The distribution is drawn from the first credit detail on the transaction's
				// insurance deposit.
				AR_LedgerDetail paymentDetail = GetPaymentDetail(transaction.InsuranceDeposit);
				if (paymentDetail == null)
					throw new ERAException("Can't find the deposit for this ERAServicePaymentInfo.");
				// Distributes the amount from the deposit detail to the procedure for the
				// transaction's liability owner, dated today, within the transaction's batch.
				AR_Ledger ledger = AR_Ledger.SyncDistribution(spi.SuperbillProcedure, transaction.creditToLiability, paymentDetail, creditTypeUid, NeoDate.Today, amount, transaction, transaction.arbatch, false);
				if (ledger != null)
				{
					// Records the first detail tied to a superbill procedure so the ERA record
					// points at its posting. Details with an empty procedure uid are skipped.
					foreach (AR_LedgerDetail detail in ledger.AR_LedgerDetailLedger.GetReadOnlyList())
					{
						if (detail.SuperbillProcedureUid != Guid.Empty)
						{
							spi.LedgerDetailUid = detail.LedgerDetailUid;
							break;
						}
					}
				}
			}
			else if (BusinessObject is ERAServiceAmount)
			{
				ERAServiceAmount sa = BusinessObject as ERAServiceAmount;
				ERAServicePaymentInfo spi = sa.ERAServicePaymentInfo;

				// An empty credit type posts nothing and reports the action as not executed.
				if (creditTypeUid == Guid.Empty)
					return false;

				if (spi == null)
					throw new ERAException("Unable to find the ERAServicePaymentInfo for this ERAServiceAmount.");

				//When we are making an adjustment, there has to be a superbill procedure 
				//since the LiabilityOwner of the charge has to be known.
				if (spi.SuperbillProcedure == null)
					throw new ERAException(string.Format("Service Payment Information({0} not associated with a superbill procedure.", spi.ProcedureCode));

				decimal amount = sa.Amount;

				// Unlike the payment-info branch, the allowed total is substituted first, and
				// ReverseSign and Abs then act on it.
				if (_UseAmountAllowed)
				{
					amount = spi.SuperbillProcedure.TotalAllowedNull.GetValueOrDefault(decimal.Zero);
				}

				if (_UseReverseSign)
					amount = amount * -1;
				if (_UseAbs)
					amount = Math.Abs(amount);

				// The adjustment is billed minus the paid or allowed amount; e.g. billed 100 and
				// amount 80 give 20. Zero or negative results post nothing but still report
				// success.
				decimal adjAmt = spi.BilledAmount - amount;

				//the adjustment amount must be greater than 0
				if (adjAmt <= 0)
					return true;

				AR_Transaction transaction = ValidateAndInitTransaction(spi);
				if (transaction == null)
					throw new ERAException("Unable to create a transaction from this ERAServiceAmount.");
				AR_Ledger ledger = null;

				// Sometimes the adjustment could take the total adjustment amount out of balance due to previous contractuals. In this
				// case the adjustment amount needs to change to reflect the correct amount and a note added to the
				// adjustment ledger entry.
				decimal sbpPreviousContractualAdjustments = 0;
				// Only the system contractual credit type, when it also exists in the credit type
				// list, subtracts prior contractuals for the transaction's liability. Other types
				// post the full difference.
				if (creditTypeUid != Guid.Empty)
				{
					ListCreditType ct = new ListCreditTypeFactory(sa.Context).FindObject(creditTypeUid);
					if (ct != null && creditTypeUid == SystemGuid.ListCreditType_ContractualInsuranceAdjustmentType)
					{
						sbpPreviousContractualAdjustments = spi.SuperbillProcedure.SumOfContractuals(transaction.creditToLiability).GetValueOrDefault();
					}
				}

				// E.g. an adjustment of 20 with 5 already posted as contractual posts 15 and adds
				// a note to the ledger explaining the change.
				if (sbpPreviousContractualAdjustments != 0)
				{
					adjAmt -= sbpPreviousContractualAdjustments;
					ledger = AR_Ledger.SyncAdjustment(spi.SuperbillProcedure, transaction.creditToLiability, creditTypeUid, NeoDate.Today, adjAmt, transaction, transaction.arbatch, false, false);
					ledger.Notes = "Contractual adjustment amount has been modified due to previous contractual adjustments.";
				}
				else
				{
					ledger = AR_Ledger.SyncAdjustment(spi.SuperbillProcedure, transaction.creditToLiability, creditTypeUid, NeoDate.Today, adjAmt, transaction, transaction.arbatch, false, false);
				}
				// Service-amount adjustments always carry the CO group code and reason 45.
				// SetCodeNotes runs after both codes are set.
				if (ledger != null)
				{
					ledger.GroupERACodeUid = SystemGuid.ERA_GroupCode_CO;
					ledger.ReasonERACodeUid = SystemGuid.ERA_ReasonCode_45;
					ledger.SetCodeNotes();
				}

			}
			else
			{
				throw new ERAException("ApplyCredit action can only act on either a Credit, ERAServiceAdjustment, or ERAServicePaymentInfo business object.");
			}
			return true;
		}

		/// <summary>
		/// Picks the first credit detail on the deposit in list order. Returns null when there is
		/// none, which the caller turns into an exception.
		/// </summary>
		protected AR_LedgerDetail GetPaymentDetail(Deposit deposit)
		{
			IEntityObjectList<AR_LedgerDetail> adjustments = deposit.AR_LedgerDetailDeposit.Find("IsCredit = {0}", true);
			if (adjustments == null || adjustments.Count <= 0)
				return null;
			return adjustments[0];
		}

		/// <summary>
		/// Totals the adjustment-entry ledger details on the procedure, across all liability owners
		/// when liabilityOwner is null. Returns null when there are none, otherwise the negated
		/// sum; e.g. details of -10 and -5 return 15.
		/// </summary>
		private decimal? SumOfAdjustments(SuperbillProcedure sbp, int? liabilityOwner)
		{
			AR_LedgerDetailFactory ardfactory = new AR_LedgerDetailFactory(sbp.Context);
			IEntityObjectList<AR_LedgerDetail> sbpAdjustments = null;
			if (!liabilityOwner.HasValue)
				sbpAdjustments = ardfactory.Find("SuperbillProcedureUid = {0} AND Ledger.EntryType = {1}", sbp.SuperbillProcedureUid, AR_Ledger.EntryTypes.Adjustment);
			else
				sbpAdjustments = ardfactory.Find("SuperbillProcedureUid = {0} AND Ledger.EntryType = {1} AND LiabilityOwner = {2}", sbp.SuperbillProcedureUid, AR_Ledger.EntryTypes.Adjustment, liabilityOwner.Value);

			if (sbpAdjustments.Count <= 0)
				return null;

			decimal? ammountSum = 0;

			foreach (AR_LedgerDetail ardDetail in sbpAdjustments)
			{
				ammountSum += ardDetail.Amount;
			}

			if (!ammountSum.HasValue)
				return null;
			else
				return -1 * ammountSum;
		}

		/// <summary>
		/// Posts one ERA service adjustment. Returns false only for an empty credit type; otherwise
		/// it returns true or throws ERAException, even when no ledger comes back.
		/// </summary>
		private bool ExecuteServiceAdjustment(ERAServiceAdjustment serviceAdjustment, Guid creditTypeUid, bool allAdjustments)
		{
			ERAServicePaymentInfo spi = serviceAdjustment.ERAServicePaymentInfo;

			if (creditTypeUid == Guid.Empty)
				return false;

			if (spi == null)
				throw new ERAException("Unable to find the ERAServicePaymentInfo for this ERAServiceAdjustment.");

			//When we are making an adjustment, there has to be a superbill procedure 
			//since the LiabilityOwner of the charge has to be known.
			if (spi.SuperbillProcedure == null)
				throw new ERAException(string.Format("Service Payment Information({0} not associated with a superbill procedure.", spi.ProcedureCode));

			AR_Transaction transaction = ValidateAndInitTransaction(serviceAdjustment.ERAServicePaymentInfo);
			if (transaction == null)
				throw new ERAException("Unable to create a transaction from this ERAServiceAdjustment.");

			ListCreditType listCreditType = new ListCreditTypeFactory(spi.Context).FindObject(creditTypeUid);
			if (listCreditType == null)
				throw new ERAException("Invalid Credit Type found for ERAServiceAdjustment.");
			// Only credit types whose transaction type is Adjustment take the balancing branch
			// below; other types post adjAmt as given.
			bool createAdjustment = (listCreditType.TransactionTypeUid == SystemGuid.TransactionType_Adjustment);

			decimal adjAmt = serviceAdjustment.Amount;
			if (_UseReverseSign)
				adjAmt = adjAmt * -1;
			if (_UseAbs)
				adjAmt = Math.Abs(adjAmt);

			// Contractual adjustments are a special case because a check needs to 
			// be done to ensure the account is properly balanced. Normally a contractual is calculated as the difference 
			// between what the office charged compared to what the insurance allowed. However, if a contractual was already
			// created and that contractual changed when another contractual was created, the contractual amount for this posting  should be adjusted.

			decimal? billedAmounts = serviceAdjustment.ERAServicePaymentInfo.BilledAmount;
			// With allAdjustments (ApplyCredit), every adjustment entry on the procedure is
			// summed; otherwise only contractuals are. Both cover all liability owners and treat
			// null as 0.
			decimal sbpPreviousContractualAdjustments = 0;
			//sum the contractuals that have already been added 
			if (allAdjustments)
			{
				sbpPreviousContractualAdjustments = SumOfAdjustments(spi.SuperbillProcedure, null).GetValueOrDefault();
			}
			else
			{
				sbpPreviousContractualAdjustments = spi.SuperbillProcedure.SumOfContractuals(null).GetValueOrDefault();
			}
			// The B6-qualified service amount supplies the allowed amount. Without it, allowed is
			// inferred as billed minus the incoming adjustment, taken before UseAmountAllowed
			// rewrites adjAmt. The expected total adjustment then equals that incoming amount.
			ERAServiceAmount amount = serviceAdjustment.ERAServicePaymentInfo.ERAServiceAmountERAServicePaymentInfo.FindFirst("QualifierCode = {0}", "B6");
			decimal? alowedAmount = null;
			if (amount != null)
			{
				alowedAmount = amount.Amount;
			}
			else
			{
				alowedAmount = (billedAmounts - (adjAmt));
			}

			// adjAmt becomes the procedure's total charge minus its total allowed; e.g. 100 and 70
			// give 30. A zero allowed total is treated as fully allowed, giving 0. The TotalCharge
			// value in the first log line is the ERA billed amount.
			if (_UseAmountAllowed)
			{

				decimal? BilledAmount = spi.SuperbillProcedure.TotalChargeNull;
				decimal TotalAllowed = spi.SuperbillProcedure.TotalAllowedNull.GetValueOrDefault(decimal.Zero);
				if (logger.IsInfoEnabled)
				{
					logger.Info(string.Format("_UseAmountAllowed(T), Claim[{0}], Procedure[{1}]), TotalCharge[{2}]. TotalAllowed[{3}]",
						spi.ERAClaimPaymentInfo.ClaimSubmitterID, spi.ProcedureCode, billedAmounts.GetValueOrDefault(decimal.Zero), TotalAllowed));
				}
				if (TotalAllowed == decimal.Zero)
				{
					TotalAllowed = BilledAmount.GetValueOrDefault(decimal.Zero);
				}
				adjAmt = BilledAmount.GetValueOrDefault(decimal.Zero) - TotalAllowed;
				if (logger.IsInfoEnabled)
				{
					logger.Info(string.Format("_UseAmountAllowed(T),adjAmt[{0}]", adjAmt));
				}
			}
			AR_Ledger ledger = null;
			// adjAmt is posted unchanged unless both billed and allowed are known and the credit
			// type is an adjustment.
			if (!(alowedAmount.HasValue && billedAmounts.HasValue && createAdjustment))
			{
				ledger = AR_Ledger.SyncAdjustment(spi.SuperbillProcedure, transaction.creditToLiability, creditTypeUid, NeoDate.Today, adjAmt, transaction, transaction.arbatch, false, false);
			}
			else
			{
				// Billed minus allowed is the most the procedure's adjustments should total. E.g.
				// billed 100 and allowed 70 give 30. With 10 already posted and an adjAmt of 25,
				// the sum of 35 exceeds 30, so only 20 is posted, with a note.
				decimal adjustedAlowedAmount = ((decimal)billedAmounts) - ((decimal)alowedAmount);

				if ((sbpPreviousContractualAdjustments + adjAmt) > adjustedAlowedAmount)
				{
					ledger = AR_Ledger.SyncAdjustment(spi.SuperbillProcedure, transaction.creditToLiability, creditTypeUid, NeoDate.Today, (adjustedAlowedAmount - sbpPreviousContractualAdjustments), transaction, transaction.arbatch, false, false);
					ledger.Notes = "Contractual adjustment amount has been modified due to previous contractual adjustments.";
				}
				else
				{
					ledger = AR_Ledger.SyncAdjustment(spi.SuperbillProcedure, transaction.creditToLiability, creditTypeUid, NeoDate.Today, adjAmt, transaction, transaction.arbatch, false, false);
				}

				// The liability's charge detail records the allowed amount. A newly created
				// modifier keeps it as the original allowed with zero tax, while the actual
				// allowed is overwritten on every run.
				AR_LedgerDetail chargeDetail = spi.SuperbillProcedure.GetChargeDetail(transaction.creditToLiability);

				if (chargeDetail != null)
				{
					AR_RelLedgerDetailModifier modifier = chargeDetail.AR_RelLedgerDetailModifierLedgerDetail;

					if (modifier == null)
					{
						modifier = new AR_RelLedgerDetailModifierFactory(chargeDetail.Context).CreateObject(chargeDetail.LedgerDetailUid);
						modifier.OriginalAmountAllowed = ((decimal)alowedAmount);
						modifier.TotalTax = decimal.Zero;
					}

					modifier.ActualAmountAllowed = ((decimal)alowedAmount);
				}
			}
			// As with payment info, the first procedure-linked detail uid is written back to the
			// source record.
			if (ledger != null)
			{
				foreach (AR_LedgerDetail detail in ledger.AR_LedgerDetailLedger.GetReadOnlyList())
				{
					if (detail.SuperbillProcedureUid != Guid.Empty)
					{
						serviceAdjustment.LedgerDetailUid = detail.LedgerDetailUid;
						break;
					}
				}

				// UseAmountAllowed forces the CO/45 codes; otherwise the ERA adjustment's own
				// group and reason codes are copied.
				if (_UseAmountAllowed)
				{
					ledger.GroupERACodeUid = SystemGuid.ERA_GroupCode_CO;
					ledger.ReasonERACodeUid = SystemGuid.ERA_ReasonCode_45;
				}
				else
				{
					ledger.GroupERACodeUid = serviceAdjustment.GroupCodeERACodeUid;
					ledger.ReasonERACodeUid = serviceAdjustment.ReasonCodeERACodeUid;
				}
				ledger.SetCodeNotes();
			}
			return true;
		}

		/// <summary>
		/// Groups the procedure's ledger detail amounts by liability owner. It then walks the other
		/// owners, largest subtotal first, taking the smaller of subtotal and amount until one
		/// owner covers the rest. Returns early for a zero amount, a null procedure, no entries for
		/// creditToLiability, a positive subtotal there, or a negative grand total.
		/// </summary>
		void ResolveOverCharges(decimal amount, SuperbillProcedure sbp, int creditToLiability)
		{
			if (amount == decimal.Zero)
				return;
			if (sbp == null)
				return;

			// There are not many charges to deal with so don't bother streaming the data.
			IEntityObjectList<AR_LedgerDetail> sbpCharges = sbp.AR_LedgerDetailSuperbillProcedure.GetReadOnlyList();

			// Maps each liability owner to its summed amount; e.g. entries of 50 and -20 for owner
			// 1 give 30.
			Dictionary<int, decimal> sbpAmounts = new Dictionary<int, decimal>();
			int sbpMaxLiability = 0;
			foreach (AR_LedgerDetail charge in sbpCharges)
			{
				if (charge.LiabilityOwner > sbpMaxLiability)
					sbpMaxLiability = charge.LiabilityOwner;

				decimal chargeSubTotal;
				if (sbpAmounts.TryGetValue(charge.LiabilityOwner, out chargeSubTotal))
					sbpAmounts[charge.LiabilityOwner] = chargeSubTotal + charge.Amount;
				else
					sbpAmounts.Add(charge.LiabilityOwner, charge.Amount);
			}

			decimal creditSubtotal;
			if (!sbpAmounts.TryGetValue(creditToLiability, out creditSubtotal))
				return;
			//can only get rid of overcharge if we get a contractual to a particular liability and the charges of the remaining liabilities are negative and overcharged
			if (creditSubtotal > decimal.Zero)
				// Existing charges give sufficient credit to the normal liability owner
				return;

			decimal totalOfSbpAmounts = decimal.Zero;
			foreach (KeyValuePair<int, decimal> pair in sbpAmounts)
			{
				totalOfSbpAmounts += pair.Value;
			}
			if (totalOfSbpAmounts < decimal.Zero)
			{
				//no credit left to deal with, just return
				return;
			}

			// Owners are ordered by descending subtotal so the largest balances absorb the amount
			// first; the credited owner itself is skipped in the loop.
			IEnumerable<int> orderedLiabilityOwnerList = sbpAmounts.Keys.OrderByDescending(k => sbpAmounts[k]);

			foreach (int liabilityOwner in orderedLiabilityOwnerList)
			{
				if (liabilityOwner != creditToLiability)
				{
					// E.g. an amount of 40 with other owners at 30 and then 20: 30 is taken,
					// leaving 10, then 20 covers the remaining 10 and the method returns.
					decimal preventedOvercharge = sbpAmounts[liabilityOwner] < amount ? sbpAmounts[liabilityOwner] : amount;

					if (amount == preventedOvercharge)
						return;

					amount -= preventedOvercharge;
				}
			}
		}

		/// <summary>
		/// Requires the ERA chain from payment info up to its transaction set, a deposit and payer
		/// on that set, and a matched superbill procedure. Each missing piece throws ERAException,
		/// so this method never returns null.
		/// </summary>
		private AR_Transaction ValidateAndInitTransaction(ERAServicePaymentInfo spi)
		{
			if (spi == null || spi.ERAClaimPaymentInfo == null || spi.ERAClaimPaymentInfo.ERAHeader == null || spi.ERAClaimPaymentInfo.ERAHeader.ERATransactionSet == null)
				throw new ERAException("No ERATransactionSet found.");

			ERATransactionSet transactionSet = spi.ERAClaimPaymentInfo.ERAHeader.ERATransactionSet;
			if (transactionSet.IsDBNullValue("DepositUid"))
				throw new ERAException("No Deposit record has been created yet for the ERATransactionSet.");
			if (transactionSet.IsDBNullValue("PayerUid"))
				throw new ERAException("ERATransactionSet has not been been mapped to an insurance payer.");

			if (spi.SuperbillProcedure == null)
				throw new ERAException(ERAMsg.FormatMsg("Service Payment Information (SVC) cannot match an existing procedure code. Please check Procedure Code ({ProcedureCode}), inactive not checked, Procedure Date Start {ServiceStartDate}, and Procedure Modifiers ({ProcedureCodeModifier1},{ProcedureCodeModifier2},{ProcedureCodeModifier3},{ProcedureCodeModifier4}) on superbill.", spi));
			// This is the claim's transaction for the procedure; its creditToLiability and arbatch
			// drive every posting in this class.
			AR_Transaction transaction = spi.ERAClaimPaymentInfo.GetSBPClaimTransaction(spi.SuperbillProcedureUid);
			if (transaction == null)
				throw new ERAException("Unable to create transaction.  Verify superbill insurance.");
			return transaction;
		}
	}
}
