/*
 * Supplies the table descriptions and SQL text used by SqlCategoryReportDatabase. The delete
 * methods take bare parameter names, build IN lists from them and add the @ themselves; the caller
 * binds the values under those names.
 */
using System.Collections.Generic;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.CategoryReporting.Sql
{
    public interface ISqlCategoryReportDatabaseProvider
    {
        DbTable CategoryTable { get; }
        DbTable CategoryGroupTable { get; }
        string GetAllCategoriesSql();
        string GetAllCategoryGroupsSql();
        string UpdateCategorySql();
        string UpdateCategoryGroupSql();
        string DeleteCategoriesSql(IEnumerable<string> categoryIdParameters);
        string DeleteCategoryGroupsSql(IEnumerable<(string TimelineTypeParameter, string KeyHashParameter)> keyParameters);
        string DeleteAllCategoriesSql();
        string DeleteAllCategoryGroupsSql();
    }
}
