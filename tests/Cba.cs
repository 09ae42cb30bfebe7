/*
 * Test helpers: builds .cba packages and VM bytecode in the layouts that README.md describes, and
 * runs the program under Mono as a user would.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;

// The window tests share one X display and, in process, one WinForms loop, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

internal static class Cba
{
    internal static readonly string Folder = Path.GetDirectoryName(typeof(Cba).Assembly.Location);

    internal static byte[] Package(byte[] payload)
    {
        byte[] bytes = new byte[384 + payload.Length];
        Encoding.ASCII.GetBytes("RALNOTOR").CopyTo(bytes, 0);
        BitConverter.GetBytes(256UL).CopyTo(bytes, 48);
        BitConverter.GetBytes(384UL).CopyTo(bytes, 256 + 16);
        BitConverter.GetBytes((ulong)payload.Length).CopyTo(bytes, 256 + 48);
        payload.CopyTo(bytes, 384);
        return bytes;
    }

    internal static byte[] Inline(byte[] inner)
    {
        byte[] payload = new byte[33 + inner.Length];
        payload[0] = 50;
        BitConverter.GetBytes((ulong)inner.Length).CopyTo(payload, 1);
        inner.CopyTo(payload, 33);
        return payload;
    }

    internal static byte[] Inline(string text)
    {
        return Inline(Encoding.UTF8.GetBytes(text));
    }

    internal static byte[] U256(BigInteger value)
    {
        byte[] payload = new byte[33];
        payload[0] = 19;
        byte[] little = value.ToByteArray();
        Array.Copy(little, 0, payload, 1, Math.Min(32, little.Length));
        return payload;
    }

    internal static byte[] Vm(CbVmProfileFlags flags, params byte[][] statements)
    {
        return Join(Encoding.ASCII.GetBytes("CBVM"), BitConverter.GetBytes((uint)flags), Node(CbNodeKind.Program, "", statements));
    }

    internal static byte[] Node(byte kind, string text, params byte[][] children)
    {
        return Join(new[] { kind }, Text(text), BitConverter.GetBytes((ushort)children.Length), Join(children));
    }

    internal static byte[] Integer(long value)
    {
        return Literal(CbValueKind.Integer, BitConverter.GetBytes(value));
    }

    internal static byte[] Float(double value)
    {
        return Literal(CbValueKind.Float, BitConverter.GetBytes(value));
    }

    internal static byte[] String(string value)
    {
        return Literal(CbValueKind.String, Text(value));
    }

    internal static byte[] Call(string name, params byte[][] args)
    {
        return Node(CbNodeKind.Call, name, args);
    }

    internal static byte[] Do(string name, params byte[][] args)
    {
        return Node(CbNodeKind.ExpressionStatement, "", Call(name, args));
    }

    internal static byte[] Let(string name, byte[] value)
    {
        return Node(CbNodeKind.VariableDeclaration, name, value);
    }

    internal static byte[] Variable(string name)
    {
        return Node(CbNodeKind.Variable, name);
    }

    internal static byte[] Assign(byte[] target, byte[] value)
    {
        return Node(CbNodeKind.ExpressionStatement, "", Node(CbNodeKind.Assign, "", target, value));
    }

    internal static byte[] Binary(string op, byte[] left, byte[] right)
    {
        return Node(CbNodeKind.Binary, op, left, right);
    }

    internal static byte[] Block(params byte[][] statements)
    {
        return Node(CbNodeKind.Block, "", statements);
    }

    internal static byte[] Save(byte[] value)
    {
        return Node(CbNodeKind.Save, "", value);
    }

    /// <summary>
    /// init_window, then one frame of the given draw statements; a dry run ends the loop after it.
    /// </summary>
    internal static byte[][] WindowProgram(params byte[][] draws)
    {
        return new[]
        {
            Node(CbNodeKind.Library, "CB-Render"),
            Do("init_window", Integer(160), Integer(120), String("Frame")),
            Node(CbNodeKind.While, "", Node(CbNodeKind.Unary, "!", Call("should_close")),
                Block(new[] { Do("handle_events") }.Concat(draws).Concat(new[] { Do("swap_buffers") }).ToArray()))
        };
    }

    internal static string TempFile(string name, byte[] bytes)
    {
        string folder = Path.Combine(Path.GetTempPath(), "RalnoTorRuntime.Tests");
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// Starts the program, or another executable in the program's folder, under Mono with input
    /// redirected, and returns its exit code.
    /// </summary>
    internal static int Run(out string output, out string error, string executable, params string[] args)
    {
        ProcessStartInfo start = new ProcessStartInfo("mono",
            string.Join(" ", new[] { Path.Combine(Folder, executable) }.Concat(args).Select(a => "\"" + a + "\"")));
        start.UseShellExecute = false;
        start.RedirectStandardInput = true;
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        using (Process process = Process.Start(start))
        {
            process.StandardInput.Close();
            var errorText = process.StandardError.ReadToEndAsync();
            output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            error = errorText.Result;
            return process.ExitCode;
        }
    }

    internal static int Run(out string output, params string[] args)
    {
        string error;
        return Run(out output, out error, "RalnoTor Runtime.exe", args);
    }

    private static byte[] Literal(CbValueKind kind, byte[] data)
    {
        return Join(new[] { CbNodeKind.Literal }, Text(""), new[] { (byte)kind }, data, BitConverter.GetBytes((ushort)0));
    }

    private static byte[] Text(string value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        return Join(BitConverter.GetBytes((uint)bytes.Length), bytes);
    }

    private static byte[] Join(params byte[][] parts)
    {
        return parts.SelectMany(part => part).ToArray();
    }
}
