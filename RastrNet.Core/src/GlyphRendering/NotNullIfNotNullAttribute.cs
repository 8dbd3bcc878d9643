using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace GlyphRendering;

/// <summary>
/// AllowMultiple lets one property, parameter or return value name several parameters.
/// </summary>
[DebuggerNonUserCode]
[ExcludeFromCodeCoverage]
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter | AttributeTargets.ReturnValue, AllowMultiple=true, Inherited=false)]
sealed class NotNullIfNotNullAttribute:Attribute
{
    readonly string parameterName;
    public string ParameterName=>parameterName;

    public NotNullIfNotNullAttribute(string parameterName) { this.parameterName=parameterName; }
}
