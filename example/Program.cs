// The short caller program: it plays NordeVel Live, which creates CMCEClassLibrary through COM.
// It does the set-up that NordeVel Live and Media Center leave on a machine, then reads lines of
// an ICLMCEHandle method name and its arguments, calls it, and prints what it gives back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using MCEClassLibrary;
using Microsoft.Win32;
using Mono.Data.Sqlite;

namespace Example
{
    /// <summary>
    /// Builds a fresh SQLite guide from guide.sql and writes its path and a wait time into the
    /// registry, then creates the library object and runs a read-call-print loop over standard
    /// input. Each input line is split into words: the first names an ICLMCEHandle method, found by
    /// reflection, and the rest fill its non-out parameters in order as strings. The return value
    /// and any out values are printed after each call.
    /// </summary>
    public static class Program
    {
        #region SetUp
        // The guide loaded fresh from guide.sql, and the registry values that the library reads.
        public static string SetUp()
        {
            string guideFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "guide.db");
            // Removing the old file makes the script run on an empty database instead of on tables
            // left by an earlier run.
            File.Delete(guideFile);
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + guideFile))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                command.CommandText = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "guide.sql"));
                command.ExecuteNonQuery();
            }

            RegistryKey regEpg = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Media Center\Service\EPG");
            regEpg.SetValue(@"currentEpg", guideFile);
            regEpg.Close();
            RegistryKey regLive = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\NordeVel\NordeVel Live");
            regLive.SetValue(@"WaitRecordTime", "5");
            regLive.Close();
            return guideFile;
        }
        #endregion

        public static void Main()
        {
            SetUp();
            ICLMCEHandle library = new CMCEClassLibrary();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                List<string> words = new List<string>();
                // A quoted run becomes one word without its quotes, and anything else splits on
                // whitespace, so `Foo "a b" c` gives Foo, a b and c.
                foreach (Match word in Regex.Matches(line, "\"([^\"]*)\"|(\\S+)"))
                {
                    words.Add(word.Groups[1].Success ? word.Groups[1].Value : word.Groups[2].Value);
                }
                if (words.Count == 0)
                {
                    continue;
                }

                // The lookup is by exact, case-sensitive name, and a name with overloads throws
                // AmbiguousMatchException instead of returning null.
                MethodInfo method = typeof(ICLMCEHandle).GetMethod(words[0]);
                if (method == null)
                {
                    Console.WriteLine("no method " + words[0]);
                    continue;
                }
                ParameterInfo[] parameters = method.GetParameters();
                object[] args = new object[parameters.Length];
                // next advances only when a word is used, so out parameters take no word. For
                // (string a, out string b, string c) and the words M x y, a is x and c is y,
                // missing words become "", and extra words are ignored.
                for (int i = 0, next = 1; i < parameters.Length; i++)
                {
                    if (!parameters[i].IsOut)
                    {
                        args[i] = next < words.Count ? words[next++] : "";
                    }
                }

                try
                {
                    // Invoke copies out values back into args, and a void method prints an empty
                    // line.
                    Console.WriteLine(method.Invoke(library, args));
                }
                catch (TargetInvocationException ex)
                {
                    // Exceptions thrown inside the called method arrive wrapped, so the inner
                    // message is shown.
                    Console.WriteLine("error: " + ex.InnerException.Message);
                }
                // This runs after an error too, and then prints whatever args still holds.
                for (int i = 0; i < parameters.Length; i++)
                {
                    if (parameters[i].IsOut)
                    {
                        Console.WriteLine(parameters[i].Name + " = " + args[i]);
                    }
                }
            }
        }
    }
}
