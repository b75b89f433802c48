using System.Collections;
using System.Collections.Generic;

namespace Shared.Storage.Databases
{
	/// <summary>A row to insert: values by column name, or (with <see cref="Create"/>) in the table's column order.</summary>
	public class DbRow : IEnumerable<KeyValuePair<string, object>>
	{
		private readonly List<KeyValuePair<string, object>> _values = new List<KeyValuePair<string, object>>();

		public static DbRow Create(params object[] values)
		{
			var row = new DbRow();
			foreach (var value in values)
				row.Add(null, value);
			return row;
		}

		public void Add(string columnName, object value) =>
			_values.Add(new KeyValuePair<string, object>(columnName, value));

		public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _values.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
