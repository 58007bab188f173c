namespace cyviRix.Prm.BusinessObject
{
	/// <summary>Insurance positions (AccountInsurance.DisplayOrder).</summary>
	public enum ListInsuranceType { Primary = 1 }
}
