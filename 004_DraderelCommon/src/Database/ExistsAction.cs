/*
 * Selects the constant 1 under the base WHERE clause; any non-null scalar means at least one row
 * matches.
 */
namespace Draderel.Common.Database
{
    /// <summary>
    /// Whether any row matches.
    /// </summary>
    public class ExistsAction : WhereAction<ExistsAction>
    {
        public ExistsAction(DatabaseConnector connector, TableObject table)
            : base(connector, table)
        {
        }

        public bool Execute()
        {
            return Connector.Scalar("SELECT 1 FROM " + Quote(Table.TableName) + WhereSql, Parameters) != null;
        }
    }
}
