/*
 * Links a transaction set's payer row to its deposit.
 */
namespace cyviRix.Prm.BusinessObject
{
	public partial class ERATransactionSetDeposit
	{
		public Deposit Deposit => GetRelated<Deposit>("DepositUid");
	}
}
