/*
 * Gives each T one lazily created, thread-safe instance, built even through a non-public
 * constructor.
 */
using System;

public abstract class SingletonBase<T> where T : class
{
    private static readonly Lazy<T> sInstance = new Lazy<T>(() => CreateInstanceOfT());

    public static T Instance { get { return sInstance.Value; } }

    private static T CreateInstanceOfT()
    {
        return Activator.CreateInstance(typeof(T), true) as T ;
    }
}
