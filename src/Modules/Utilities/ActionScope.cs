/*
 * Collects actions and runs all of them, in the order added, on each Dispose.
 */
namespace Veltedor.Modules.Utilities;

public class ActionScope : IDisposable
{
	public void Dispose()
	{
		_actions.ForEach(action => action());
	}
	
	public void Add(Action action)
	{
		_actions.Add(action);
	}
	
	private readonly List<Action> _actions = [ ];
}
