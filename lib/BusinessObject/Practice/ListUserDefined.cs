namespace cyviRix.Prm.BusinessObject
{
	/// <summary>Who owns a list row: the system or the user.</summary>
	public enum ListUserDefined : short { System = 0, User = 1 }
}
