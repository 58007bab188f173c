/*
 * Fixed Uids of system rows, grouped by the list they belong to. Each must equal the Uid of its
 * row in the database scripts, or a lookup or assignment by that value matches no row. Guid values
 * cannot be const, so these are static readonly fields and cannot serve as case labels.
 */
using System;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>Uids of the system rows (db/*.sql) the code refers to.</summary>
	public static class SystemGuid
	{
		/// <summary>
		/// Identifies the eMedix clearinghouse row in ListClaimClearingHouse by its
		/// ClaimClearingHouseUid.
		/// </summary>
		public static readonly Guid ClaimClearingHouseEmedixUid = new Guid("5b0e3c1a-8f7d-4e2b-9a61-0c3d2e4f5a6b");
		// ListSuperbillStatus
		public static readonly Guid ListSuperbillStatus_Complete = new Guid("a1000000-0000-0000-0000-000000000001");
		/// <summary>
		/// The superbill status values that follow are compared as Guids, so a row's Name can
		/// change without affecting them.
		/// </summary>
		public static readonly Guid ListSuperbillStatus_Insurance_Action = new Guid("a1000000-0000-0000-0000-000000000002");
		public static readonly Guid ListSuperbillStatus_ERA_Claim_Rejected = new Guid("a1000000-0000-0000-0000-000000000003");
		public static readonly Guid ListSuperbillStatus_Pending_Patient_Payment = new Guid("a1000000-0000-0000-0000-000000000004");
		public static readonly Guid ListSuperbillStatus_Overpaid = new Guid("a1000000-0000-0000-0000-000000000005");
		public static readonly Guid ListSuperbillStatus_Pending_Insurance = new Guid("a1000000-0000-0000-0000-000000000006");
		// ListCreditType
		public static readonly Guid ListCreditType_InsPaymentType = new Guid("a2000000-0000-0000-0000-000000000001");
		/// <summary>
		/// Credit types used for payments, adjustments and transfers; each must exist in
		/// ListCreditType.
		/// </summary>
		public static readonly Guid ListCreditType_ContractualInsuranceAdjustmentType = new Guid("a2000000-0000-0000-0000-000000000002");
		public static readonly Guid ListCreditType_PatientTransferType = new Guid("a2000000-0000-0000-0000-000000000003");
		public static readonly Guid ListCreditType_CarrierTransferType = new Guid("a2000000-0000-0000-0000-000000000004");
		// transaction type of a credit type
		public static readonly Guid TransactionType_Adjustment = new Guid("a3000000-0000-0000-0000-000000000001");
		// ListPaymentType
		public static readonly Guid PaymentTypeCheckUid = new Guid("a4000000-0000-0000-0000-000000000001");
		// ListERACode
		public static readonly Guid ERA_GroupCode_CO = new Guid("a5000000-0000-0000-0000-000000000001");
		/// <summary>
		/// Used together with ERA_GroupCode_CO as a group code and reason code pair from
		/// ListERACode.
		/// </summary>
		public static readonly Guid ERA_ReasonCode_45 = new Guid("a5000000-0000-0000-0000-000000000002");
	}
}
