using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using Newtonsoft.Json.Serialization;

namespace Midi
{
	/// <summary>
	/// Ensures that a concrete class will serialize its public interface and not its actual type.
	/// </summary>
	/// <remarks>
	/// From https://www.newtonsoft.com/json/help/html/T_Newtonsoft_Json_Serialization_DefaultContractResolver.htm
	/// </remarks>
	public class InterfaceContractResolver : DefaultContractResolver
	{
		private readonly Type[] _interfaceTypes;
		private readonly ConcurrentDictionary<Type, Type> _typeToSerializeMap;

		/// <summary>
		/// Initializes a new instance of the <see cref="InterfaceContractResolver"/> class.
		/// </summary>
		/// <param name="interfaceTypes">The interface types which whose public members are to be serialized.</param>
		public InterfaceContractResolver(params Type[] interfaceTypes)
		{
			_interfaceTypes = interfaceTypes;
			_typeToSerializeMap = new ConcurrentDictionary<Type, Type>();
		}

		/// <summary>
		/// Creates properties for the given <see cref="T:Newtonsoft.Json.Serialization.JsonContract"/>.
		/// </summary>
		/// <param name="type">The type to create properties for.</param>
		/// <param name="memberSerialization">The member serialization mode for the type.</param>
		/// <returns>Properties for the given <see cref="T:Newtonsoft.Json.Serialization.JsonContract"/>.</returns>
		protected override IList<JsonProperty> CreateProperties(Type type, Newtonsoft.Json.MemberSerialization memberSerialization)
		{
			// Each runtime type is resolved once and cached; the first listed interface it
			// implements wins, so list order matters when a type implements several. A type
			// matching none serializes as itself.
			var typeToSerialize = _typeToSerializeMap.GetOrAdd(type,
			t => _interfaceTypes.FirstOrDefault(it => it.IsAssignableFrom(t)) ?? t);

			// Building the properties from the interface rather than the concrete type limits
			// output to the members that interface declares.
			IList<JsonProperty> result = base.CreateProperties(typeToSerialize, memberSerialization);

			foreach (var jsonProperty in result)
			{
				// Clearing Ignored forces every interface member into the output, even those the
				// base resolver marked ignored through attributes.
				jsonProperty.Ignored = false;
			}

			return result;
		}
	}
}
