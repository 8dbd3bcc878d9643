/*
 * Carries no data and may tag properties, fields, parameters and return values. It is not
 * inherited and is hidden from debugging and from coverage.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace GlyphRendering;

[DebuggerNonUserCode]
[ExcludeFromCodeCoverage]
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.ReturnValue, Inherited=false)]
sealed class MarkerAttribute:Attribute
{
    public MarkerAttribute() {}
}
