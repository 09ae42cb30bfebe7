/*
 * Defines the plain data types shared by the VM runtime: two render record structs, byte codes for
 * syntax node kinds, the kinds a runtime value can have, and a bit set of VM profile options.
 * Below them stand the VM itself, which decodes a node tree from bytecode and interprets it with
 * console, window and bridge builtins, and the resource policy of the guarded routes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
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

/// <summary>
/// The one error type of the VM and its bridges; Program reports its message, and a TryCatch node
/// catches it.
/// </summary>
internal sealed class CbVmRuntimeException : Exception
{
    internal CbVmRuntimeException(string message) : base(message)
    {
    }
}

/// <summary>
/// What a VM run leaves for Program: HTML for the app UI, the native window it used, and the value
/// of the last Save node.
/// </summary>
internal sealed class CbVmRunResult
{
    internal string UiHtml;
    internal bool NativeUiUsed;
    internal string NativeUiTitle;
    internal string NativeUiFramePath;
    internal CbValue SavedValue;
}

/// <summary>
/// A runtime value: Data holds a long, double, bool, string or List of values as Kind says, and
/// null for Null. Arrays are shared by reference, so an element assignment is seen by every holder.
/// </summary>
internal sealed class CbValue
{
    internal static readonly CbValue Null = new CbValue(CbValueKind.Null, null);
    internal readonly CbValueKind Kind;
    internal readonly object Data;

    internal CbValue(CbValueKind kind, object data)
    {
        Kind = kind;
        Data = data;
    }
}

/// <summary>
/// The guarded routes' budget: the process yields the CPU to interactive work and the collector
/// gives memory back before the payload runs.
/// </summary>
internal static class CbRuntimeResourcePolicy
{
    internal static void ApplyCpuBudget()
    {
        using (Process self = Process.GetCurrentProcess())
        {
            self.PriorityClass = ProcessPriorityClass.BelowNormal;
        }
    }

    internal static void ApplyRamBudget()
    {
        GCSettings.LatencyMode = GCLatencyMode.Batch;
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect();
    }
}

/// <summary>
/// Bytecode is "CBVM", a little-endian uint of CbVmProfileFlags, then the Program node. A node is
/// its CbNodeKind byte, a text (uint byte length and UTF-8), a value for Literal nodes, a ushort
/// child count and the children. A value is its CbValueKind byte followed by a long, a double, a
/// byte, a text, or a uint count of values for an array.
/// </summary>
internal sealed class RalnoTorVmRuntime
{
    private sealed class Node
    {
        internal byte Kind;
        internal string Text;
        internal CbValue Value;
        internal Node[] Children;
    }

    private sealed class Scope
    {
        private readonly Dictionary<string, CbValue> values = new Dictionary<string, CbValue>(StringComparer.Ordinal);
        private readonly Scope parent;

        internal Scope(Scope parentScope)
        {
            parent = parentScope;
        }

        internal void Declare(string name, CbValue value)
        {
            values[name] = value;
        }

        internal CbValue Get(string name)
        {
            for (Scope scope = this; scope != null; scope = scope.parent)
            {
                CbValue value;
                if (scope.values.TryGetValue(name, out value)) return value;
            }
            throw new CbVmRuntimeException("Variable '" + name + "' is not declared.");
        }

        internal void Set(string name, CbValue value)
        {
            for (Scope scope = this; scope != null; scope = scope.parent)
            {
                if (scope.values.ContainsKey(name))
                {
                    scope.values[name] = value;
                    return;
                }
            }
            throw new CbVmRuntimeException("Variable '" + name + "' is not declared.");
        }
    }

    private enum Flow
    {
        Next,
        Break,
        Continue,
        Return
    }

    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("CBVM");
    private static readonly CbValue True = new CbValue(CbValueKind.Boolean, true);
    private static readonly CbValue False = new CbValue(CbValueKind.Boolean, false);

    private readonly CbVmRunResult result = new CbVmRunResult();
    private readonly TextReader input;
    private readonly TextWriter output;
    private readonly bool dryRun;
    private readonly CbVmProfileFlags flags;
    private readonly Scope globals = new Scope(null);
    private readonly Dictionary<string, Node> functions = new Dictionary<string, Node>(StringComparer.Ordinal);
    private readonly HashSet<string> imports = new HashSet<string>(StringComparer.Ordinal);
    private bool plannedText;
    private bool plannedLine;
    private bool plannedCircle;
    private CbImmediateUi ui;
    private CbValue returnValue = CbValue.Null;

    private RalnoTorVmRuntime(TextReader inputReader, TextWriter outputWriter, bool dryRunValue, CbVmProfileFlags profile)
    {
        input = inputReader;
        output = outputWriter;
        dryRun = dryRunValue;
        flags = profile;
    }

    internal static bool IsExecutable(byte[] code)
    {
        if (code == null || code.Length < Magic.Length + 4) return false;
        for (int i = 0; i < Magic.Length; i++)
        {
            if (code[i] != Magic[i]) return false;
        }
        return true;
    }

    /// <summary>
    /// Runs the program to its end; a window it opened is closed before the result is returned, also
    /// when a runtime error ends the run.
    /// </summary>
    internal static CbVmRunResult Execute(byte[] code, TextReader input, TextWriter output, bool dryRun)
    {
        if (!IsExecutable(code)) throw new CbVmRuntimeException("The payload is not RalnoTor VM bytecode.");
        Node program;
        RalnoTorVmRuntime vm;
        try
        {
            using (BinaryReader reader = new BinaryReader(new MemoryStream(code, Magic.Length, code.Length - Magic.Length), Encoding.UTF8))
            {
                vm = new RalnoTorVmRuntime(input, output, dryRun, (CbVmProfileFlags)reader.ReadUInt32());
                program = ReadNode(reader);
            }
        }
        catch (EndOfStreamException)
        {
            throw new CbVmRuntimeException("The VM bytecode ends inside a node.");
        }
        if (program.Kind != CbNodeKind.Program) throw new CbVmRuntimeException("The VM bytecode does not start with a Program node.");
        vm.Plan(program);
        try
        {
            foreach (Node child in program.Children)
            {
                if (child.Kind == CbNodeKind.Function || child.Kind == CbNodeKind.Library) vm.Exec(child, vm.globals);
            }
            vm.Exec(program, vm.globals);
        }
        finally
        {
            if (vm.ui != null) vm.ui.Dispose();
        }
        return vm.result;
    }

    internal static string FormatValue(CbValue value)
    {
        switch (value.Kind)
        {
            case CbValueKind.Integer: return ((long)value.Data).ToString(CultureInfo.InvariantCulture);
            case CbValueKind.Float: return ((double)value.Data).ToString("R", CultureInfo.InvariantCulture);
            case CbValueKind.Boolean: return (bool)value.Data ? "true" : "false";
            case CbValueKind.String: return (string)value.Data;
            case CbValueKind.Array:
                List<string> items = ((List<CbValue>)value.Data).ConvertAll(FormatValue);
                return "[" + String.Join(", ", items) + "]";
            default: return "null";
        }
    }

    private static Node ReadNode(BinaryReader reader)
    {
        Node node = new Node();
        node.Kind = reader.ReadByte();
        node.Text = ReadText(reader);
        if (node.Kind == CbNodeKind.Literal) node.Value = ReadValue(reader);
        node.Children = new Node[reader.ReadUInt16()];
        for (int i = 0; i < node.Children.Length; i++) node.Children[i] = ReadNode(reader);
        return node;
    }

    private static string ReadText(BinaryReader reader)
    {
        int length = checked((int)reader.ReadUInt32());
        byte[] bytes = reader.ReadBytes(length);
        if (bytes.Length != length) throw new EndOfStreamException();
        return Encoding.UTF8.GetString(bytes);
    }

    private static CbValue ReadValue(BinaryReader reader)
    {
        CbValueKind kind = (CbValueKind)reader.ReadByte();
        switch (kind)
        {
            case CbValueKind.Null: return CbValue.Null;
            case CbValueKind.Integer: return new CbValue(kind, reader.ReadInt64());
            case CbValueKind.Float: return new CbValue(kind, reader.ReadDouble());
            case CbValueKind.Boolean: return Flag(reader.ReadByte() != 0);
            case CbValueKind.String: return new CbValue(kind, ReadText(reader));
            case CbValueKind.Array:
                uint count = reader.ReadUInt32();
                List<CbValue> items = new List<CbValue>();
                for (uint i = 0; i < count; i++) items.Add(ReadValue(reader));
                return new CbValue(kind, items);
            default: throw new CbVmRuntimeException("Unknown literal kind " + ((int)kind).ToString(CultureInfo.InvariantCulture) + ".");
        }
    }

    /// <summary>
    /// Notes which GDI draw kinds the program calls, so the window can warm their objects up at
    /// init_window.
    /// </summary>
    private void Plan(Node node)
    {
        if (node.Kind == CbNodeKind.Call)
        {
            plannedText |= node.Text == "draw_text";
            plannedLine |= node.Text == "draw_line";
            plannedCircle |= node.Text == "draw_circle";
        }
        foreach (Node child in node.Children) Plan(child);
    }

    private Flow Exec(Node node, Scope scope)
    {
        Node[] c = node.Children;
        switch (node.Kind)
        {
            case CbNodeKind.Program:
            case CbNodeKind.Block:
                Scope inner = node.Kind == CbNodeKind.Block ? new Scope(scope) : scope;
                foreach (Node child in c)
                {
                    Flow flow = Exec(child, inner);
                    if (flow != Flow.Next) return flow;
                }
                return Flow.Next;
            case CbNodeKind.Library:
                imports.Add(node.Text);
                return Flow.Next;
            case CbNodeKind.Function:
                functions[node.Text] = node;
                return Flow.Next;
            case CbNodeKind.VariableDeclaration:
                scope.Declare(node.Text, c.Length > 0 ? Eval(c[0], scope) : CbValue.Null);
                return Flow.Next;
            case CbNodeKind.ExpressionStatement:
                Eval(c[0], scope);
                return Flow.Next;
            case CbNodeKind.If:
                if (Truthy(Eval(c[0], scope))) return Exec(c[1], scope);
                return c.Length > 2 ? Exec(c[2], scope) : Flow.Next;
            case CbNodeKind.While:
                while (Truthy(Eval(c[0], scope)))
                {
                    Flow flow = Exec(c[1], scope);
                    if (flow == Flow.Break) break;
                    if (flow == Flow.Return) return flow;
                }
                return Flow.Next;
            case CbNodeKind.For:
                // Children: initialiser statement, condition, step expression, body; the
                // initialiser's variables live in a scope of the loop's own.
                Scope loop = new Scope(scope);
                Exec(c[0], loop);
                for (; Truthy(Eval(c[1], loop)); Eval(c[2], loop))
                {
                    Flow flow = Exec(c[3], loop);
                    if (flow == Flow.Break) break;
                    if (flow == Flow.Return) return flow;
                }
                return Flow.Next;
            case CbNodeKind.Return:
                returnValue = c.Length > 0 ? Eval(c[0], scope) : CbValue.Null;
                return Flow.Return;
            case CbNodeKind.Break:
                return Flow.Break;
            case CbNodeKind.Continue:
                return Flow.Continue;
            case CbNodeKind.TryCatch:
                try
                {
                    return Exec(c[0], scope);
                }
                catch (CbVmRuntimeException ex)
                {
                    Scope handler = new Scope(scope);
                    if (node.Text.Length > 0) handler.Declare(node.Text, Text(ex.Message));
                    return Exec(c[1], handler);
                }
            case CbNodeKind.Save:
                result.SavedValue = Eval(c[0], scope);
                return Flow.Next;
            default:
                throw new CbVmRuntimeException("Node kind " + node.Kind.ToString(CultureInfo.InvariantCulture) + " is not a statement.");
        }
    }

    private CbValue Eval(Node node, Scope scope)
    {
        Node[] c = node.Children;
        switch (node.Kind)
        {
            case CbNodeKind.Literal:
                return node.Value;
            case CbNodeKind.Variable:
                return scope.Get(node.Text);
            case CbNodeKind.Array:
                List<CbValue> items = new List<CbValue>(c.Length);
                foreach (Node child in c) items.Add(Eval(child, scope));
                return new CbValue(CbValueKind.Array, items);
            case CbNodeKind.Index:
                List<CbValue> list = ArrayOf(Eval(c[0], scope), "Indexing");
                return list[Position(list, Eval(c[1], scope))];
            case CbNodeKind.Call:
                CbValue[] args = new CbValue[c.Length];
                for (int i = 0; i < c.Length; i++) args[i] = Eval(c[i], scope);
                return Call(node.Text, args);
            case CbNodeKind.Unary:
                CbValue operand = Eval(c[0], scope);
                if (node.Text == "!") return Flag(!Truthy(operand));
                if (node.Text == "-" && operand.Kind == CbValueKind.Integer) return Integer(-(long)operand.Data);
                if (node.Text == "-" && operand.Kind == CbValueKind.Float) return Float(-(double)operand.Data);
                throw new CbVmRuntimeException("Operator '" + node.Text + "' cannot be applied to " + operand.Kind + ".");
            case CbNodeKind.Binary:
                if (node.Text == "&&") return Flag(Truthy(Eval(c[0], scope)) && Truthy(Eval(c[1], scope)));
                if (node.Text == "||") return Flag(Truthy(Eval(c[0], scope)) || Truthy(Eval(c[1], scope)));
                return Binary(node.Text, Eval(c[0], scope), Eval(c[1], scope));
            case CbNodeKind.Assign:
                CbValue value = Eval(c[1], scope);
                if (c[0].Kind == CbNodeKind.Variable)
                {
                    scope.Set(c[0].Text, value);
                }
                else if (c[0].Kind == CbNodeKind.Index)
                {
                    List<CbValue> target = ArrayOf(Eval(c[0].Children[0], scope), "Indexing");
                    target[Position(target, Eval(c[0].Children[1], scope))] = value;
                }
                else
                {
                    throw new CbVmRuntimeException("Only a variable or an array element can be assigned.");
                }
                return value;
            case CbNodeKind.Ternary:
                return Truthy(Eval(c[0], scope)) ? Eval(c[1], scope) : Eval(c[2], scope);
            default:
                throw new CbVmRuntimeException("Node kind " + node.Kind.ToString(CultureInfo.InvariantCulture) + " is not an expression.");
        }
    }

    private static CbValue Binary(string op, CbValue a, CbValue b)
    {
        if (op == "==") return Flag(Equal(a, b));
        if (op == "!=") return Flag(!Equal(a, b));
        if (op == "+" && (a.Kind == CbValueKind.String || b.Kind == CbValueKind.String)) return Text(FormatValue(a) + FormatValue(b));
        int? order = null;
        if (a.Kind == CbValueKind.String && b.Kind == CbValueKind.String)
        {
            order = String.CompareOrdinal((string)a.Data, (string)b.Data);
        }
        else if (a.Kind == CbValueKind.Integer && b.Kind == CbValueKind.Integer)
        {
            long x = (long)a.Data, y = (long)b.Data;
            if ((op == "/" || op == "%") && y == 0) throw new CbVmRuntimeException("Division by zero.");
            switch (op)
            {
                case "+": return Integer(x + y);
                case "-": return Integer(x - y);
                case "*": return Integer(x * y);
                case "/": return Integer(x / y);
                case "%": return Integer(x % y);
            }
            order = x.CompareTo(y);
        }
        else if (IsNumber(a) && IsNumber(b))
        {
            double x = Convert.ToDouble(a.Data, CultureInfo.InvariantCulture), y = Convert.ToDouble(b.Data, CultureInfo.InvariantCulture);
            switch (op)
            {
                case "+": return Float(x + y);
                case "-": return Float(x - y);
                case "*": return Float(x * y);
                case "/": return Float(x / y);
                case "%": return Float(x % y);
            }
            order = x.CompareTo(y);
        }
        switch (order.HasValue ? op : "")
        {
            case "<": return Flag(order < 0);
            case "<=": return Flag(order <= 0);
            case ">": return Flag(order > 0);
            case ">=": return Flag(order >= 0);
        }
        throw new CbVmRuntimeException("Operator '" + op + "' cannot be applied to " + a.Kind + " and " + b.Kind + ".");
    }

    private static bool Equal(CbValue a, CbValue b)
    {
        if (IsNumber(a) && IsNumber(b))
        {
            return a.Kind == CbValueKind.Integer && b.Kind == CbValueKind.Integer
                ? (long)a.Data == (long)b.Data
                : Convert.ToDouble(a.Data, CultureInfo.InvariantCulture) == Convert.ToDouble(b.Data, CultureInfo.InvariantCulture);
        }
        return a.Kind == b.Kind && (a.Kind == CbValueKind.Array ? ReferenceEquals(a.Data, b.Data) : Equals(a.Data, b.Data));
    }

    private static bool IsNumber(CbValue value)
    {
        return value.Kind == CbValueKind.Integer || value.Kind == CbValueKind.Float;
    }

    private static bool Truthy(CbValue value)
    {
        switch (value.Kind)
        {
            case CbValueKind.Integer: return (long)value.Data != 0;
            case CbValueKind.Float: return (double)value.Data != 0;
            case CbValueKind.Boolean: return (bool)value.Data;
            case CbValueKind.String: return ((string)value.Data).Length > 0;
            case CbValueKind.Array: return ((List<CbValue>)value.Data).Count > 0;
            default: return false;
        }
    }

    private static List<CbValue> ArrayOf(CbValue value, string what)
    {
        if (value.Kind != CbValueKind.Array) throw new CbVmRuntimeException(what + " needs an array, not " + value.Kind + ".");
        return (List<CbValue>)value.Data;
    }

    private static int Position(List<CbValue> list, CbValue index)
    {
        if (index.Kind != CbValueKind.Integer || (long)index.Data < 0 || (long)index.Data >= list.Count)
        {
            throw new CbVmRuntimeException("Index " + FormatValue(index) + " is out of range.");
        }
        return (int)(long)index.Data;
    }

    private static CbValue Integer(long value)
    {
        return new CbValue(CbValueKind.Integer, value);
    }

    private static CbValue Float(double value)
    {
        return new CbValue(CbValueKind.Float, value);
    }

    private static CbValue Text(string value)
    {
        return new CbValue(CbValueKind.String, value);
    }

    private static CbValue Flag(bool value)
    {
        return value ? True : False;
    }

    private static CbValue Numbers<T>(IEnumerable<T> values)
    {
        List<CbValue> items = new List<CbValue>();
        foreach (T value in values) items.Add(Integer(Convert.ToInt64(value, CultureInfo.InvariantCulture)));
        return new CbValue(CbValueKind.Array, items);
    }

    /// <summary>
    /// Created at the first window builtin, with the options the profile flags choose.
    /// </summary>
    private CbImmediateUi Ui
    {
        get
        {
            if (ui == null)
            {
                bool threaded = (flags & CbVmProfileFlags.Threaded) != 0;
                ulong budget = (flags & CbVmProfileFlags.UsageHigh) != 0 ? 1UL << 30 : (flags & CbVmProfileFlags.Small) != 0 ? 64UL << 20 : 256UL << 20;
                ui = new CbImmediateUi(dryRun, result, (flags & CbVmProfileFlags.Graphics) != 0, threaded,
                    (flags & CbVmProfileFlags.Fps) != 0, (flags & CbVmProfileFlags.Uncapped) != 0,
                    threaded ? Environment.ProcessorCount : 1, budget);
                ui.SetPlannedWarmups(plannedText, plannedLine, plannedCircle);
            }
            return ui;
        }
    }

    private CbValue Call(string name, CbValue[] a)
    {
        Node function;
        if (functions.TryGetValue(name, out function))
        {
            Node[] c = function.Children;
            Expect(name, a, c.Length - 1);
            Scope frame = new Scope(globals);
            for (int i = 0; i < a.Length; i++) frame.Declare(c[i].Text, a[i]);
            returnValue = CbValue.Null;
            if (Exec(c[c.Length - 1], frame) != Flow.Return) return CbValue.Null;
            return returnValue;
        }
        int dot = name.IndexOf('.');
        if (dot > 0 && !imports.Contains(name.Substring(0, dot)))
        {
            throw new CbVmRuntimeException("Library '" + name.Substring(0, dot) + "' is not imported.");
        }
        switch (name)
        {
            case "print":
                output.WriteLine(String.Join(" ", Array.ConvertAll(a, FormatValue)));
                return CbValue.Null;
            case "input":
                if (a.Length > 1) Expect(name, a, 1);
                if (a.Length == 1) output.Write(FormatValue(a[0]));
                string line = input.ReadLine();
                return line == null ? CbValue.Null : Text(line);
            case "ui":
                Expect(name, a, 1);
                result.UiHtml = StringArg(name, a, 0);
                return CbValue.Null;
            case "init_window":
                Expect(name, a, 3);
                Ui.InitWindow(Int(name, a, 0), Int(name, a, 1), StringArg(name, a, 2));
                return CbValue.Null;
            case "handle_events":
                Expect(name, a, 0);
                Ui.HandleEvents();
                return CbValue.Null;
            case "set_background":
                Expect(name, a, 1);
                Ui.SetBackground(Int(name, a, 0));
                return CbValue.Null;
            case "draw_rect":
                Expect(name, a, 5);
                Ui.DrawRect(Int(name, a, 0), Int(name, a, 1), Int(name, a, 2), Int(name, a, 3), Int(name, a, 4));
                return CbValue.Null;
            case "draw_text":
                Expect(name, a, 5);
                Ui.DrawText(Int(name, a, 0), Int(name, a, 1), FormatValue(a[2]), Int(name, a, 3), Int(name, a, 4));
                return CbValue.Null;
            case "draw_line":
                Expect(name, a, 6);
                Ui.DrawLine(Int(name, a, 0), Int(name, a, 1), Int(name, a, 2), Int(name, a, 3), Int(name, a, 4), Int(name, a, 5));
                return CbValue.Null;
            case "draw_circle":
                Expect(name, a, 4);
                Ui.DrawCircle(Int(name, a, 0), Int(name, a, 1), Int(name, a, 2), Int(name, a, 3));
                return CbValue.Null;
            case "is_mouse_over":
                Expect(name, a, 4);
                return Flag(Ui.IsMouseOver(Int(name, a, 0), Int(name, a, 1), Int(name, a, 2), Int(name, a, 3)));
            case "is_mouse_clicked":
                Expect(name, a, 0);
                return Flag(Ui.IsMouseClicked());
            case "is_mouse_down":
                Expect(name, a, 0);
                return Flag(Ui.IsMouseDown());
            case "mouse_x":
                Expect(name, a, 0);
                return Integer(Ui.MouseX);
            case "mouse_y":
                Expect(name, a, 0);
                return Integer(Ui.MouseY);
            case "mouse_delta_x":
                Expect(name, a, 0);
                return Integer(Ui.MouseDeltaX);
            case "mouse_delta_y":
                Expect(name, a, 0);
                return Integer(Ui.MouseDeltaY);
            case "is_key_down":
                Expect(name, a, 1);
                return Flag(Ui.IsKeyDown(StringArg(name, a, 0)));
            case "is_key_pressed":
                Expect(name, a, 1);
                return Flag(Ui.IsKeyPressed(StringArg(name, a, 0)));
            case "lock_cursor":
                Expect(name, a, 1);
                Ui.SetCursorLocked(Truthy(a[0]));
                return CbValue.Null;
            case "should_close":
                Expect(name, a, 0);
                return Flag(Ui.ShouldClose());
            case "swap_buffers":
            case "swap_buffers_fast":
                Expect(name, a, 0);
                if (name == "swap_buffers") Ui.SwapBuffers();
                else Ui.SwapBuffersFast();
                // The small profile gives the frame's queues and scratch arrays back after each
                // frame.
                if ((flags & CbVmProfileFlags.Small) != 0) Ui.TrimRetainedMemory();
                return CbValue.Null;
            case "cleanup":
                Expect(name, a, 0);
                Ui.Cleanup();
                return CbValue.Null;
            case "CB-Render.grid":
                Expect(name, a, 7);
                Ui.DrawGrid(Int(name, a, 0), Int(name, a, 1), Int(name, a, 2), Int(name, a, 3), Int(name, a, 4), Int(name, a, 5), Int(name, a, 6));
                return CbValue.Null;
            case "CB-Render.panel":
                Expect(name, a, 7);
                Ui.DrawPanel(Int(name, a, 0), Int(name, a, 1), Int(name, a, 2), Int(name, a, 3), Int(name, a, 4), Int(name, a, 5), Int(name, a, 6));
                return CbValue.Null;
            case "CB-Render.bar":
                Expect(name, a, 8);
                Ui.DrawBar(Int(name, a, 0), Int(name, a, 1), Int(name, a, 2), Int(name, a, 3), Number(name, a, 4), Number(name, a, 5), Int(name, a, 6), Int(name, a, 7));
                return CbValue.Null;
            case "CB-Render.sprite":
                Expect(name, a, 7);
                Ui.DrawSprite(Int(name, a, 0), Int(name, a, 1), Int(name, a, 2), Int(name, a, 3), Int(name, a, 4), Int(name, a, 5), Int(name, a, 6));
                return CbValue.Null;
            case "CB-Render.world_rect":
                Expect(name, a, 7);
                Ui.DrawWorldRect(Int(name, a, 0), Int(name, a, 1), Int(name, a, 2), Int(name, a, 3), Int(name, a, 4), Int(name, a, 5), Int(name, a, 6));
                return CbValue.Null;
            case "CB-Render.world_circle":
                Expect(name, a, 6);
                Ui.DrawWorldCircle(Int(name, a, 0), Int(name, a, 1), Int(name, a, 2), Int(name, a, 3), Int(name, a, 4), Int(name, a, 5));
                return CbValue.Null;
            case "CB-Render.tilemap":
                Expect(name, a, 8);
                Ui.DrawTilemap(Int(name, a, 0), Int(name, a, 1), Int(name, a, 2), Int(name, a, 3), Int(name, a, 4), Int(name, a, 5), Int(name, a, 6), Int(name, a, 7));
                return CbValue.Null;
            case "CB-Render.rect_field":
                Expect(name, a, 4);
                Ui.DrawRectField(Int(name, a, 0), Int(name, a, 1), Int(name, a, 2), Int(name, a, 3));
                return CbValue.Null;
            case "CB-Render.starfield":
                Expect(name, a, 3);
                Ui.DrawStarfield(Int(name, a, 0), Int(name, a, 1), Int(name, a, 2));
                return CbValue.Null;
            case "CB-Render.particles":
                Expect(name, a, 4);
                Ui.DrawParticles(Int(name, a, 0), Int(name, a, 1), Int(name, a, 2), Int(name, a, 3));
                return CbValue.Null;
            case "CB-Render.cube":
                Expect(name, a, 6);
                Ui.DrawCube(Int(name, a, 0), Int(name, a, 1), Int(name, a, 2), Int(name, a, 3), Int(name, a, 4), Int(name, a, 5));
                return CbValue.Null;
            case "CB-Render.model_wire":
                Expect(name, a, 8);
                Ui.DrawModelWire(StringArg(name, a, 0), Int(name, a, 1), Int(name, a, 2), Int(name, a, 3), Number(name, a, 4), Number(name, a, 5), Int(name, a, 6), Int(name, a, 7));
                return CbValue.Null;
            case "CB-Render.cube_field":
                Expect(name, a, 3);
                Ui.DrawCubeField(Int(name, a, 0), Int(name, a, 1), Int(name, a, 2));
                return CbValue.Null;
            case "CB-Render.flush":
                Expect(name, a, 0);
                Ui.Flush();
                return CbValue.Null;
            case "CB-Render.gpu_available":
                Expect(name, a, 0);
                return Flag(Ui.GpuRendererAvailable);
            case "CB-Render.backend":
                Expect(name, a, 0);
                return Text(Ui.RendererBackend);
            case "CB-Render.queued_commands":
                Expect(name, a, 0);
                return Integer(Ui.QueuedRenderCommandCount);
            case "CB-Physics.swarm":
                Expect(name, a, 3);
                Ui.DrawPhysicsSwarm(Int(name, a, 0), Int(name, a, 1), Int(name, a, 2));
                return CbValue.Null;
            case "CB-Mouse.hide":
                Expect(name, a, 1);
                Ui.SetCursorHidden(Truthy(a[0]));
                return CbValue.Null;
            case "CB-Mouse.capture":
                Expect(name, a, 2);
                Ui.SetMouseCapture(Truthy(a[0]), Truthy(a[1]));
                return CbValue.Null;
            case "CB-Mouse.ui":
                Expect(name, a, 1);
                Ui.SetMouseUiMode(Truthy(a[0]));
                return CbValue.Null;
            case "CB-Runtime.mix_kernel":
                Expect(name, a, 2);
                return Integer(unchecked((long)CbRawRuntimeBridge.MixKernel(Bits(name, a, 0), Bits(name, a, 1))));
            case "CB-Runtime.parallel_lane":
                Expect(name, a, 3);
                return Integer(unchecked((long)CbRawRuntimeBridge.ParallelKernelLane(Bits(name, a, 0), Bits(name, a, 1), Bits(name, a, 2))));
            case "CB-Runtime.warm_up":
                Expect(name, a, 0);
                CbRawRuntimeBridge.WarmUp();
                CbRasterBridge.WarmUp();
                return CbValue.Null;
            case "CB-GenerationOptimized.query":
                Expect(name, a, 3);
                return Numbers(CbNativeIndexBridge.TopTags(StringArg(name, a, 0), Bits(name, a, 1), Int(name, a, 2)));
            case "CB-GenerationOptimized.warm":
                Expect(name, a, 1);
                return Integer(CbNativeIndexBridge.Warm(StringArg(name, a, 0)));
            case "CB-GenerationOptimized.clear_cache":
                Expect(name, a, 0);
                CbNativeIndexBridge.ClearCache();
                return CbValue.Null;
            case "CB-GenerationOptimized.cache_hits":
                Expect(name, a, 0);
                return Integer(unchecked((long)CbNativeIndexBridge.CacheHits));
            case "CB-GenerationOptimized.cache_misses":
                Expect(name, a, 0);
                return Integer(unchecked((long)CbNativeIndexBridge.CacheMisses));
            case "CB-GenerationOptimized.records_scanned":
                Expect(name, a, 0);
                return Integer(unchecked((long)CbNativeIndexBridge.RecordsScanned));
            case "CB-GPU.probe":
                Expect(name, a, 0);
                ulong memory;
                string adapter;
                bool available = CbGpuBridge.TryProbe(out memory, out adapter);
                return new CbValue(CbValueKind.Array, new List<CbValue> { Flag(available), Integer(unchecked((long)memory)), Text(adapter) });
            case "CB-GPU.score_tags":
                Expect(name, a, 3);
                CbValue[] masks = ArrayOf(a[0], name).ToArray();
                ulong[] documents = new ulong[masks.Length];
                for (int i = 0; i < documents.Length; i++) documents[i] = Bits(name, masks, i);
                return Numbers(CbGpuBridge.ScoreTags(documents, Bits(name, a, 1), Bits(name, a, 2)));
            case "CB-GPU.top_tags":
                Expect(name, a, 4);
                return Numbers(CbGpuBridge.TopTags(StringArg(name, a, 0), Bits(name, a, 1), Int(name, a, 2), Bits(name, a, 3)));
            default:
                throw new CbVmRuntimeException("Unknown function '" + name + "'.");
        }
    }

    private static void Expect(string name, CbValue[] args, int count)
    {
        if (args.Length != count)
        {
            throw new CbVmRuntimeException(name + " expects " + count.ToString(CultureInfo.InvariantCulture) + " arguments.");
        }
    }

    private static long Long(string name, CbValue[] args, int index)
    {
        if (args[index].Kind != CbValueKind.Integer)
        {
            throw new CbVmRuntimeException(name + " argument " + (index + 1).ToString(CultureInfo.InvariantCulture) + " must be an integer.");
        }
        return (long)args[index].Data;
    }

    private static int Int(string name, CbValue[] args, int index)
    {
        long value = Long(name, args, index);
        if (value < int.MinValue || value > int.MaxValue)
        {
            throw new CbVmRuntimeException(name + " argument " + (index + 1).ToString(CultureInfo.InvariantCulture) + " is out of range.");
        }
        return (int)value;
    }

    /// <summary>
    /// Masks, seeds and budgets keep the integer's 64 bits, so -1 is all bits set.
    /// </summary>
    private static ulong Bits(string name, CbValue[] args, int index)
    {
        return unchecked((ulong)Long(name, args, index));
    }

    private static double Number(string name, CbValue[] args, int index)
    {
        if (!IsNumber(args[index]))
        {
            throw new CbVmRuntimeException(name + " argument " + (index + 1).ToString(CultureInfo.InvariantCulture) + " must be a number.");
        }
        return Convert.ToDouble(args[index].Data, CultureInfo.InvariantCulture);
    }

    private static string StringArg(string name, CbValue[] args, int index)
    {
        if (args[index].Kind != CbValueKind.String)
        {
            throw new CbVmRuntimeException(name + " argument " + (index + 1).ToString(CultureInfo.InvariantCulture) + " must be a string.");
        }
        return (string)args[index].Data;
    }
}
