/*
 * Runs one DELETE on the table with the base WHERE clause and parameters, and returns whatever
 * Connector.NonQuery reports.
 */
namespace Draderel.Common.Database
{
    /// <summary>
    /// Deletes the rows that match.
    /// </summary>
    public class DeleteAction : WhereAction<DeleteAction>
    {
        public DeleteAction(DatabaseConnector connector, TableObject table)
            : base(connector, table)
        {
        }

        public int Execute()
        {
            return Connector.NonQuery("DELETE FROM " + Quote(Table.TableName) + WhereSql, Parameters);
        }
    }
}
