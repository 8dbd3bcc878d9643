using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace GlyphRendering;

[DebuggerNonUserCode]
[ExcludeFromCodeCoverage]
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, Inherited=false, AllowMultiple=true)]
sealed class MemberNamesAttribute:Attribute
{
    readonly string[] members;
    public string[] GetMembers =>members;

    /// <summary>
    /// Wraps one name in a one-element array so GetMembers returns an array in both forms.
    /// </summary>
    public MemberNamesAttribute(string member)
        {members=new[]{member};}
    public MemberNamesAttribute(params string[] members)
        {this.members=members;}
}
