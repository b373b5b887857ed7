// Stand-in for WMI's System.Management, which Mono does not implement. A query reads the rows of
// the text file named after the queried class (for example Win32_PnPSignedDriver.txt) beside the
// program: a first line of tab-separated property names, then one tab-separated row per object
// (lines starting with # are comments).
// A single "WHERE Property = 'value'" filters the rows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
	public class ManagementBaseObject
	{
		private readonly Dictionary<string, object> properties;

		internal ManagementBaseObject(Dictionary<string, object> properties)
		{
			this.properties = properties;
		}

		public object this[string propertyName]
		{
			get
			{
				object value;
				return properties.TryGetValue(propertyName, out value) ? value : null;
			}
		}
	}

	public class ManagementObjectCollection : List<ManagementBaseObject>
	{
	}

	public class ManagementObjectSearcher : IDisposable
	{
		private readonly string query;

		public ManagementObjectSearcher(string scope, string queryString)
		{
			query = queryString;
		}

		public ManagementObjectCollection Get()
		{
			var match = Regex.Match(query, @"FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'([^']*)')?", RegexOptions.IgnoreCase);
			if (!match.Success)
				throw new ArgumentException("Invalid query: " + query);
			var result = new ManagementObjectCollection();
			var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, match.Groups[1].Value + ".txt");
			if (!File.Exists(file))
				return result;
			var lines = Array.FindAll(File.ReadAllLines(file), line => !line.StartsWith("#"));
			if (lines.Length == 0)
				return result;
			var names = lines[0].Split('\t');
			for (int row = 1; row < lines.Length; row++)
			{
				if (lines[row].Length == 0)
					continue;
				var fields = lines[row].Split('\t');
				var properties = new Dictionary<string, object>();
				for (int i = 0; i < names.Length && i < fields.Length; i++)
					properties[names[i]] = fields[i];
				var obj = new ManagementBaseObject(properties);
				if (match.Groups[2].Success && (string)obj[match.Groups[2].Value] != match.Groups[3].Value)
					continue;
				result.Add(obj);
			}
			return result;
		}

		public void Dispose()
		{
		}
	}
}
