using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace GlyphRendering;

[DebuggerNonUserCode]
[ExcludeFromCodeCoverage]
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, Inherited=false, AllowMultiple=true)]
sealed class MemberNotNullAttribute:Attribute
{
    readonly string[] members;
    public string[] Members =>members;

    /// <summary>
    /// Wraps one name in a one-element array so Members returns an array in both forms.
    /// </summary>
    public MemberNotNullAttribute(string member)
        {members=new[]{member};}
    public MemberNotNullAttribute(params string[] members)
        {this.members=members;}
}
