namespace cyviRix.Prm.BusinessObject
{
	/// <summary>Who owns a list row: UserDefined 1 is the user.</summary>
	public enum ListUserDefined : short { User = 1 }
}
