using System;

namespace Shared.Storage.Annotations
{
    /// <summary>Marks a parameter or result that may be null.</summary>
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class MaybeNullAttribute : Attribute
    {
    }
}
