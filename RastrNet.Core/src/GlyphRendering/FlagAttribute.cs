/*
 * Marks parameters only and is not inherited. It carries one bool, fixed in the constructor and
 * read back through Required, and is hidden from debugger stepping and from coverage.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace GlyphRendering;

[DebuggerNonUserCode]
[ExcludeFromCodeCoverage]
[AttributeUsage(AttributeTargets.Parameter, Inherited=false)]
sealed class FlagAttribute:Attribute
{
    readonly bool required;
    public bool Required=>required;

    public FlagAttribute(bool required) {this.required=required;}
}
