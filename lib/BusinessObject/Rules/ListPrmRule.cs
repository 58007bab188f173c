using System;
using System.Collections;
using System.Xml;
using cyviRix.Framework.Context;
using cyviRix.Prm.BusinessObject.Exceptions;
using cyviRix.Prm.BusinessObject.Interfaces;
using Framework.Activation;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A rule of a payer's rule group: at one level, its conditions and then its actions, in their SortOrder.</summary>
	public partial class ListPrmRule : EntityObject
	{
		public string Name => Get<string>();
		public int SortOrder => Get<int>();
		public PrmRuleLevel PrmRuleLevel => GetRelated<PrmRuleLevel>("PrmRuleLevelUid");
		public ObjectRelation<ListPrmCondition> ListPrmConditionListPrmRule => GetRelation<ListPrmCondition>("ListPrmRuleUid");
		public ObjectRelation<ListPrmAction> ListPrmActionListPrmRule => GetRelation<ListPrmAction>("ListPrmRuleUid");

		/// <summary>
		/// When every condition holds for the object, runs the actions; false when an action returns false (stop the
		/// object's rules). Conditions and actions may throw ERAException.
		/// </summary>
		public bool ApplyRule(object ruleDataObject, ERAContext eraContext)
		{
			foreach (ListPrmCondition c in ListPrmConditionListPrmRule.GetSortedList("SortOrder", SortDirection.Ascending))
			{
				var condition = (IPrmCondition)Create(c.TypeName);
				condition.SetCondition(c);
				condition.SetXmlParameters(Parameters(c.XmlParameters));
				condition.SetERAContext(eraContext);
				if (!condition.Evaluate(ruleDataObject)) return true;
			}
			foreach (ListPrmAction a in ListPrmActionListPrmRule.GetSortedList("SortOrder", SortDirection.Ascending))
			{
				var action = (IPrmAction)Create(a.TypeName);
				action.SetAction(a);
				action.SetXmlParameters(Parameters(a.XmlParameters));
				action.SetERAContext(eraContext);
				if (!action.Execute(ruleDataObject)) return false;
			}
			return true;
		}

		static object Create(string typeName) => Activator.CreateInstance(
			TypeResolver.GetTypeWithPartialName(typeName) ?? throw new ERAException("Rule class " + typeName + " cannot be found."));

		static XmlDocument Parameters(string xml)
		{
			if (string.IsNullOrEmpty(xml)) return null;
			var document = new XmlDocument();
			document.LoadXml(xml);
			return document;
		}
	}

	public class ListPrmRuleFactory : ObjectFactory<ListPrmRule> { public ListPrmRuleFactory(ObjectContext context) : base(context) { } }

	/// <summary>Orders the rules of a level by SortOrder, then Name.</summary>
	public class PrmRuleSort : IComparer
	{
		public int Compare(object x, object y)
		{
			ListPrmRule a = (ListPrmRule)x, b = (ListPrmRule)y;
			int order = a.SortOrder.CompareTo(b.SortOrder);
			return order != 0 ? order : string.CompareOrdinal(a.Name, b.Name);
		}
	}
}
