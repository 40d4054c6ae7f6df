/*
 * Starts a built program as a child process with stdin, stdout and stderr redirected. Tests write
 * lines or raw bytes to it, read its answers one line at a time within a timeout, and wait for its
 * exit code. Run closes input at once and collects all output. Dispose kills the process if it is
 * still running.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;

namespace Obritix.Tests;

// One built program started as a child process, spoken to over stdin/stdout as its caller does.
sealed class Child : IDisposable
{
    readonly Process process;
    readonly Stream stdin;
    readonly StreamReader stdout;

    public Child(string program, IDictionary<string, string>? env, params string[] args)
    {
        // The executable's path comes from the assembly metadata attribute whose key is the
        // program name; Single throws when there is no such attribute or more than one.
        string exe = typeof(Child).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == program).Value!;
        var info = new ProcessStartInfo(exe) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string a in args) info.ArgumentList.Add(a);
        if (env != null) foreach (var (k, v) in env) info.Environment[k] = v;
        process = Process.Start(info)!;
        stdin = process.StandardInput.BaseStream;
        stdout = process.StandardOutput;
        // Stderr is drained and dropped, so a child that writes much to it cannot stall on a full
        // error pipe.
        process.ErrorDataReceived += (_, _) => { };
        process.BeginErrorReadLine();
    }

    public void Send(string line) => Send(Encoding.UTF8.GetBytes(line + "\n"));
    public void Send(byte[] bytes) { stdin.Write(bytes); stdin.Flush(); }
    public void Close() => stdin.Close();

    public string? Line(int timeoutMs = 20000)
    {
        var read = stdout.ReadLineAsync();
        // A read that doesn't finish in time throws while the read stays pending; a null result
        // means the child closed its stdout.
        return read.Wait(timeoutMs) ? read.Result : throw new TimeoutException("no answer");
    }

    public int Exit(int timeoutMs = 20000)
    {
        if (!process.WaitForExit(timeoutMs)) throw new TimeoutException("no exit");
        return process.ExitCode;
    }

    // Runs a program to its end with no input and returns its whole output and exit code.
    public static (string Out, int Code) Run(string program, IDictionary<string, string>? env, params string[] args)
    {
        using var child = new Child(program, env, args);
        // Closing stdin first tells the child its input is over, so ReadToEnd can reach the end of
        // its output.
        child.Close();
        string output = child.stdout.ReadToEnd();
        return (output, child.Exit());
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill();
        process.Dispose();
    }
}
