/*
 * Records coordination-of-benefits claim data from a claim payment. Execute accepts only an
 * ERAClaimPaymentInfo, finds the payer's account insurance and its deposit through
 * ActionBase.FindDeposit, then finds or creates the COBClaimDetail for that superbill and
 * insurance order. It copies payment date, remark codes and amounts into that detail, then creates
 * a COBClaimAdjustments row for each claim adjustment on the payment, tied to the detail and the
 * deposit. Any other business object type throws ERAException.
 */
using System;
using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.Exceptions;

namespace cyviRix.Framework.eRARules.Actions
{
	internal class AddCOBClaimAdjustments : ActionBase
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public AddCOBClaimAdjustments() : base(false)
		{
		}

		public override bool Execute(object BusinessObject)
		{
			// Service-level ERA objects are rejected with their own message; null and other
			// unknown types fall through to the final else.
			if (BusinessObject is ERAServiceAdjustment)
					throw (new ERAException("AddCOBClaimAdjustments action can only act on a Superbill."));
			if (BusinessObject is ERAServiceAmount)
					throw (new ERAException("AddCOBClaimAdjustments action can only act on a Superbill."));
			if (BusinessObject is ERAClaimPaymentInfo)
			{
				ERAClaimPaymentInfo cpi = (ERAClaimPaymentInfo)BusinessObject;
				// The insurance's DisplayOrder keys the COB detail, so without an insurance
				// nothing can be recorded.
				AccountInsurance ai = cpi.GetAccountInsuranceForPayer();
				if(ai == null)
					throw (new ERAException("AddCOBClaimAdjustments action: Unable to find insurance."));
				ERATransactionSetDeposit deposit = FindDeposit(cpi);
				// A missing deposit and one whose Deposit column is DB null both stop the action
				// before any record is created.
				if (deposit == null || deposit.IsDBNullValue("Deposit"))
					throw (new ERAException("AddCOBClaimAdjustments action: Unable to find the correct deposit for this adjustment."));
				COBClaimDetailFactory cobClaimDetailFactory = new COBClaimDetailFactory(cpi.Context);
				// Looking up by superbill and insurance order means a repeat run updates the
				// existing detail; a new one is created only when none exists.
				COBClaimDetail cobClaimDetail= cobClaimDetailFactory.FindFirst("SuperbillUid = {0} AND InsuranceOrder = {1}",cpi.SuperbillUid, ai.DisplayOrder);
				if (cobClaimDetail == null) 
				{
					cobClaimDetail = cobClaimDetailFactory.CreateObject();
					cobClaimDetail.SuperbillUid = cpi.SuperbillUid;
					// DisplayOrder is narrowed to Int16 to fit InsuranceOrder.
					cobClaimDetail.InsuranceOrder = (Int16)ai.DisplayOrder;
				}
				cobClaimDetail.ICN = cpi.PayerClaimControlNumber;
				// The adjudication date comes from the check issue date of the claim's transaction
				// set.
				cobClaimDetail.SetProperty("AdjudicationDate", cpi.ERAHeader.ERATransactionSet.CheckIssueDate);
				cobClaimDetail.SetProperty("ReimbursementRate", cpi.GetProperty("ReimbursementRate"));
				cobClaimDetail.SetProperty("HCPCSPayableAmount", cpi.GetProperty("HCPCSPayableAmount"));
				ListERACodeFactory listERACodeFactory = new ListERACodeFactory(cpi.Context); 
				// Each of the five remark codes is resolved to an ERACodeUid among codes of type
				// "remark". For example, a code with no matching row stores null in its
				// MOARemarkCodeNUid property.
				ListERACode listERACode = listERACodeFactory.FindFirst("Code = {0} AND Type = {1}", cpi.MOARemarkCode1, "remark");
				cobClaimDetail.SetProperty("MOARemarkCode1Uid", listERACode == null ? null : (object)listERACode.ERACodeUid);
				listERACode = listERACodeFactory.FindFirst("Code = {0} AND Type = {1}", cpi.MOARemarkCode2, "remark");
				cobClaimDetail.SetProperty("MOARemarkCode2Uid",	listERACode == null ? null : (object)listERACode.ERACodeUid);
				listERACode = listERACodeFactory.FindFirst("Code = {0} AND Type = {1}", cpi.MOARemarkCode3, "remark");
				cobClaimDetail.SetProperty("MOARemarkCode3Uid",	listERACode == null ? null : (object)listERACode.ERACodeUid);
				listERACode = listERACodeFactory.FindFirst("Code = {0} AND Type = {1}", cpi.MOARemarkCode4, "remark");
				cobClaimDetail.SetProperty("MOARemarkCode4Uid",	listERACode == null ? null : (object)listERACode.ERACodeUid);
				listERACode = listERACodeFactory.FindFirst("Code = {0} AND Type = {1}", cpi.MOARemarkCode5, "remark");
				cobClaimDetail.SetProperty("MOARemarkCode5Uid",	listERACode == null ? null : (object)listERACode.ERACodeUid);
				cobClaimDetail.SetProperty("ESRDPaymentAmount", cpi.GetProperty("ESRDPaymentAmount"));
				cobClaimDetail.SetProperty("NonpayableProfessionalComponentAmount",	cpi.GetProperty("NonpayableProfessionalComponentAmount"));
				cobClaimDetail.SetProperty("PatientResponsibleAmount", cpi.GetProperty("PatientResponsibleAmount"));
				ERAClaimAmountFactory claimAmountFactory = new ERAClaimAmountFactory(cpi.Context); 
				// A claim amount with qualifier "D8" fills DiscountAmount and one with "DY" fills
				// PerDayLimitAmount. When either is absent, that field keeps its current value.
				ERAClaimAmount claimAmount = claimAmountFactory.FindFirst("ERAClaimPaymentInfoUid = {0} AND QualifierCode = {1}", cpi.ERAClaimPaymentInfoUid, "D8");
				if (claimAmount != null)
					cobClaimDetail.DiscountAmount = claimAmount.Amount;
				claimAmount = claimAmountFactory.FindFirst("ERAClaimPaymentInfoUid = {0} AND QualifierCode = {1}", cpi.ERAClaimPaymentInfoUid, "DY");
				if (claimAmount != null)
					cobClaimDetail.PerDayLimitAmount = claimAmount.Amount;
				COBClaimAdjustmentsFactory cobClaimAdjustmentsFactory = new COBClaimAdjustmentsFactory(cpi.Context);
				// Each claim adjustment on the payment produces one new row with the same group
				// code, reason code and amount.
				foreach (ERAClaimAdjustment claimAdjustment in cpi.ERAClaimAdjustmentERAClaimPaymentInfo) 
				{
					COBClaimAdjustments cobAdjustment = cobClaimAdjustmentsFactory.CreateObject();
					cobAdjustment.COBClaimDetailUid = cobClaimDetail.COBClaimDetailUid;
					cobAdjustment.DepositUid = deposit.DepositUid;
					cobAdjustment.GroupCodeERACodeUid = claimAdjustment.GroupCodeERACodeUid;
					cobAdjustment.ReasonCodeERACodeUid = claimAdjustment.ReasonCodeERACodeUid;
					// Quantity is copied only when the source value is not DB null; otherwise the
					// new row's Quantity is left unset.
					if (!claimAdjustment.IsDBNullValue("Quantity"))
						cobAdjustment.Quantity = claimAdjustment.Quantity;
					cobAdjustment.Amount = claimAdjustment.Amount;
				}
			}
			else
				throw (new ERAException("AddCOBLineAdjustments action can only act on either a Transaction, Procedure, or Superbill."));
			// Success always returns true; every failure path throws ERAException instead of
			// returning false.
			return(true);
		}
	}
}
