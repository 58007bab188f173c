namespace cyviRix.Prm.BusinessObject
{
	/// <summary>RuleStatus of a transaction set or claim.</summary>
	public enum ERAStatus { Error = -1, UnProcessed = 0, HeaderProcessed = 1, AllProcessed = 2, Hold = 3, Locked = 4, Busy = 99 }
}
