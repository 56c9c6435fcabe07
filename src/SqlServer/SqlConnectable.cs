/*
 * Holds a server and database name; a blank server falls back to SqlLocalServer.ServerName when
 * read.
 */
namespace Seagull.Data.DataBuilder.SqlServer
{
    public class SqlConnectable
    {
        protected string _server;

        public string Server
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_server))
                {
                    return SqlLocalServer.ServerName;
                }
                return _server;
            }
            set => _server = value;
        }

        public string DatabaseName { get; set; }
    }
}
