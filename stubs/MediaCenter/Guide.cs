// Stand-in for Windows Media Center's guide (Microsoft.Ehome.Epg): it finds the guide database
// that the registry value currentEpg names, and reads it through the database stand-in.
using System.Data;
using Microsoft.Ehome.Epg.Bindings;
using Microsoft.Ehome.Epg.Database;
using Microsoft.Win32;

namespace Microsoft.Ehome.Epg.Bindings
{
    public enum GuideType
    {
        None,
        File
    }
}

namespace Microsoft.Ehome.Epg
{
    public static class Guide
    {
        static string GuideFile;

        public static GuideType CurrentEPG { get; private set; }

        public static void Initialize()
        {
            RegistryKey regEpg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Media Center\Service\EPG");
            GuideFile = regEpg == null ? null : (string)regEpg.GetValue(@"currentEpg");
            if (regEpg != null)
            {
                regEpg.Close();
            }
            CurrentEPG = System.IO.File.Exists(GuideFile) ? GuideType.File : GuideType.None;
        }

        internal static DataTable Query(string strCommand)
        {
            Initialize();
            SqlLiteConnection dbconnection = new SqlLiteConnection();
            dbconnection.Init(GuideFile, true);
            dbconnection.Open();
            SqlLiteCommand command = dbconnection.CreateCommand();
            command.CommandText = strCommand;
            SqlLiteDataAdapter adapter = new SqlLiteDataAdapter();
            adapter.SelectCommand = command;
            DataSet ds = new DataSet();
            adapter.Fill(ds);
            dbconnection.Close();
            return ds.Tables[0];
        }
    }
}
