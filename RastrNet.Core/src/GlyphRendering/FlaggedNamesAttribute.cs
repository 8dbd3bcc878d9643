using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace GlyphRendering;

[DebuggerNonUserCode]
[ExcludeFromCodeCoverage]
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, Inherited=false, AllowMultiple=true) ]
sealed class FlaggedNamesAttribute:Attribute
{
    /// <summary>
    /// The flag is fixed at construction and applies alike to every name in the list.
    /// </summary>
    readonly bool enabled;
    readonly string[] names;
    public bool Enabled=>enabled;
    public string[] GetNames=>names;

    /// <summary>
    /// Wraps one name in a one-element array, matching the shape of the params overload.
    /// </summary>
    public FlaggedNamesAttribute(bool enabled, string name)
        {this.enabled=enabled; names=new[]{name};}
    public FlaggedNamesAttribute(bool enabled, params string[] names)
        {this.enabled=enabled; this.names=names;}
}
