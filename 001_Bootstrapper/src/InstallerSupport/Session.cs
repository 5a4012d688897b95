/*
 * An in-memory property bag of string names and values, where reading a name that was never set
 * yields "" instead of throwing.
 */
using System.Collections.Generic;

namespace InstallerSupport {
	public sealed class Session
	{
		private Dictionary<string, string> properties = new Dictionary<string, string>();
		public string this[string propertyName]
		{
			get
			{
				if (properties.ContainsKey(propertyName))
					return properties[propertyName];
				return "";
			}
			set
			{
				properties[propertyName] = value;
			}
		}
	}
}
