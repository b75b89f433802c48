/*
 * An empty interface that adds no members and serves only as a marker type.
 */
namespace Shared.Storage.DocumentDb
{
    public interface IDocumentQueryable
    {
    }
}
