// Stand-in for Windows Media Center's guide database classes (Microsoft.Ehome.Epg.Database):
// they hand on to Mono.Data.Sqlite.
using System.Data;
using Mono.Data.Sqlite;

namespace Microsoft.Ehome.Epg.Database
{
    public class SqlLiteConnection
    {
        SqliteConnection Connection;

        public void Init(string file, bool readOnly)
        {
            Connection = new SqliteConnection("Data Source=" + file + (readOnly ? ";Read Only=True" : ""));
        }

        public void Open()
        {
            Connection.Open();
        }

        public void Close()
        {
            Connection.Close();
        }

        public SqlLiteCommand CreateCommand()
        {
            return new SqlLiteCommand(Connection.CreateCommand());
        }
    }

    public class SqlLiteCommand
    {
        internal readonly SqliteCommand Command;

        internal SqlLiteCommand(SqliteCommand command)
        {
            Command = command;
        }

        public string CommandText
        {
            get { return Command.CommandText; }
            set { Command.CommandText = value; }
        }

        public CommandType CommandType
        {
            get { return Command.CommandType; }
            set { Command.CommandType = value; }
        }
    }

    public class SqlLiteDataAdapter
    {
        public SqlLiteCommand SelectCommand { get; set; }

        public int Fill(DataSet dataSet)
        {
            return new SqliteDataAdapter(SelectCommand.Command).Fill(dataSet);
        }
    }
}
