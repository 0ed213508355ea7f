/*
 * Class-only attribute that stores one integer, exposed read-only as num.
 */
using System;

[AttributeUsage(AttributeTargets.Class)]
public class Achievement : Attribute
{
    private int _num;

    public Achievement(int num)
    {
        _num = num;
    }

    public int num { get { return _num; } }
}
