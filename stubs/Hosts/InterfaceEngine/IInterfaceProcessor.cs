// Stands in for the interface engine host's contract: a processor that consumes (and may generate)
// messages of a MessageXmlDefinition.
using System;
using cyviRix.Prm.BusinessObject;
using Neo.Core;

namespace cyviRix.Framework.InterfaceEngine
{
	public interface IInterfaceProcessor
	{
		void ConsumeMessage(ObjectContext objectContext, MessageXmlDefinition messageXmlDefintion, MessagesToConsume message);
		string GenerateMessage(ObjectContext objectContext, MessageXmlDefinition messageXmlDefintion, Guid uid, string objectType, string actionType, string context, Guid HL7ActionTypeObjectUid);
		bool HandleErrors { get; }
	}
}
