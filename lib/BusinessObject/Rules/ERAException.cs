using System;
using Neo.Core;

namespace cyviRix.Prm.BusinessObject.Exceptions
{
	/// <summary>A rule or data error of an ERA object; saved as an error row of the object's level.</summary>
	public class ERAException : Exception
	{
		object businessObject;
		string ruleName;

		public ERAException(string message) : base(message) { }
		public ERAException(string message, Exception inner, object businessObject) : base(message, inner) { this.businessObject = businessObject; }

		/// <summary>Records the rule that failed and the object it ran on.</summary>
		public void UpdateContext(ListPrmRule rule, object ruleDataObject)
		{
			ruleName = rule.Name;
			businessObject = ruleDataObject;
		}

		/// <summary>Adds the error row (e.g. ERAClaimPaymentInfoError) of the object's level to the context; none for other objects.</summary>
		public void SaveErrorAsBusinessObject(ObjectContext context)
		{
			if (!(businessObject is IEntityObject bo)) return;
			string level = bo.GetType().Name;
			Type type = typeof(ERAException).Assembly.GetType("cyviRix.Prm.BusinessObject." + level + "Error");
			if (type == null) return;
			IEntityObject error = context.CreateObject(type, null);
			error.SetProperty(level + "Uid", bo.GetProperty(level + "Uid"));
			error.SetProperty("ErrorText", ruleName == null ? Message : "Rule " + ruleName + ": " + Message);
		}
	}
}
