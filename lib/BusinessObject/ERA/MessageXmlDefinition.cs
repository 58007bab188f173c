using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>An interface message definition; FieldMappingTable is the XML of its HL7FieldMapping rows.</summary>
	public partial class MessageXmlDefinition : EntityObject
	{
		public string FieldMappingTable => Get<string>();
	}

	public class MessageXmlDefinitionFactory : ObjectFactory<MessageXmlDefinition> { public MessageXmlDefinitionFactory(ObjectContext context) : base(context) { } }
}
