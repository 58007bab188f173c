using System;
using System.Linq;
using System.Xml;

namespace cyviRix.Framework.Util
{
	/// <summary>
	/// Reads rule parameters. Form: &lt;Parameters&gt;&lt;Parameter Name="ERA Key" Value="..."/&gt;...&lt;/Parameters&gt;;
	/// a lookup parameter has one Parameter element per chosen Guid.
	/// </summary>
	public static class UserDefinedControlLib
	{
		/// <summary>The value of the named parameter (the values of a lookup joined by ","), or null when absent.</summary>
		public static string GetParameterValue(XmlDocument xml, string name)
		{
			var values = xml?.SelectNodes("/Parameters/Parameter").Cast<XmlElement>()
				.Where(p => p.GetAttribute("Name") == name).Select(p => p.GetAttribute("Value")).ToList();
			return values == null || values.Count == 0 ? null : string.Join(",", values);
		}

		/// <summary>True when one of the comma-separated Guids of the text equals the value.</summary>
		public static bool IsContainedIn(Guid value, string text) =>
			text != null && text.Split(',').Any(s => Guid.TryParse(s, out Guid g) && g == value);
	}
}
