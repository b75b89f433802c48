using System;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Reporting.Generator
{
	public static class ReportGroupTypeMap
	{
		/// <summary>
		/// A group type that names a report group type ("WebSite") is that type; otherwise tags are tags, and groups of the application
		/// and document timelines are applications and documents. Any other group is <see cref="ReportGroupType.None"/>.
		/// </summary>
		public static ReportGroupType GetGroupType(string schemaTypeName, string groupType, string folderKey)
		{
			// Enum.IsDefined rejects numeric strings such as "42", which TryParse accepts as an
			// undefined value. A named group type wins over the schema type.
			if (Enum.TryParse<ReportGroupType>(groupType, out var reportGroupType) && Enum.IsDefined(reportGroupType))
			{
				return reportGroupType;
			}
			if (schemaTypeName == ChangeLogSchemas.Tag.Type.Name)
			{
				return ReportGroupType.Tag;
			}
			if (schemaTypeName == ChangeLogSchemas.Application.Type.Name)
			{
				return ReportGroupType.Application;
			}
			return schemaTypeName == ChangeLogSchemas.Document.Type.Name ? ReportGroupType.Document : ReportGroupType.None;
		}
	}
}
