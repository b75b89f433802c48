/*
 * The key pairs a timeline type with a group key hash. Two keys are equal when both strings match,
 * including null matching null. The key is written as text in the form "type/hash" and read back
 * with Parse.
 */
using Oblatix.ManicTime.Shared.Helpers;



namespace Shared.Storage.Categories
{
  public class CategoryGroupKey
  {
    public string TimelineType { get; }
    public string GroupKeyHash { get; }

    public CategoryGroupKey(string timelineType, string groupKeyHash)
    {
      TimelineType = timelineType;
      GroupKeyHash = groupKeyHash;
    }

    public override bool Equals(object obj)
    {
      return Equals(obj as CategoryGroupKey);
    }

    protected bool Equals(CategoryGroupKey other)
    {
      return other != null &&
        string.Equals(TimelineType, other.TimelineType) &&
        string.Equals(GroupKeyHash, other.GroupKeyHash);
    }

    public override int GetHashCode()
    {
      // A null part hashes as 0. Multiplying by 397 before the XOR makes swapped values, such as
      // ("a","b") and ("b","a"), usually hash differently.
      return (TimelineType?.GetHashCode() ?? 0) * 397 ^ (GroupKeyHash?.GetHashCode() ?? 0);
    }

    public string Format()
    {
      // Parse reads this back with SplitLast, so a key round-trips only when that split falls on
      // the slash added here.
      return TimelineType + "/" + GroupKeyHash;
    }

    public static CategoryGroupKey Parse(string value)
    {
      var parts = value.SplitLast("/");
      return new CategoryGroupKey(parts.Item1, parts.Item2);
    }
  }
}
