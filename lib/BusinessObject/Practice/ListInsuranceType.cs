namespace cyviRix.Prm.BusinessObject
{
	/// <summary>Insurance positions (AccountInsurance.DisplayOrder).</summary>
	public enum ListInsuranceType { Primary = 1, Secondary = 2, Tertiary = 3 }
}
