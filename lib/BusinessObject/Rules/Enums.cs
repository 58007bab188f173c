namespace cyviRix.Prm.BusinessObject
{
	public static class Enums
	{
		/// <summary>Names of the lookup parameters of rule conditions.</summary>
		public enum ParameterType { ERAServiceAmountQualifier, ERAGroupCode, ERAReasonCode, Payer, ERA835ClaimStatusCode, ERARemarkCode }
	}
}
