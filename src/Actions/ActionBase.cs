/*
 * Provides the shared base for ERA rule actions. It holds the action definition, XML parameters
 * and ERA context that callers set through the explicit IPrmAction methods, and it answers
 * parameter lookups against that XML. ValidateDataObject enforces the rule on null business
 * objects, and Execute is a do-nothing default that returns true for subclasses to override. The
 * static FindDeposit helper works out which transaction-set deposit a claim payment belongs to by
 * matching the superbill's ordered insurances: first by any match, then by claim status against
 * display order.
 */
using System;
using System.Xml;
using System.Collections;

using log4net;
using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.Interfaces;
using cyviRix.Prm.BusinessObject.Exceptions;
using cyviRix.Framework.Util;
using cyviRix.Framework.Context;
using Neo.Core;

namespace cyviRix.Framework.eRARules.Actions
{
    internal class ActionBase : IPrmAction
	{
		protected static readonly ILog logger = Logging.MyLogger;

		/// <summary>
		/// The action definition. While it is null, ValidateDataObject skips every check and
		/// returns true.
		/// </summary>
		protected ListPrmAction _action;
		protected XmlDocument _XmlParameters;
		/// <summary>
		/// Set only by the constructors and exposed read-only through AllowsNullBusinessObject.
		/// </summary>
		protected bool _allowsNullBusinessObject;
		/// <summary>
		/// Set through IPrmAction.SetERAContext. The flag property reads from it, so flag needs
		/// this context to have been set first.
		/// </summary>
		protected ERAContext	_eraContext;

