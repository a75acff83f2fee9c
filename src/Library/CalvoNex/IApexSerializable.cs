/*
 * Lets a type carry an object-to-asset-path map and be told when deserialization finishes.
 */
using System.Collections.Generic;

namespace CalvoNex
{
	public interface IApexSerializable
	{
		Dictionary<object, string> objectAssetPathMap { get; set; }

		void OnDeserializeFinished();
	}
}
