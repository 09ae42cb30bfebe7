/*
 * Defines the plain data types shared by the VM runtime: two render record structs, byte codes for
 * syntax node kinds, the kinds a runtime value can have, and a bit set of VM profile options.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Numerics;
using System.Runtime;
using System.Windows.Forms;
using Microsoft.Win32;

internal struct CbGpuRenderCommand
{
    internal int Kind;
    internal int X1;
    internal int Y1;
    internal int X2;
    internal int Y2;
    internal uint Color;
    internal int Width;
}

internal struct CbGpuRenderOperation
{
    internal int Kind;
    internal int Count;
    internal int Frame;
    internal uint ColorA;
    internal uint ColorB;
    internal int ExplicitOffset;
}

/// <summary>
/// Statement node codes run from 1 to 15 and expression node codes from 30 to 38.
/// </summary>
internal static class CbNodeKind
{
    internal const byte Program = 1;
    internal const byte Block = 2;
    internal const byte Library = 3;
    internal const byte Function = 4;
    internal const byte Parameter = 5;
    internal const byte VariableDeclaration = 6;
    internal const byte ExpressionStatement = 7;
    internal const byte If = 8;
    internal const byte While = 9;
    internal const byte For = 10;
    internal const byte Return = 11;
    internal const byte Break = 12;
    internal const byte Continue = 13;
    internal const byte TryCatch = 14;
    internal const byte Save = 15;
    internal const byte Literal = 30;
    internal const byte Variable = 31;
    internal const byte Array = 32;
    internal const byte Index = 33;
    internal const byte Call = 34;
    internal const byte Unary = 35;
    internal const byte Binary = 36;
    internal const byte Assign = 37;
    internal const byte Ternary = 38;
}

/// <summary>
/// Program compares a saved value's Kind with Null before printing it.
/// </summary>
internal enum CbValueKind
{
    Null,
    Integer,
    Float,
    Boolean,
    String,
    Array
}

/// <summary>
/// Each member occupies its own bit, so profiles combine with bitwise OR, and None means no bit is
/// set.
/// </summary>
[Flags]
internal enum CbVmProfileFlags : uint
{
    None = 0,
    Small = 1u << 0,
    Ai = 1u << 1,
    Fps = 1u << 2,
    Compute = 1u << 3,
    Graphics = 1u << 4,
    Threaded = 1u << 5,
    LinkedRuntimes = 1u << 6,
    Uncapped = 1u << 7,
    UsageHigh = 1u << 8
}
