using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Corvus.Ecma262.RegularExpressions;

/// <summary>A backtrack frame.</summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public struct Entry
{
    public const byte Choice = 0, Rep = 1, RepLazy = 2, Look = 3, LookNeg = 4, Mark = 5, Tmp = 6, Cap = 7, Counter = 8;

    public byte Kind { get; set; }    // frame type
    public int Pc { get; set; }       // interpretation depends on Kind (target pc / step pc / instruction pc)
    /// <summary>
    /// For Tmp, Cap and Counter frames, Pc is the slot index and Pos (with A for Cap and Counter)
    /// holds the value restored by Undo.
    /// </summary>
    public int Pos { get; set; }      // string position (or Choice: pushed value count)
    public int A { get; set; }

    public Entry(byte kind, int pc, int pos, int a) { Kind = kind; Pc = pc; Pos = pos; A = a; }
}

/// <summary>Per-thread scratch state, reused across calls to avoid allocation.</summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public sealed class MatchState
{
    public const int None = -1;
    const int MaxRetainedStack = 65536;
    const int MaxRetainedMemo = 65536;

    [ThreadStatic]
    static MatchState? current;

    public bool Timed { get; set; }
    public long LimitTicks { get; set; }
    public long Deadline { get; set; }
    public long Steps { get; set; }
    public MatchStop Stop { get; set; }
    /// <summary>Once memoization has engaged it stays on for the rest of the match.</summary>
    public bool MemoOn { get; set; }
    public bool MemoOff { get; set; }
    public int Width { get; set; }
    public int Checks { get; set; }
    public int Points { get; set; }
    /// <summary>The program this state's buffers were sized for; a different program rebuilds them.</summary>
    public Program? PreparedFor { get; set; }
    public bool InUse { get; set; }
    /// <summary>Debug/test switch: engage memoization without waiting for checks to accumulate.</summary>
    public static bool MemoFromTheStart { get; set; }

    public int RareFrom { get; set; }
    public int RareTo { get; set; }
    public int ExtraFrom { get; set; }
    public int ExtraTo { get; set; }
    public void LoadCursor(in ScanCursor c) { RareFrom = c.RareFrom; RareTo = c.RareTo; ExtraFrom = c.ExtraFrom; ExtraTo = c.ExtraTo; }
    public void SaveCursor(ref ScanCursor c) { c.RareFrom = RareFrom; c.RareTo = RareTo; c.ExtraFrom = ExtraFrom; c.ExtraTo = ExtraTo; }
    public int[] Caps { get; set; } = [];
    public int[] Tmp { get; set; } = [];
    public int[] Counts { get; set; } = [];
    public Entry[] Stack { get; set; } = new Entry[64];
    public ulong[] Memo { get; set; } = [];

    /// <summary>The calling thread's shared scratch state, or a fresh one if it is already in use.</summary>
    public static MatchState Current()
    {
        // The per-thread instance is created lazily. A nested call while it is in use gets a
        // fresh, unshared state so the outer match's buffers are left intact.
        MatchState s = current ??= new MatchState();
        if (!s.InUse)
            return s;
        return new MatchState();
    }

    /// <summary>The shared scratch area for this thread, or a private one if it is already in use
    /// (a match started inside a match's callout pool or replacement closure). Pair with
    /// <see cref="Release"/>; the engine sizes it for its program and resets the per-match state.</summary>
    public static MatchState Acquire()
    {
        MatchState s = current ??= new MatchState();
        if (!s.InUse)
        {
            // The scan cursor is reset only on the shared instance. A fresh instance already
            // starts at zero.
            s.RareFrom = 0;
            s.RareTo = 0;
            s.ExtraFrom = 0;
            s.ExtraTo = 0;
            s.InUse = true;
            return s;
        }
        return new MatchState();
    }

    /// <summary>Drops a buffer that has grown far beyond any realistic use, so a single pathological
    /// match does not hold on to its size forever; it rebuilds at its typical size on the next use.
    /// Called when a pooled match is returned.</summary>
    public void Release()
    {
        // A deep backtrack on a huge subject can grow it far past its typical size; drop a buffer
        // that has strayed beyond a generous cap, and let it rebuild at its typical size.
        if (Stack.Length > MaxRetainedStack)
            Stack = new Entry[64];
        if (Memo.Length > MaxRetainedMemo)
            Memo = [];

        // InUse is cleared last, so the trimmed buffers are in place before the instance can be
        // handed out again.
        InUse = false;
    }

    /// <summary>Decides whether to start remembering failed attempts: gives up when it would take
    /// too much memory, and starts once enough checks have been made.</summary>
    public void Remember()
    {
        // Memo needs one bit per (point, position) pair: Points times Width times 4, rounded up to
        // whole 64-bit words. With 10 points and a width of 100 that is 4000 bits, so 63 words.
        long n = (Points * (long)Width * 4 + 63) / 64;  // 64-bit words to remember
        // Past 2^20 words (8 MiB) memoization is switched off for the rest of the match instead of
        // allocating.
        if (n > Matcher.MaxMemoWords)                  // too much memory: give up memoizing
        {
            MemoOff = true;
            return;
        }
        // Memoization waits until about 4096 checks have been spent per word it would need to
        // clear, plus a margin proportional to Width. Cheap matches therefore never pay for the
        // table.
        if (Checks * Matcher.CheckEvery < n + Matcher.MemoStepsPerPosition * (long)Width && !MemoFromTheStart)
            return;
        if (Memo.Length < n)
            Memo = new ulong[n];
        else
            Array.Clear(Memo, 0, (int)n);
        MemoOn = true;
    }

    /// <summary>Counts a check towards memoization; enforces the time and depth limits.
    /// Returns false when the match should stop for any reason.</summary>
    /// <param name="depth">Current depth of the backtrack stack, to limit stack use.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Check(int depth)
    {
        // Once MemoOn or MemoOff is set the decision is final, so checks stop being counted.
        if (!MemoOn && !MemoOff)
        {
            Checks++;
            Remember();
        }
        if (!Timed)
            return true;
        // Depth is checked only when the match is timed. An untimed match has no limit on
        // backtrack stack depth here.
        if (depth > Matcher.MaxStack)
        {
            Stop = MatchStop.Memory;
            return false;
        }
        long now = Stopwatch.GetTimestamp();
        // A Deadline of zero means the clock has not started yet. The first timed check starts it,
        // so setup before matching is not charged.
        if (Deadline == 0)
            Deadline = now + LimitTicks;
        else if (now > Deadline)
        {
            Stop = MatchStop.Time;
            return false;
        }
        return true;
    }

    /// <summary>Restores a saved value when backtracking into it.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Undo(in Entry e)
    {
        switch (e.Kind)
        {
            case Entry.Tmp:
                Tmp[e.Pc] = e.Pos;
                break;
            case Entry.Cap:
                // Captures and counters store two ints per index, so slot 2*Pc gets the saved Pos
                // and slot 2*Pc+1 gets A.
                Caps[2 * e.Pc] = e.Pos;
                Caps[2 * e.Pc + 1] = e.A;
                break;
            case Entry.Counter:
                Counts[2 * e.Pc] = e.Pos;
                Counts[2 * e.Pc + 1] = e.A;
                break;
        }
    }
}
