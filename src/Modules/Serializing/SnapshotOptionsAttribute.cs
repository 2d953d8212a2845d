/*
 * Marks a field or property; presence opts it into generation, and Ignored excludes it.
 */
using System;

namespace Veltedor.Modules.Serializing;

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public class SnapshotOptionsAttribute : Attribute
{
    public bool Ignored { get; init; } = false;
}
