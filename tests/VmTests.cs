/*
 * The VM's node semantics, its bytecode checks and the argument checks of its builtins, run in
 * process through RalnoTorVmRuntime.Execute as Program calls it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static Cba;

public class VmTests
{
    internal static CbVmRunResult Execute(CbVmProfileFlags flags, params byte[][] statements)
    {
        return RalnoTorVmRuntime.Execute(Vm(flags, statements), new StringReader(""), new StringWriter(), true);
    }

    internal static string Saved(params byte[][] statements)
    {
        return RalnoTorVmRuntime.FormatValue(Execute(CbVmProfileFlags.None, statements).SavedValue);
    }

    internal static string Error(CbVmProfileFlags flags, params byte[][] statements)
    {
        return Assert.Throws<CbVmRuntimeException>(() => Execute(flags, statements)).Message;
    }

    private static byte[] If(byte[] condition, byte[] then)
    {
        return Node(CbNodeKind.If, "", condition, then);
    }

    [Fact]
    public void FunctionsRecurseAndReturn()
    {
        byte[] factorial = Node(CbNodeKind.Function, "factorial", Node(CbNodeKind.Parameter, "n"), Block(
            If(Binary("<=", Variable("n"), Integer(1)), Node(CbNodeKind.Return, "", Integer(1))),
            Node(CbNodeKind.Return, "", Binary("*", Variable("n"), Call("factorial", Binary("-", Variable("n"), Integer(1)))))));
        Assert.Equal("3628800", Saved(Save(Call("factorial", Integer(10))), factorial));
    }

    [Fact]
    public void LoopsBreakAndContinue()
    {
        byte[] forLoop = Node(CbNodeKind.For, "", Let("i", Integer(0)), Binary("<", Variable("i"), Integer(10)),
            Node(CbNodeKind.Assign, "", Variable("i"), Binary("+", Variable("i"), Integer(1))),
            Block(If(Binary("==", Variable("i"), Integer(7)), Node(CbNodeKind.Break, "")),
                If(Binary("==", Binary("%", Variable("i"), Integer(2)), Integer(0)), Node(CbNodeKind.Continue, "")),
                Assign(Variable("sum"), Binary("+", Variable("sum"), Variable("i")))));
        byte[] whileLoop = Node(CbNodeKind.While, "", Integer(1), Block(
            Assign(Variable("n"), Binary("+", Variable("n"), Integer(1))),
            If(Binary(">=", Variable("n"), Integer(3)), Node(CbNodeKind.Break, ""))));
        Assert.Equal("[9, 3]", Saved(Let("sum", Integer(0)), Let("n", Integer(0)), forLoop, whileLoop,
            Save(Node(CbNodeKind.Array, "", Variable("sum"), Variable("n")))));
    }

    [Fact]
    public void TryCatchBindsTheRuntimeErrorMessage()
    {
        Assert.Equal("Division by zero.", Saved(Node(CbNodeKind.TryCatch, "problem",
            Block(Let("x", Binary("/", Integer(1), Integer(0))), Save(String("not reached"))),
            Block(Save(Variable("problem"))))));
    }

    [Fact]
    public void ArraysAreSharedAndIndexChecked()
    {
        Assert.Equal("[5, b, [2.5, true]]", Saved(
            Let("a", Node(CbNodeKind.Array, "", Integer(1), String("b"), Node(CbNodeKind.Array, "", Float(2.5), Binary("==", Integer(1), Integer(1))))),
            Let("b", Variable("a")),
            Assign(Node(CbNodeKind.Index, "", Variable("b"), Integer(0)), Integer(5)),
            Save(Variable("a"))));
        Assert.Equal("Index 3 is out of range.", Error(CbVmProfileFlags.None,
            Save(Node(CbNodeKind.Index, "", Node(CbNodeKind.Array, "", Integer(1)), Integer(3)))));
    }

    public static readonly object[][] Expressions =
    {
        new object[] { Binary("+", String("a"), Float(1.5)), "a1.5" },
        new object[] { Binary("/", Integer(7), Integer(2)), "3" },
        new object[] { Binary("/", Integer(7), Float(2)), "3.5" },
        new object[] { Binary("==", Integer(2), Float(2)), "true" },
        new object[] { Binary("<", String("abc"), String("abd")), "true" },
        new object[] { Binary("&&", Integer(0), Variable("undeclared")), "false" },
        new object[] { Node(CbNodeKind.Unary, "-", Float(2.5)), "-2.5" },
        new object[] { Node(CbNodeKind.Unary, "!", String("")), "true" },
        new object[] { Node(CbNodeKind.Ternary, "", String("yes"), Integer(1), Integer(2)), "1" },
    };

    [Theory]
    [MemberData(nameof(Expressions))]
    public void OperatorsFollowTheirKinds(byte[] expression, string expected)
    {
        Assert.Equal(expected, Saved(Save(expression)));
    }

    public static readonly object[][] Errors =
    {
        new object[] { Do("nothing"), "Unknown function 'nothing'." },
        new object[] { Do("CB-Render.flush"), "Library 'CB-Render' is not imported." },
        new object[] { Block(Block(Let("x", Integer(1))), Save(Variable("x"))), "Variable 'x' is not declared." },
        new object[] { Save(Binary("-", String("a"), Integer(1))), "Operator '-' cannot be applied to String and Integer." },
        new object[] { Assign(Integer(1), Integer(2)), "Only a variable or an array element can be assigned." },
        new object[] { Do("draw_rect", Integer(1), Integer(2), Integer(3), Integer(4)), "draw_rect expects 5 arguments." },
        new object[] { Do("draw_rect", String("1"), Integer(2), Integer(3), Integer(4), Integer(5)), "draw_rect argument 1 must be an integer." },
        new object[] { Do("draw_circle", Integer(1), Integer(1L << 40), Integer(3), Integer(4)), "draw_circle argument 2 is out of range." },
        new object[] { Do("draw_rect", Integer(1), Integer(2), Integer(3), Integer(4), Integer(5)), "draw_rect requires init_window first." },
        new object[] { Do("init_window", Integer(0), Integer(10), String("x")), "init_window width and height must be positive." },
    };

    [Theory]
    [MemberData(nameof(Errors))]
    public void RuntimeErrorsNameTheirCause(byte[] statement, string message)
    {
        Assert.Equal(message, Error(CbVmProfileFlags.None, statement));
    }

    [Fact]
    public void BytecodeIsCheckedBeforeItRuns()
    {
        Assert.False(RalnoTorVmRuntime.IsExecutable(System.Text.Encoding.ASCII.GetBytes("CBUI\nCBVM")));
        byte[] program = Vm(CbVmProfileFlags.None, Do("print", Integer(1)));
        Assert.Equal("The VM bytecode ends inside a node.", Assert.Throws<CbVmRuntimeException>(
            () => RalnoTorVmRuntime.Execute(program.Take(program.Length - 1).ToArray(), null, null, true)).Message);
        byte[] block = program.Select((b, i) => i == 8 ? CbNodeKind.Block : b).ToArray();
        Assert.Equal("The VM bytecode does not start with a Program node.", Assert.Throws<CbVmRuntimeException>(
            () => RalnoTorVmRuntime.Execute(block, null, null, true)).Message);
    }

    [Fact]
    public void ProfileFlagsChooseTheWindowOptions()
    {
        byte[] grid = Do("CB-Render.grid", Integer(0), Integer(0), Integer(5000), Integer(1), Integer(1), Integer(1), Integer(0xFFFFFF));
        Assert.Equal("CB-Render.grid columns and rows must be 0..4096.", Error(CbVmProfileFlags.None, WindowProgram(grid)));
        Execute(CbVmProfileFlags.Uncapped, WindowProgram(grid));
        byte[] gpu = Save(Call("CB-Render.gpu_available"));
        Assert.Equal("false", RalnoTorVmRuntime.FormatValue(Execute(CbVmProfileFlags.None, WindowProgram(gpu)).SavedValue));
        Assert.Equal("true", RalnoTorVmRuntime.FormatValue(Execute(CbVmProfileFlags.Graphics, WindowProgram(gpu)).SavedValue));
    }

    [Fact]
    public void LargeBatchFallsBackToTheCpuWhenTheDeviceRefuses()
    {
        CbVmRunResult result = Execute(CbVmProfileFlags.Graphics, WindowProgram(
            Do("CB-Render.starfield", Integer(5000), Integer(1), Integer(0xFFFFFF)),
            Do("CB-Render.flush"), Save(Call("CB-Render.backend"))));
        Assert.Equal("win32-gdi-small-batch-fallback", RalnoTorVmRuntime.FormatValue(result.SavedValue));
        using (Bitmap frame = new Bitmap(result.NativeUiFramePath))
        {
            Assert.Contains(Enumerable.Range(0, 160 * 120), p => frame.GetPixel(p % 160, p / 160).ToArgb() == Color.White.ToArgb());
        }
    }

    [Fact]
    public void ClosingTheWindowEndsTheLoopAndTheRun()
    {
        // The timer closes the shown form as its close button would, which also disposes it.
        using (var closer = new Timer { Interval = 100 })
        {
            closer.Tick += delegate { foreach (var form in Application.OpenForms.Cast<Form>().ToArray()) form.Close(); };
            closer.Start();
            CbVmRunResult result = RalnoTorVmRuntime.Execute(Vm(CbVmProfileFlags.None,
                WindowProgram().Concat(new[] { Save(Call("should_close")) }).ToArray()), new StringReader(""), new StringWriter(), false);
            Assert.Equal("true", RalnoTorVmRuntime.FormatValue(result.SavedValue));
        }
    }

    [Fact]
    public void KeyPressedLastsUntilTheNextHandleEvents()
    {
        // xdotool focuses the shown window and taps Space, trying again when a window it looks at
        // closes under it; state 1 marks the frame that saw the tap.
        using (Process tap = Process.Start("timeout", "60 sh -c \"until xdotool search --sync --onlyvisible --name '^Keys$' windowfocus --sync key space; do sleep 0.1; done\""))
        {
            byte[] state = Variable("state"), pressed = Call("is_key_pressed", String("Space"));
            CbVmRunResult result = RalnoTorVmRuntime.Execute(Vm(CbVmProfileFlags.None,
                Do("init_window", Integer(160), Integer(120), String("Keys")),
                Let("state", Integer(0)), Let("after", Integer(0)), Let("frames", Integer(0)),
                Node(CbNodeKind.While, "", Binary("&&", Binary("<", state, Integer(2)), Binary("<", Variable("frames"), Integer(2000))), Block(
                    Do("handle_events"),
                    Node(CbNodeKind.If, "", Binary("==", state, Integer(1)),
                        Block(Assign(Variable("after"), pressed), Assign(state, Integer(2))),
                        If(pressed, Assign(state, Integer(1)))),
                    Do("swap_buffers"),
                    Assign(Variable("frames"), Binary("+", Variable("frames"), Integer(1))))),
                Save(Node(CbNodeKind.Array, "", state, Variable("after")))), new StringReader(""), new StringWriter(), false);
            tap.WaitForExit();
            Assert.Equal("[2, false]", RalnoTorVmRuntime.FormatValue(result.SavedValue));
        }
    }
}
