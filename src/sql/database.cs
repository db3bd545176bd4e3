/*
 * database keeps one lazily created connection per instance and reopens it whenever it is not
 * open; MySqlDatabase supplies that connection from its server, database name and credentials.
 */
using System.Data;
using MySql.Data.MySqlClient;

namespace sql
{
    public abstract class database
    {
        /// <summary>
        /// A shared instance slot, null until something assigns it.
        /// </summary>
        public static database General = null;

        private IDbConnection connection_ = null;

        protected abstract IDbConnection Connect();

        // this database's one connection, opened on first use and again when it was closed
        public IDbConnection Open
        {
            get
            {
                if (connection_ == null) connection_ = Connect();
                // Callers share one connection object; a closed one is reopened, not replaced.
                if (connection_.State != ConnectionState.Open) connection_.Open();
                return connection_;
            }
        }
    }

    public class MySqlDatabase : database
    {
        public string Server, DataBase, User;
        private string password_;

        public MySqlDatabase(string server, string database, string user, string password)
        {
            Server = server;
            DataBase = database;
            User = user;
            password_ = password;
        }

        protected override IDbConnection Connect()
        {
            // The builder escapes each value, so a password containing ';' or '=' still forms a
            // valid connection string.
            MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder();
            builder.Server = Server;
            builder.Database = DataBase;
            builder.UserID = User;
            builder.Password = password_;
            return new MySqlConnection(builder.ConnectionString);
        }
    }
}
