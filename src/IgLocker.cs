/*
 * Lock held by a set of owner objects kept through weak references, so an owner that is
 * garbage-collected stops counting once Cleanup runs. Lock and Unlock return true and raise
 * onChange only when the locked state actually flips. The operators let an instance be tested as a
 * bool and gain or lose owners through + and -.
 */
using System;

public class IgLocker
{
    WeakReference[]        lockers = new WeakReference[0];
    public event Action<bool> onChange;

    /// <summary>
    /// Counts dead references not yet cleaned up, so it can stay true after every owner is
    /// collected until the next Lock, Unlock or Cleanup.
    /// </summary>
    public bool locked      { get { return lockers.Length > 0; } }
    public bool Lock(object locker)
    {
        if (locker == null)
            throw new ArgumentNullException("locker");
        bool wasLocked = locked;
        Cleanup();
        IgUtils.ArrayAppendUnique(ref lockers, new WeakReference(locker));
        if (!wasLocked && locked) {
            if (onChange != null) onChange(true);
            return true;
        }
        return false;
    }
    public bool Unlock(object locker)
    {
        if (locker == null)
            throw new ArgumentNullException("locker");
        bool wasLocked = locked;
        Cleanup();
        // Removes every entry whose target is locker, so one Unlock also releases repeated
        // entries.
        IgUtils.ArrayRemoveIf(ref lockers, x => x != null && x.Target == locker);
        if (wasLocked && !locked) {
            if (onChange != null) onChange(false);
            return true;
        }
        return false;
    }
    /// <summary>
    /// Swaps each dead or null entry to the tail and shrinks the array, so order is not kept. i is
    /// not advanced after a swap, so the entry moved in is checked too.
    /// </summary>
    public void Cleanup()   // remove all dead refs
    {
        int count = lockers.Length;
        for (int i = 0; i < count; ) {
            if (lockers[i] == null || !lockers[i].IsAlive)
                IgUtils.Swap(ref lockers[i], ref lockers[--count]);
            else
                ++i;
        }
        if (count < lockers.Length)
            Array.Resize(ref lockers, count);
    }
    public bool IsLockedBy(object locker)
    {
        if (locker == null)
            return false;
        foreach (var l in lockers) {
            if (l != null && l.IsAlive && l.Target == locker)
                return true;
        }
        return false;
    }

    /// <summary>
    /// The true and false operators let an instance be used in if and in &amp;&amp; or ||.
    /// </summary>
    public static bool operator true(IgLocker d)    { return d.locked; }
    public static bool operator false(IgLocker d)   { return !d.locked; }
    public static implicit operator bool(IgLocker d)    { return d.locked; }
    /// <summary>
    /// Both operators change this instance and return it, so l += o locks l in place.
    /// </summary>
    public static IgLocker  operator + (IgLocker l, object o)  { l.Lock(o); return l; }
    public static IgLocker  operator - (IgLocker l, object o)  { l.Unlock(o); return l; }
}
