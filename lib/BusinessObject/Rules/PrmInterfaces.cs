using System.Xml;
using cyviRix.Framework.Context;

namespace cyviRix.Prm.BusinessObject.Interfaces
{
	/// <summary>A rule condition class, created by the type name on its ListPrmCondition row.</summary>
	public interface IPrmCondition
	{
		ListPrmCondition GetCondition();
		void SetCondition(ListPrmCondition condition);
		XmlDocument GetXmlParameters();
		void SetXmlParameters(XmlDocument xmlParameters);
		void SetERAContext(ERAContext eraContext);
		bool Evaluate(object BusinessObject);
	}

	/// <summary>A rule action class, created by the type name on its ListPrmAction row; Execute false stops the rules.</summary>
	public interface IPrmAction
	{
		ListPrmAction GetAction();
		void SetAction(ListPrmAction action);
		XmlDocument GetXmlParameters();
		void SetXmlParameters(XmlDocument xmlParameters);
		void SetERAContext(ERAContext eraContext);
		bool Execute(object BusinessObject);
	}
}
