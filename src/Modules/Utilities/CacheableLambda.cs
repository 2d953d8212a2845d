/*
 * Runs the factory on the first read and returns that result until Reset clears it.
 */
namespace Veltedor.Modules.Utilities;

/// <summary>
/// A cached lambda expression
/// </summary>
public class CacheableLambda<TValue>(Func<TValue> factory)
{
	private bool _valid;
	private TValue? _value;

	public TValue Value
	{
		get
		{
			// A null result counts as not cached, so the factory runs again on the next read.
			if (_valid && _value != null)
				return _value;
			
			_value = factory();
			_valid = true;
			return _value;
		}
	}

	public void Reset()
	{
		_value = default;
		_valid = false;
	}
}
