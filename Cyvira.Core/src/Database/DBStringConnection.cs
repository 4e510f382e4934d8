/*
 * Base for connections configured by a single connection string, which is stored unchanged and
 * forms the whole Structure of the object.
 */
namespace Cyvira.Core.Database
{
    public abstract class DBStringConnection : DBConnection
    {
        public string ConnectionString { get; }

        public override object Structure => ConnectionString;

        public DBStringConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }
    }
}
