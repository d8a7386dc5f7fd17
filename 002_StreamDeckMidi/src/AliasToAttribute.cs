using System;

/// <summary>
/// Marks a property as another name for the property given by CanonicalName.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public class AliasToAttribute : Attribute
{
    public string CanonicalName { get; }
    public AliasToAttribute(string canonicalName) => CanonicalName = canonicalName;
}
