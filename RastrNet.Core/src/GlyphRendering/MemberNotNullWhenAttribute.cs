using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace GlyphRendering;

[DebuggerNonUserCode]
[ExcludeFromCodeCoverage]
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, Inherited=false, AllowMultiple=true) ]
sealed class MemberNotNullWhenAttribute:Attribute
{
    /// <summary>
    /// The return value is fixed at construction and applies alike to every member in the list.
    /// </summary>
    readonly bool returnValue;
    readonly string[] members;
    public bool ReturnValue=>returnValue;
    public string[] Members=>members;

    /// <summary>
    /// Wraps one member in a one-element array, matching the shape of the params overload.
    /// </summary>
    public MemberNotNullWhenAttribute(bool returnValue, string member)
        {this.returnValue=returnValue; members=new[]{member};}
    public MemberNotNullWhenAttribute(bool returnValue, params string[] members)
        {this.returnValue=returnValue; this.members=members;}
}
