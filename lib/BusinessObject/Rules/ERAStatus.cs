namespace cyviRix.Prm.BusinessObject
{
	/// <summary>RuleStatus of a transaction set or claim.</summary>
	public enum ERAStatus { HeaderProcessed = 1, AllProcessed = 2 }
}
