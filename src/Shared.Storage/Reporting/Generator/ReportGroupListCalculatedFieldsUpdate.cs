namespace Shared.Storage.Reporting.Generator
{
	/// <summary>A group list whose key and name, made from its groups, changed because a group changed.</summary>
	public class ReportGroupListCalculatedFieldsUpdate
	{
		public int GroupListId { get; }
		/// <summary>
		/// The group list's key from before its groups changed.
		/// </summary>
		public string OldKey { get; }

		public ReportGroupListCalculatedFieldsUpdate(int groupListId, string oldKey)
		{
			GroupListId = groupListId;
			OldKey = oldKey;
		}
	}
}
