using System;

/// <summary>
/// Gives T one lazily created, thread-safe instance per closed generic type.
/// </summary>
public abstract class SingletonBase<T> where T : class
{
    // https://stackoverflow.com/questions/35564959/using-generics-to-make-a-singleton-base-constructor

    private static readonly Lazy<T> sInstance = new Lazy<T>(() => CreateInstanceOfT());

    public static T Instance { get { return sInstance.Value; } }

    protected SingletonBase()
    {
    }

    private static T CreateInstanceOfT()
    {
        // nonPublic: true lets T keep a private or protected constructor so it cannot be created
        // elsewhere.
        return Activator.CreateInstance(typeof(T), nonPublic: true) as T;
    }
}
