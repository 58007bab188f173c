using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.Exceptions;

using cyviRix.Framework.Util;
using cyviRix.Framework.Context;

using System;
using System.Xml;

namespace cyviRix.Framework.eRARules.Conditions
{
	/// <summary>
	/// Base class for all conditions in the system.  
	/// </summary>
	public class ConditionBase : cyviRix.Prm.BusinessObject.Interfaces.IPrmCondition
	{
		#region Protected Variables
		/// <summary>
		/// Logger instance that is used across the system
		/// </summary>
		protected static readonly log4net.ILog logger = Logging.MyLogger;

		/// <summary>
		/// Condition that this object will evaluate against
		/// </summary>
		protected ListPrmCondition _condition;

		/// <summary>
		/// XML Parameter string (contains parameters to evaluate against)
		/// </summary>
		protected XmlDocument _XmlParameters;

		/// <summary>
		/// Flag to determine if this condition wants a null business object
		/// </summary>
		protected bool _allowsNullBusinessObject;

		/// <summary>
		/// Used to write error descriptions on the ERA tables.
		/// </summary>
		protected ERAContext _eraContext;
		#endregion

		#region Constructor
		/// <summary>
		/// Constructor that sets the condition
		/// </summary>
		/// <param name="condition">Condition to match that is against</param>
		public ConditionBase(ListPrmCondition condition)
		{
			// Conditions built from a record default to rejecting null business objects.
			this._allowsNullBusinessObject = false;
			Condition = condition;
		}

		/// <summary>
		/// Constructor that initializes all variable.
		/// </summary>
		public ConditionBase()
		{
			// Without a condition record, ValidateDataObject returns true before it checks for
			// null.
			_allowsNullBusinessObject = false;
		}

		/// <summary>
		/// Constructor to set whether the condition allows null business object.
		/// </summary>
		/// <param name="allowsNullBusinessObject">Does condition allow null business object.</param>
		protected  ConditionBase(bool allowsNullBusinessObject)
		{
			// Used by derived conditions; the flag only matters once Condition is set.
			_allowsNullBusinessObject = allowsNullBusinessObject;
		}
		#endregion

		#region IPrmCondition Implementation
		/// <summary>
		/// Condition that is being verified by the object
		/// </summary>
		public ListPrmCondition Condition
		{
			set { _condition = value; }
			get { return _condition; }
		}

		/// <summary>
		/// Used to hold Xml Parameter to verify against
		/// </summary>
		public XmlDocument XmlParameters
		{
			set {_XmlParameters = value; }
			get {return _XmlParameters; }
		}

		/// <summary>
		/// Flag to determine if this condition  wants a null business object
		/// </summary>
		public bool AllowsNullBusinessObject
		{
			get { return _allowsNullBusinessObject; }
		}

		/// <summary>
		/// Used to access the error context of the object. This is used to
		/// to write errors on the error table.
		/// </summary>
		public Neo.Core.ObjectContext errorObjectContext
		{
			// Null until SetERAContext is called, so callers must handle a null context.
			get
			{
				if (_eraContext == null)
					return null;

				return _eraContext.ERAErrorContext;
			}
		}

		/// <summary>
		/// Takes in the parameter name as set on the ListParamter object and 
		/// returns a single text string of values that need to be matched.  
		/// This is generally called by actions and conditions and all have
		/// access to the PrmRule parameters.  If the parameter type is a lookup,
		/// this will have the lookup uids contained in the result of the function.
		/// </summary>
		/// <param name="sName">Name of the Parameter to return</param>
		/// <returns>Text of the values mapped for the parameter.</returns>
		public string GetParameterValue(string sName)
		{
			// Returns null when XmlParameters holds no value for the name; RemarkCodes relies on
			// that null.
			return UserDefinedControlLib.GetParameterValue(XmlParameters, sName);
		}

		/// <summary>
		/// Test that a required parameter in this condition is
		/// matched in the list of available parameters.
		/// </summary>
		/// <param name="Value">GUID that has to a mapped.</param>
		/// <param name="sParameterName">Parameter name as defined in ListParameter table.</param>
		/// <returns>true, if GUID is mapped in the condition. false, if it isn't.</returns>
		public bool ContainsGuidParameter(Guid Value, string sParameterName)
		{
			// Compares the GUID against the combined parameter text for that name, so it matches
			// when any mapped value equals Value.
			return UserDefinedControlLib.IsContainedIn(Value, GetParameterValue(sParameterName));
		}

		/// <summary>
		/// Verifies that a business object was passed when the condition requires one.
		/// </summary>
		/// <param name="BusinessObject">Business object that is being evaluated.</param>
		/// <returns>true, if the business object can be evaluated.</returns>
		public virtual bool ValidateDataObject(object BusinessObject)
		{
			// With no condition record there is no name to report, so any object, including null,
			// passes.
			if (_condition == null)
				return true;

			// This throws rather than returning false, so callers' "return false" after validation
			// is reached only through overrides.
			if (!_allowsNullBusinessObject && BusinessObject == null)
				throw new ERAException(string.Format("Condition {0} requires a business object and none was passed.", _condition.Name));

			return true;
		}

		/// <summary>
		/// Virtual method that takes the business object passed it that 
		/// verifies that the condition matches the data object.
		/// 
		/// Any derived classes of this object that parameterize the conditions need
		/// to call the base method and validate that XmlParameters is not null.
		/// </summary>
		/// <param name="BusinessObject">BusinessObject to validate that condition matches</param>
		/// <returns>true if it matches, false if it doesn't</returns>
		public virtual bool Evaluate(object BusinessObject)
		{
			// The base condition always matches; derived classes override it to narrow the match.
			return true;
		}

		// IPrmCondition-specific implementation
		ListPrmCondition cyviRix.Prm.BusinessObject.Interfaces.IPrmCondition.GetCondition()
		{
			return Condition;
		}

		void cyviRix.Prm.BusinessObject.Interfaces.IPrmCondition.SetCondition(ListPrmCondition condition)
		{
			Condition = condition;
		}

		XmlDocument cyviRix.Prm.BusinessObject.Interfaces.IPrmCondition.GetXmlParameters()
		{
			return XmlParameters;
		}

		void cyviRix.Prm.BusinessObject.Interfaces.IPrmCondition.SetXmlParameters(XmlDocument xmlParameters)
		{
			XmlParameters = xmlParameters;
		}

		/// <summary>
		/// Sets the ERA context for writing error records on the ERA tables.
		/// </summary>
		/// <param name="eraContext">ERA context used in matching.</param>
		void cyviRix.Prm.BusinessObject.Interfaces.IPrmCondition.SetERAContext(ERAContext eraContext)
		{
			_eraContext = eraContext;
		}

		#endregion
	}
}
