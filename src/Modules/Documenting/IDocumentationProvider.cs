namespace Veltedor.Modules.Documenting;

/// <summary>
/// Provides runtime documentation for the world.
/// </summary>
public interface IDocumentationProvider
{
    /// <summary>
    /// Gets documentation for the entry with the specified name.
    /// </summary>
    /// <param name="entryName">The name of the entry to query.</param>
    /// <returns>A <see cref="IEntry"/> instance describing the entry.</returns>
    IEntry GetEntry(string entryName);
}

/// <summary>
/// Provides runtime documentation for a member in the world.
/// </summary>
public interface IEntry
{
    /// <summary>
    /// Gets the name of this entry.
    /// </summary>
    string EntryName { get; }

    /// <summary>
    /// Gets the name of the member that this entry documents.
    /// </summary>
    string MemberName { get; }

    /// <summary>
    /// Gets the summary of this entry.
    /// </summary>
    string Summary { get; }

    /// <summary>
    /// Gets the remarks of this entry.
    /// </summary>
    string Remarks { get; }

    /// <summary>
    /// Gets a usage example of this entry.
    /// </summary>
    string Example { get; }

    /// <summary>
    /// Gets some related code snippets of this entry.
    /// </summary>
    string Code { get; }

    /// <summary>
    /// Gets the return value description of this entry.
    /// </summary>
    string Value { get; }

    /// <summary>
    /// Gets all related entry names.
    /// </summary>
    IReadOnlyList<string> SeeAlsoEntryNames { get; }
}

/// <summary>
/// Provides documentation for a member entry, such as a field, property or event.
/// </summary>
public interface IMemberEntry : IEntry
{
}

/// <summary>
/// Provides documentation for a method entry.
/// </summary>
public interface IMethodEntry : IEntry
{
    /// <summary>
    /// Gets the result value description for this method; or <see langword="null"/> if this method does not have a return value.
    /// </summary>
    string Returns { get; }

    /// <summary>
    /// Gets the generic method parameter descriptions.
    /// </summary>
    IReadOnlyList<IParameterEntry> TypeParameters { get; }

    /// <summary>
    /// Gets the method parameter descriptions.
    /// </summary>
    IReadOnlyList<IParameterEntry> Parameters { get; }

    /// <summary>
    /// Gets the method exception descriptions.
    /// </summary>
    IReadOnlyList<IExceptionEntry> Exceptions { get; }
}

/// <summary>
/// Provides documentation for a method parameter.
/// </summary>
public interface IParameterEntry
{
    /// <summary>
    /// Gets the name of this parameter.
    /// </summary>
    string ParameterName { get; }

    /// <summary>
    /// Gets the description of this parameter.
    /// </summary>
    string Description { get; }
}

/// <summary>
/// Provides documentation for a method exception type.
/// </summary>
public interface IExceptionEntry
{
    /// <summary>
    /// Gets the entry name that describes the exception type.
    /// </summary>
    string TypeEntryName { get; }

    /// <summary>
    /// Gets the description for this exception type.
    /// </summary>
    string Description { get; }
}

/// <summary>
/// Provides documentation for a type entry; a type documents type parameters as a method does.
/// </summary>
public interface ITypeEntry : IMethodEntry
{
}
