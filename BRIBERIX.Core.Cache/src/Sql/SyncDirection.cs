/*
 * Lists three sync directions: one way either way between two stores, or both.
 */
namespace BRIBERIX.Core.Cache.Sql
{
    public enum SyncDirection
    {
        AzureToSQLite,
        SQLiteToAzure,
        Bidirectional
    }
}
