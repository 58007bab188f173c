/*
 * Turns the service-level adjustments of an electronic remittance (ERA) into COB line adjustment
 * records, one record per ERAServiceAdjustment. Execute first reads three action parameters: an
 * optional credit type GUID, a reverse-sign flag and an absolute-value flag. It then picks a
 * branch by the runtime type of the business object it was handed. Each branch resolves the same
 * claim context first: the payer's account insurance, the deposit, the claim transaction and the
 * COBClaimDetail, creating the detail through AddCOBClaimAdjustments when it is missing. Only
 * after that does it build the line adjustments.
 */
using System;
using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.Exceptions;

namespace cyviRix.Framework.eRARules.Actions
{
	/// <summary>
	/// Creates a new COBLineAdjustments.
	/// </summary>
	class AddCOBLineAdjustments : ActionBase
	{
		/// <summary>
		/// Set from the "ReverseSign" parameter at the start of every Execute call. When true, the
		/// negated ERA amount is flipped back to its original sign.
		/// </summary>
		private bool _UseReverseSign;
		/// <summary>
		/// Set from the "Abs" parameter at the start of every Execute call. It is applied after the
		/// sign flip, so when true every stored amount is zero or positive.
		/// </summary>
		private bool _UseAbs;

		public AddCOBLineAdjustments()
            : base(false)
		{
		}

