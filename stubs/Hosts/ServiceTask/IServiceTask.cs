// Stands in for the service-task host's contract: a task the host starts with its parameters and contexts,
// polling StatusMessage and StatusPercentComplete while it runs.
namespace cyviRix.Framework.Interfaces
{
	public interface IServiceTask
	{
		int StatusPercentComplete { get; }
		string StatusMessage { get; }
		object Start(object[] parameters, IContext[] contexts);
	}
}
