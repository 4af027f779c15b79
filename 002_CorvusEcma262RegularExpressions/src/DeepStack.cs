using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Corvus.Ecma262.RegularExpressions;

/// <summary>
/// Runs the reading of a deeply nested pattern on a thread with a large stack, and
/// turns running out of stack into a <see cref="RegexPatternTooLargeException"/>.
/// </summary>
internal static class DeepStack
{
    /// <summary>The most groups (and, with set notation, classes) a pattern may open and still be read on the calling thread.</summary>
    public const int Shallow = 32;

    /// <summary>The stack size of the thread that reads a pattern that is not shallow.</summary>
    public const int StackSize = 64 * 1024 * 1024;

    /// <summary>Whether <paramref name="pattern"/> opens few enough groups to be read on the calling thread.</summary>
    public static bool IsShallow(ReadOnlySpan<char> pattern, bool unicodeSets)
    {
        int depth = 0;
        for (int i = 0; i < pattern.Length; i++)
        {
            char c = pattern[i];
            // Every '(' is counted and closings never lower the count, so depth is the total
            // opened, not the nesting. A '(' that is escaped or inside a class counts too, which
            // can only send a pattern to the big-stack thread.
            if (c == '(' || (unicodeSets && c == '['))
            {
                if (++depth > Shallow)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Runs <paramref name="work"/> here when the pattern is shallow, and otherwise on a thread of
    /// <see cref="StackSize"/> bytes — or here after all, when no such thread can be started.
    /// </summary>
    public static T Run<T>(string pattern, bool unicodeSets, Func<T> work)
    {
        if (IsShallow(pattern.AsSpan(), unicodeSets))
        {
            return RunHere(work);
        }

        // Result and error are written only by the worker thread. Join happens before they are
        // read, so the reads see those writes.
        T result = default!;
        ExceptionDispatchInfo? error = null;
        Thread thread;
        try
        {
            thread = new Thread(
                () =>
                {
                    try
                    {
                        result = RunHere(work);
                    }
                    catch (Exception e)
                    {
                        error = ExceptionDispatchInfo.Capture(e);
                    }
                },
                StackSize);
            thread.Start();
        }
        catch (Exception e) when (e is PlatformNotSupportedException or NotSupportedException or OutOfMemoryException or ThreadStartException)
        {
            return RunHere(work);
        }

        thread.Join();
        // The worker's exception is rethrown on this thread with its original stack trace.
        error?.Throw();
        return result;
    }

    /// <summary>Throws when the current thread is short of stack.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void Ensure()
    {
        // This throws InsufficientExecutionStackException, which RunHere reports as a pattern that
        // nests too deep.
        RuntimeHelpers.EnsureSufficientExecutionStack();
    }

    /// <summary>Runs <paramref name="work"/> on this thread, reporting a stack that runs out as a pattern too large.</summary>
    internal static T RunHere<T>(Func<T> work)
    {
        try
        {
            return work();
        }
        catch (InsufficientExecutionStackException)
        {
            throw new RegexPatternTooLargeException("Its groups and classes nest too deep for the stack of the thread that reads it.");
        }
    }
}
