/*
 * Holds named option values in a dictionary; assigning null removes a name, and reading a missing
 * name yields null.
 */
using System.Runtime.CompilerServices;

namespace Veltedor.Modules.Serializing;

public struct SnapshotOptions
{
    private readonly Dictionary<string, object> _options;

    /// <summary>
    /// default(SnapshotOptions) skips this constructor and leaves _options null.
    /// </summary>
    public SnapshotOptions()
    {
        _options = new Dictionary<string, object>();
    }

    public object? this[string name]
    {
        get => _options.GetValueOrDefault(name);
        set
        {
            if (value is not null)
                _options[name] = value;
            else
                _options.Remove(name);
        }
    }

}
