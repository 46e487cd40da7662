/*
 * Provides one static object, created at type initialization, for callers to lock on.
 */
using System;

internal static class Shared
{
    public static Object dcLock = new Object();
}