		/// <summary>
		/// Returns true on every path that does not throw, including the ERAServiceAmount branch,
		/// which creates nothing. Any missing insurance, deposit, transaction or claim detail
		/// aborts the call with an ERAException.
		/// </summary>
		public override bool Execute(object BusinessObject)
		{
			String	  CreditTypeUid = null;
			Guid CreditTypeUidGuid = Guid.Empty;

			// Grab the parameters
			try
			{
				// The "TransactionType" parameter supplies the credit type. A null or empty value
				// leaves CreditTypeUidGuid as Guid.Empty, which later means no CreditTypeUid is
				// set on the records.
				CreditTypeUid = GetParameterValue("TransactionType");
				if (CreditTypeUid != null && CreditTypeUid.Length > 0)
				{
					// A string that is not a valid GUID makes the Guid constructor throw. The
					// catch below turns that into an ERAException.
					CreditTypeUidGuid = new Guid(CreditTypeUid);
				}
			}
			catch (Exception)
			{
				throw new ERAException("Missing or invalid parameter Credit Type in action AddCOBLineAdjustments.");
			}

			_UseReverseSign = false;
			String useReverse = GetParameterValue("ReverseSign");
			// The comparison ignores case, so "TRUE" and "True" both enable the flag. Any other
			// value, or no value, leaves it false.
			if (!string.IsNullOrEmpty(useReverse) && (String.Compare(useReverse, "true", true) == 0))
			{
				_UseReverseSign = true;
			}

			_UseAbs = false;
			String useAbs = GetParameterValue("Abs");
			if (!string.IsNullOrEmpty(useAbs) && (String.Compare(useAbs, "true", true) == 0))
			{
				_UseAbs = true;
			}

			// An ERAServiceAdjustment produces exactly one line adjustment.
			if (BusinessObject is ERAServiceAdjustment)
			{
				ERAServiceAdjustment theERAServiceAdjustment = (ERAServiceAdjustment)BusinessObject;
				ERAServicePaymentInfo theERAServicePaymentInfo = theERAServiceAdjustment.ERAServicePaymentInfo;
				ERAClaimPaymentInfo theERAClaimPaymentInfo = theERAServicePaymentInfo.ERAClaimPaymentInfo;
				// The insurance's DisplayOrder is needed below as the InsuranceOrder key for the
				// COBClaimDetail lookup.
				AccountInsurance accountInsurance = theERAClaimPaymentInfo.GetAccountInsuranceForPayer();
				if (accountInsurance == null)
				{
					throw new ERAException("AddCOBLineAdjustments action: Unable to find insurance.");
				}

				// Retrieve the deposit for the claim
				ERATransactionSetDeposit theERATransactionSetDeposit = FindDeposit(theERAClaimPaymentInfo);
				// A deposit record whose "Deposit" column is DB null counts as missing, the same
				// as no record at all.
				if (theERATransactionSetDeposit == null || theERATransactionSetDeposit.IsDBNullValue("Deposit"))
				{
					throw new ERAException("AddCOBClaimAdjustments action: Unable to a deposit for this adjustment.");
				}

				AR_Transaction tran = theERAClaimPaymentInfo.GetClaimTransaction();
				if (tran == null)
				{
					throw new ERAException("Unable to create transaction.  Verify superbill insurance.");
				}

				// Get the COBClaimDetail 
				COBClaimDetailFactory cobClaimDetailFactory = new COBClaimDetailFactory(theERAServiceAdjustment.Context);
				// A claim detail is identified by the superbill together with the insurance order
				// of the paying insurance. A superbill can therefore have a separate detail for
				// each insurance.
				COBClaimDetail claimDetail = cobClaimDetailFactory.FindFirst("SuperbillUid = {0} AND InsuranceOrder = {1}", theERAClaimPaymentInfo.SuperbillUid, accountInsurance.DisplayOrder);
				if (claimDetail == null)
				{
					// If no detail exists yet, the claim-level action is run on the parent claim,
					// and then the same query is repeated. If the detail is still absent after
					// that, the call throws.
					new AddCOBClaimAdjustments().Execute(theERAClaimPaymentInfo);

					claimDetail = cobClaimDetailFactory.FindFirst("SuperbillUid = {0} AND InsuranceOrder = {1}", theERAClaimPaymentInfo.SuperbillUid, accountInsurance.DisplayOrder);
					if (claimDetail == null)
					{
						throw new ERAException("Unable to create COB Claim Detail from COB Procedure.");
					}
				}

				// The ERA amount is negated, and a DB-null amount becomes 0. Example: Amount 25.00
				// gives -25.00; with ReverseSign it becomes 25.00; with Abs alone it also becomes
				// 25.00. An ERA amount of -10.00 with both flags off gives 10.00.
				decimal amount = theERAServiceAdjustment.IsDBNullValue("Amount") ? 0 : 0 - theERAServiceAdjustment.Amount;
				if (_UseReverseSign)
				{
					amount = amount * -1;
				}
				// Abs runs after the sign flip, so with both flags on the result is the absolute
				// value of the ERA amount whatever its sign.
				if (_UseAbs)
				{
					amount = Math.Abs(amount);
				}

				// Lookup the reason code for notes and statement note
				ListERACodeFactory eraCodeFactory = new ListERACodeFactory(theERAServiceAdjustment.Context);
				// The reason code is looked up only to copy its notes. A code that is not found
				// leaves Notes and StatementNote unset rather than failing.
				ListERACode theEraCode = eraCodeFactory.FindObject(theERAServiceAdjustment.ReasonCodeERACodeUid);

				COBLineAdjustmentsFactory cobLineAdjustmentsFactory = new COBLineAdjustmentsFactory(theERAServiceAdjustment.Context);
				COBLineAdjustments lineAdjustment = cobLineAdjustmentsFactory.CreateObject();
				// This branch assigns the SuperbillProcedure object taken from the service
				// payment. The two loop branches instead assign a SuperbillProcedureUid derived
				// from the ledger detail.
				lineAdjustment.SuperbillProcedure = theERAServicePaymentInfo.SuperbillProcedure;
				lineAdjustment.DepositUid = theERATransactionSetDeposit.DepositUid;
				lineAdjustment.COBClaimDetailUid = claimDetail.COBClaimDetailUid;
				lineAdjustment.GroupCodeERACodeUid = theERAServiceAdjustment.GroupCodeERACodeUid;
				lineAdjustment.ReasonCodeERACodeUid = theERAServiceAdjustment.ReasonCodeERACodeUid;
				// CreditTypeUid is left at the record's default unless the TransactionType
				// parameter gave a non-empty GUID.
				if (!CreditTypeUidGuid.Equals(Guid.Empty))
				{
					lineAdjustment.CreditTypeUid = CreditTypeUidGuid;
				}
				// Quantity is copied only when the ERA adjustment has one.
				if (!theERAServiceAdjustment.IsDBNullValue("Quantity"))
				{
					lineAdjustment.Quantity = theERAServiceAdjustment.Quantity;
				}
				lineAdjustment.Amount = amount;
				lineAdjustment.TransactionUid = tran.TransactionUid;

				if (theEraCode != null)
				{
					lineAdjustment.Notes = theEraCode.InternalNote;
					lineAdjustment.StatementNote = theEraCode.StatementNote;
				}
			}
			else if (BusinessObject is ERAServicePaymentInfo)
			{
				// A service payment produces one line adjustment for each of its service
				// adjustments. Every record shares the claim detail, deposit and claim transaction
				// resolved once before the loop.
				ERAServicePaymentInfo theERAServicePaymentInfo = (ERAServicePaymentInfo)BusinessObject;
				ERAClaimPaymentInfo theERAClaimPaymentInfo = theERAServicePaymentInfo.ERAClaimPaymentInfo;
				AccountInsurance accountInsurance = theERAClaimPaymentInfo.GetAccountInsuranceForPayer();
				if (accountInsurance == null)
				{
					throw new ERAException("AddCOBLineAdjustments action: Unable to find insurance.");
				}

				// Retrieve the deposit for the claim
				ERATransactionSetDeposit theERATransactionSetDeposit = FindDeposit(theERAClaimPaymentInfo);
				if (theERATransactionSetDeposit == null || theERATransactionSetDeposit.IsDBNullValue("Deposit"))
				{
					throw new ERAException("AddCOBClaimAdjustments action: Unable to a deposit for this adjustment.");
				}

				AR_Transaction tran = theERAClaimPaymentInfo.GetClaimTransaction();
				if (tran == null)
				{
					throw new ERAException("Unable to create transaction.  Verify superbill insurance.");
				}

				// Get the COBClaimDetail 
				COBClaimDetailFactory cobClaimDetailFactory = new COBClaimDetailFactory(theERAServicePaymentInfo.Context);
				COBClaimDetail claimDetail = cobClaimDetailFactory.FindFirst("SuperbillUid = {0} AND InsuranceOrder = {1}", theERAClaimPaymentInfo.SuperbillUid, accountInsurance.DisplayOrder);
				if (claimDetail == null)
				{
					new AddCOBClaimAdjustments().Execute(theERAClaimPaymentInfo);

					claimDetail = cobClaimDetailFactory.FindFirst("SuperbillUid = {0} AND InsuranceOrder = {1}", theERAClaimPaymentInfo.SuperbillUid, accountInsurance.DisplayOrder);
					if (claimDetail == null)
					{
						throw new ERAException("Unable to create COB Claim Detail from COB Procedure.");
					}
				}

				COBLineAdjustmentsFactory cobLineAdjustmentsFactory = new COBLineAdjustmentsFactory(theERAServicePaymentInfo.Context);
				// The procedure comes from the ledger detail only when LedgerDetailUid is set.
				// Otherwise every record in this loop gets Guid.Empty as its
				// SuperbillProcedureUid.
				Guid superbillProcedureUid = theERAServicePaymentInfo.LedgerDetailUid != Guid.Empty ? theERAServicePaymentInfo.LedgerDetail.SuperbillProcedureUid : Guid.Empty;
				// Iterate through the Service Adjustments
				foreach (ERAServiceAdjustment theERAServiceAdjustment in theERAServicePaymentInfo.ERAServiceAdjustmentERAServicePaymentInfo)
				{
					// Lookup the reason code for notes and statement note
					ListERACodeFactory eraCodeFactory = new ListERACodeFactory(theERAServiceAdjustment.Context);
					ListERACode theEraCode = eraCodeFactory.FindObject(theERAServiceAdjustment.ReasonCodeERACodeUid);

					// Each service adjustment gets its own new record from the shared factory. A
					// service payment with no adjustments creates no records.
					COBLineAdjustments lineAdjustment = cobLineAdjustmentsFactory.CreateObject();
					lineAdjustment.SuperbillProcedureUid = superbillProcedureUid;
					lineAdjustment.COBClaimDetailUid = claimDetail.COBClaimDetailUid;
					lineAdjustment.DepositUid = theERATransactionSetDeposit.DepositUid;
					lineAdjustment.GroupCodeERACodeUid = theERAServiceAdjustment.GroupCodeERACodeUid;
					lineAdjustment.ReasonCodeERACodeUid = theERAServiceAdjustment.ReasonCodeERACodeUid;
					if (!CreditTypeUidGuid.Equals(Guid.Empty))
					{
						lineAdjustment.CreditTypeUid = CreditTypeUidGuid;
					}
					if (!theERAServiceAdjustment.IsDBNullValue("Quantity"))
					{
						lineAdjustment.Quantity = theERAServiceAdjustment.Quantity;
					}
					// Same sign rules as the single-adjustment branch: negate, then optionally
					// reverse, then optionally take the absolute value.
					decimal amount = theERAServiceAdjustment.IsDBNullValue("Amount") ? 0 : 0 - theERAServiceAdjustment.Amount;
					if (_UseReverseSign)
					{
						amount = amount * -1;
					}
					if (_UseAbs)
					{
						amount = Math.Abs(amount);
					}
					lineAdjustment.Amount = amount;
					lineAdjustment.TransactionUid = tran.TransactionUid;

					if (theEraCode != null)
					{
						lineAdjustment.Notes = theEraCode.InternalNote;
						lineAdjustment.StatementNote = theEraCode.StatementNote;
					}
				}
				// End loop through adjustments
			}

			else if (BusinessObject is ERAServiceAmount)
			{
				// Nothing is done for service amounts.
			}
			else if (BusinessObject is ERAClaimPaymentInfo)
			{
				// If we are dealing with the business object of ERAClaimPaymentInfo, then we should be grabbing all of the service level adjustments
				// that are mapped to it. 

				ERAClaimPaymentInfo theERAClaimPaymentInfo = (ERAClaimPaymentInfo)BusinessObject;
				// For a claim, the insurance, deposit, transaction and claim detail are resolved
				// once, before the nested loops. A failure here therefore stops the whole claim
				// before any record is created.
				AccountInsurance accountInsurance = theERAClaimPaymentInfo.GetAccountInsuranceForPayer();
				if (accountInsurance == null)
				{
					throw new ERAException("AddCOBLineAdjustments action: Unable to find insurance.");
				}

				// Retrieve the deposit for the claim
				ERATransactionSetDeposit theERATransactionSetDeposit = FindDeposit(theERAClaimPaymentInfo);
				if (theERATransactionSetDeposit == null || theERATransactionSetDeposit.IsDBNullValue("Deposit"))
				{
					throw new ERAException("AddCOBClaimAdjustments action: Unable to a deposit for this adjustment.");
				}

				AR_Transaction tran = theERAClaimPaymentInfo.GetClaimTransaction();
				if (tran == null)
				{
					throw new ERAException("Unable to create transaction.  Verify superbill insurance.");
				}

				// Get the COBClaimDetail 
				COBClaimDetailFactory cobClaimDetailFactory = new COBClaimDetailFactory(theERAClaimPaymentInfo.Context);
				COBClaimDetail claimDetail = cobClaimDetailFactory.FindFirst("SuperbillUid = {0} AND InsuranceOrder = {1}", theERAClaimPaymentInfo.SuperbillUid, accountInsurance.DisplayOrder);
				if (claimDetail == null)
				{
					new AddCOBClaimAdjustments().Execute(theERAClaimPaymentInfo);

					claimDetail = cobClaimDetailFactory.FindFirst("SuperbillUid = {0} AND InsuranceOrder = {1}", theERAClaimPaymentInfo.SuperbillUid, accountInsurance.DisplayOrder);
					if (claimDetail == null)
					{
						throw new ERAException("Unable to create COB Claim Detail from COB Procedure.");
					}
				}

				COBLineAdjustmentsFactory cobLineAdjustmentsFactory = new COBLineAdjustmentsFactory(theERAClaimPaymentInfo.Context);

				// Iterate through the Service Payment Info
				foreach (ERAServicePaymentInfo theERAServicePaymentInfo in theERAClaimPaymentInfo.ERAServicePaymentInfoERAClaimPaymentInfo)
				{
					// The procedure GUID is recomputed for each service payment, so adjustments
					// under different services can point at different procedures.
					Guid superbillProcedureUid = theERAServicePaymentInfo.LedgerDetailUid != Guid.Empty ? theERAServicePaymentInfo.LedgerDetail.SuperbillProcedureUid : Guid.Empty;
					// Iterate through the Service Adjustments
					foreach (ERAServiceAdjustment theERAServiceAdjustment in theERAServicePaymentInfo.ERAServiceAdjustmentERAServicePaymentInfo)
					{
						// Lookup the reason code for notes and statement note
						ListERACodeFactory eraCodeFactory = new ListERACodeFactory(theERAServiceAdjustment.Context);
						ListERACode theEraCode = eraCodeFactory.FindObject(theERAServiceAdjustment.ReasonCodeERACodeUid);

						// One record is created per service adjustment of every service payment.
						// For example, a claim with two services holding three and one adjustments
						// produces four records.
						COBLineAdjustments lineAdjustment = cobLineAdjustmentsFactory.CreateObject();
						lineAdjustment.SuperbillProcedureUid = superbillProcedureUid;
						lineAdjustment.DepositUid = theERATransactionSetDeposit.DepositUid;
						lineAdjustment.COBClaimDetailUid = claimDetail.COBClaimDetailUid;
						lineAdjustment.GroupCodeERACodeUid = theERAServiceAdjustment.GroupCodeERACodeUid;
						lineAdjustment.ReasonCodeERACodeUid = theERAServiceAdjustment.ReasonCodeERACodeUid;
						if (!CreditTypeUidGuid.Equals(Guid.Empty))
						{
							lineAdjustment.CreditTypeUid = CreditTypeUidGuid;
						}
						if (!theERAServiceAdjustment.IsDBNullValue("Quantity"))
						{
							lineAdjustment.Quantity = theERAServiceAdjustment.Quantity;
						}
						decimal amount = theERAServiceAdjustment.IsDBNullValue("Amount") ? 0 : 0 - theERAServiceAdjustment.Amount;
						if (_UseReverseSign)
						{
							amount = amount * -1;
						}
						if (_UseAbs)
						{
							amount = Math.Abs(amount);
						}
						lineAdjustment.Amount = amount;
						lineAdjustment.TransactionUid = tran.TransactionUid;

						if (theEraCode != null)
						{
							lineAdjustment.Notes = theEraCode.InternalNote;
							lineAdjustment.StatementNote = theEraCode.StatementNote;
						}
					}
					// End loop through adjustments
				}
				// End loop through services
			}
			else
			{
				// Any other business object type, null included, fails with this exception.
				throw new ERAException("AddCOBLineAdjustments action can only act on either a Transaction, Procedure, or Superbill.");
			}

			return true;
		}

	}
}
