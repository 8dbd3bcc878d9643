using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace GlyphRendering;

/// <summary>
/// AllowMultiple lets one property, parameter or return value carry several labels.
/// </summary>
[DebuggerNonUserCode]
[ExcludeFromCodeCoverage]
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter | AttributeTargets.ReturnValue, AllowMultiple=true, Inherited=false)]
sealed class LabelAttribute:Attribute
{
    readonly string label;
    public string Label=>label;

    public LabelAttribute(string label) { this.label=label; }
}