		/// <summary>
		/// Constructor
		/// </summary>
		public ActionBase()
		{
			// By default an action requires a business object.
			_allowsNullBusinessObject = false;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="allowsNullBusinessObject"></param>
		public ActionBase(bool allowsNullBusinessObject)
		{
			_allowsNullBusinessObject = allowsNullBusinessObject;
		}
		#region IPrmAction Implementation

		public ListPrmAction Action
		{
			get { return _action; }
			set { _action = value; }
		}

		public XmlDocument XmlParameters
		{
			get { return _XmlParameters; }
			set { _XmlParameters = value; }
		}

        public bool AllowsNullBusinessObject
        {
            get { return _allowsNullBusinessObject; }
        }

        public ObjectContext errorObjectContext
        {
            // Returns null rather than throwing when no ERA context has been set yet.
            get { return _eraContext == null ? null : _eraContext.ERAErrorContext; }
        }

        public Hashtable flag
        {
            get { return _eraContext.flag; }
        }

		public string GetParameterValue(string sName)
		{
			// Every named parameter lookup goes through UserDefinedControlLib against the current
			// XmlParameters document.
			return UserDefinedControlLib.GetParameterValue(XmlParameters, sName);
		}

		public bool ContainsGuidParameter(Guid Value, string sParameterName)
		{
			// True when Value is found in the named parameter's text; IsContainedIn decides how
			// that text is read.
			return UserDefinedControlLib.IsContainedIn(Value, GetParameterValue(sParameterName));
		}

		/// <summary>
		/// Returns null when the claim has no superbill, the superbill has no current account
		/// period, or neither matching pass yields exactly one deposit.
		/// </summary>
		public static ERATransactionSetDeposit FindDeposit(ERAClaimPaymentInfo cpi) 
		{
			if(cpi.Superbill == null)
				return(null);
			AccountPeriod accountPeriod = cpi.Superbill.CurrentAccountPeriod;
			if(accountPeriod == null)
				return(null);
			// Both passes walk this ordered insurance list, asking the claim's transaction set for
			// a deposit per insurance.
			IEntityObjectList<AccountInsurance> insuranceList = accountPeriod.GetOrderedInsuranceList();
			IEntityObjectList<ERATransactionSetDeposit> depositList;
			ERATransactionSetDeposit targetDeposit;
			// First, if we can find a matching insurance, use it
			depositList = ObjectContext.EntityMapFactory.CreateEntityList<ERATransactionSetDeposit>();
			targetDeposit = null;
			foreach (AccountInsurance accountInsurance in insuranceList)
			{
				targetDeposit = cpi.ERAHeader.ERATransactionSet.FindInsurance(accountInsurance);
				if (targetDeposit != null) {
					depositList.Add(targetDeposit);
				}
			}
			// Only a unique match is accepted. For example, if the primary and secondary
			// insurances both have deposits, the count is 2 and the second pass decides.
			if (depositList.Count == 1) {
				return depositList[0];
			}

			// A fresh list keeps first-pass hits out of the second pass.
			depositList = ObjectContext.EntityMapFactory.CreateEntityList<ERATransactionSetDeposit>();
			targetDeposit = null;
			foreach (AccountInsurance accountInsurance in insuranceList)
			{
				// Only display orders 1 to 3 can contribute here. Each order counts only when the
				// claim status is its paired code: 1 with "1" or "19", 2 with "2" or "20", 3 with
				// "3" or "21".
				switch(accountInsurance.DisplayOrder) 
				{
					case 1:
						if (cpi.ClaimStatusCode == "1" || cpi.ClaimStatusCode == "19")
						{
							targetDeposit = cpi.ERAHeader.ERATransactionSet.FindInsurance(accountInsurance);
							if (targetDeposit != null) {
								depositList.Add(targetDeposit);
							}
						}
						break;
					case 2:
						if (cpi.ClaimStatusCode == "2" || cpi.ClaimStatusCode == "20")
						{
							targetDeposit = cpi.ERAHeader.ERATransactionSet.FindInsurance(accountInsurance);
							if (targetDeposit != null) {
								depositList.Add(targetDeposit);
							}
						}
						break;
					case 3:
						if (cpi.ClaimStatusCode == "3" || cpi.ClaimStatusCode == "21")
						{
							targetDeposit = cpi.ERAHeader.ERATransactionSet.FindInsurance(accountInsurance);
							if (targetDeposit != null) {
								depositList.Add(targetDeposit);
							}
						}
						break;
				}
			}
			// For example, with status "2" only the display-order-2 insurance is checked, so one
			// deposit comes back. Zero or several matches give null.
			if (depositList.Count == 1) {
				return depositList[0];
			}

            return null;
		}
		#endregion

		/// <summary>
		/// Notes: 
		///		1) If there is no Action, there is nothing to validate.
		///		2) BusinessObject cannot be null unless the action allows it.
		/// </summary>
		/// <param name="BusinessObject"></param>
		/// <returns>true unless an exception is thrown</returns>
		public virtual bool ValidateDataObject(object BusinessObject) 
		{
			if (_action == null)								// nothing to validate we're out of here
				return		(true);
			// The null check applies only when the action was built without allowing a null
			// business object.
			if (!_allowsNullBusinessObject) 
				if (BusinessObject == null)						// Get out of dodge
					throw (new ERAException(string.Format("Action {0} requires a business object and none was passed.",_action.Name)));
			return(true);
		}

		/// <summary>
		/// The default action does nothing and reports success; subclasses supply the real work.
		/// </summary>
		public virtual bool Execute(object BusinessObject)
		{
			return(true);
		}
		#region Explicit Interface Implementation
		/// <summary>
		/// These explicit IPrmAction members forward to the public properties and field, letting
		/// callers configure an action before validating and executing it.
		/// </summary>
		ListPrmAction IPrmAction.GetAction()
		{
			return(Action);
		}
		void IPrmAction.SetAction(ListPrmAction action)
		{
			Action = action;
		}
		XmlDocument IPrmAction.GetXmlParameters()
		{
			return(XmlParameters);
		}
		void IPrmAction.SetXmlParameters(XmlDocument xmlParameters)
		{
			XmlParameters = xmlParameters;
		}
		void IPrmAction.SetERAContext(ERAContext eraContext)
		{
			_eraContext = eraContext;
		}
		#endregion
	}
}
