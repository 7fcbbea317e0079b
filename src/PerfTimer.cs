/*
 * Keeps ten stopwatches addressed by index for timing sections of code. Initialize must run before
 * any other call, since the array slots start null. Start and Stop ignore repeated calls, and
 * indices of ten or more are ignored or return -1.
 */
using UnityEngine;
using System.Diagnostics;

public static class PerfTimer
{
    const int k_swCount = 10;
    static Stopwatch[] _sw = new Stopwatch[k_swCount];

    public static void Initialize()
    {
        for (int i = 0; i < k_swCount; ++i)
            _sw[i] = new Stopwatch();
    }

    public static void Start(int index)
    {
        if (index < k_swCount)
        {
            if (!(_sw[index].IsRunning))
                _sw[index].Start();
        }
    }

    public static void Stop(int index)
    {
        if (index < k_swCount)
        {
            if (_sw[index].IsRunning)
                _sw[index].Stop();
        }
    }

    public static void Reset(int index)
    {
        // A running stopwatch is left untouched, so call Stop before Reset.
        if (index < k_swCount && !_sw[index].IsRunning)
        {
            _sw[index].Reset();
        }
    }

    public static long ElaspedMilliseconds(int index)
    {
        if (index < k_swCount)
        {
            return _sw[index].ElapsedMilliseconds;
        }
        return -1;
    }
}
