/*
 * Adds links from an ERA service line to its procedure and its ledger detail.
 */
namespace cyviRix.Prm.BusinessObject
{
	public partial class ERAServicePaymentInfo
	{
		public SuperbillProcedure SuperbillProcedure => GetRelated<SuperbillProcedure>("SuperbillProcedureUid");
		public AR_LedgerDetail LedgerDetail => GetRelated<AR_LedgerDetail>("LedgerDetailUid");
	}
}
