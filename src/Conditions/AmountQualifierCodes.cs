#region Namespaces



using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.Exceptions;


#endregion

namespace cyviRix.Framework.eRARules.Conditions
{
	/// <summary>
	/// This class contains logic that implements the 
	/// AmountQualifierCodes Condition which allows the map designer
	/// to map amount qualifier code details on ERA 835 files.
	/// <para>Date: Nov 23, 2005. </para>
	/// <para>Release: 3.2</para>
	/// </summary>
	class AmountQualifierCodes : ConditionBase
	{
		#region Constructors
		/// <summary>
		/// Null business objects are rejected once a condition record is assigned.
		/// </summary>
		public AmountQualifierCodes() : base (false)
		{
		}
		#endregion

		#region Overriden methods
		/// <summary>
		/// Evaluate business object to determine if it matches the condition
		/// </summary>
		/// <param name="BusinessObject">Business object that is being evaluated</param>
		/// <returns>true, if it matches the condition. false, if it doesn't.</returns>
		public override bool Evaluate(object BusinessObject)
		{
			if (!ValidateDataObject(BusinessObject))
				return false;

			if (BusinessObject is ERAServiceAmount)
			{
				ERAServiceAmount amount = (ERAServiceAmount)BusinessObject;
				// An amount whose qualifier was never mapped throws, so the rule run stops instead
				// of silently not matching.
				if (amount.IsDBNullValue("QualiferCodeERACodeUid"))
					throw new ERAException("Service Amount Qualifier code was not mapped in ERAServiceAmount.");

				return ContainsGuidParameter(amount.QualiferCodeERACodeUid, Enums.ParameterType.ERAServiceAmountQualifier.ToString());
			}

			// Adjustments share the service level with amounts but carry no qualifier, so they
			// never match; returning false keeps them from hitting the throw below.
			if (BusinessObject is ERAServiceAdjustment)
				return false;

			// Any other type, such as claim or transaction set, is a configuration error.
			throw new ERAException("QualifierCodeERACodeUid condition can only be evaluated against Transaction Level (ERAServiceAmount) business object.");
		}
		#endregion
	}
}
