/*
 * Pairs a field name with the runtime type of its values.
 */
using System;

namespace GalvaRia.Model
{
	public class PrivotecFieldInfo
	{
		public string Name { get; set; }

		public Type ValueType { get; set; }
	}
}
