// Stand-in for System.Management (WMI): Mono's throws NotImplementedException. It answers the one
// query the program makes, for Plug and Play devices by name (Win32_PnPEntity WHERE Name LIKE
// "%text%"), from the names Linux gives its video devices.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
	public class ManagementObjectSearcher : IDisposable
	{
		string query_;

		public ManagementObjectSearcher(string queryString)
		{
			query_ = queryString;
		}

		public ManagementObjectCollection Get()
		{
			var found = new List<string>();
			Match like = Regex.Match(query_, "Name\\s+LIKE\\s+[\"']%?(.*?)%?[\"']", RegexOptions.IgnoreCase);
			if (Regex.IsMatch(query_, "Win32_PnPEntity", RegexOptions.IgnoreCase) && Directory.Exists("/sys/class/video4linux"))
			{
				foreach (string device in Directory.GetDirectories("/sys/class/video4linux"))
				{
					string nameFile = Path.Combine(device, "name");
					if (!File.Exists(nameFile))
						continue;
					string name = File.ReadAllText(nameFile).Trim();
					if (!like.Success || name.IndexOf(like.Groups[1].Value, StringComparison.OrdinalIgnoreCase) >= 0)
						found.Add(name);
				}
			}
			return new ManagementObjectCollection(found.Count);
		}

		public void Dispose()
		{
		}
	}

	public class ManagementObjectCollection : IDisposable
	{
		public ManagementObjectCollection(int count)
		{
			Count = count;
		}

		public int Count { get; }

		public void Dispose()
		{
		}
	}
}
