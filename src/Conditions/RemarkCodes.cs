#region Namespaces

using System;


using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.Exceptions;


#endregion

namespace cyviRix.Framework.eRARules.Conditions
{
	/// <summary>
	/// This condition checks to see if the remark code mapped is found
	/// in the 835 file. It checks both the Service Information Remark
	/// segments (.EachService.EachRemark._entity.Remark as well as the claim
	/// level MOA LQ (.ListRemarkCodes) segments.
	/// </summary>
	class RemarkCodes : ConditionBase
	{
		#region Constructors
		/// <summary>
		/// Null business objects are rejected once a condition record is assigned.
		/// </summary>
		public RemarkCodes() : base (false)
		{
		}
		#endregion

		#region Overriden methods
		/// <summary>
		/// This method extracts the remark codes and verifies that the mapped remark code
		/// has been found in the transaction set.
		/// </summary>
		/// <param name="BusinessObject">Business object that is being evaluated.</param>
		/// <returns>true, if it matches the condition. false, if it doesn't.</returns>
		public override bool Evaluate(object BusinessObject)
		{
			if (!ValidateDataObject(BusinessObject))
				return false;

			LQRemarkCodes lqRemarkChecker = new LQRemarkCodes();
			MOARemarkCodes moaRemarkChecker = new MOARemarkCodes();

			// Parameter text is a comma-separated list of remark code GUIDs.
			string mappedRemarkCodes = GetParameterValue(Enums.ParameterType.ERARemarkCode.ToString());
			// A rule with no remark parameter is a configuration error, not a non-match.
			if (mappedRemarkCodes == null)
				throw new ERAException("Remark Code condition must have a valid remark code.");

			foreach (string remarkCode in mappedRemarkCodes.Split(','))
			{
				// Text that is not a GUID makes the Guid constructor throw FormatException; an
				// empty GUID is skipped.
				Guid mappedRemarkUid = new Guid(remarkCode);
				if (mappedRemarkUid == Guid.Empty)
					continue;

				// MOA remarks are checked before LQ remarks for each mapped code; the first match
				// ends the search.
				if (moaRemarkChecker.CheckMOARemarks(BusinessObject, mappedRemarkUid))
					return true;

				if (lqRemarkChecker.CheckLQRemarks(BusinessObject, mappedRemarkUid))
					return true;
			}

			return false;
		}
		#endregion
	}
}
