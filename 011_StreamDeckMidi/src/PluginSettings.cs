/*
 * Plain settings data types: an attribute that marks a property with a canonical name, a key entry
 * that can copy another, and a note entry serialized with short JSON names.
 */
using System;
using Newtonsoft.Json;

[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public class AliasToAttribute : Attribute
{
	public string CanonicalName { get; }
	public AliasToAttribute(string canonicalName) => CanonicalName = canonicalName;
}

public class KeyEntry
{
	public string Key;
	public string Velocity;
	public bool ShowMidiKey;
	public bool ShowMidiKeyAdd;
	public bool ShowMidiKeyRemove;
	/// <summary>
	/// Copies field by field; a null org throws.
	/// </summary>
	public void Copy(KeyEntry org)
	{
		Key = org.Key;
		Velocity = org.Velocity;
		ShowMidiKey = org.ShowMidiKey;
		ShowMidiKeyAdd = org.ShowMidiKeyAdd;
		ShowMidiKeyRemove = org.ShowMidiKeyRemove;
	}
}

public class NoteEntry
{
	[JsonProperty(PropertyName = "sv")]
	public string SelectedVelocity { get; set; }

	[JsonProperty(PropertyName = "sn")]
	public string SelectedNote { get; set; }
}
