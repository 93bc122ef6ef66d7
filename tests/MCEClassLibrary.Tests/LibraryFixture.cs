/*
 * Besides a fresh library for each test, the fixture has helpers that query the guide file
 * directly and format times the way the library writes them. Other helpers read and set the
 * NordeVel Live registry values, parse the schedule listing, and poll for a condition. xUnit
 * builds a new instance for each test and calls Dispose after it. That clears the static schedule,
 * which the whole process shares.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Threading;
using Microsoft.MediaCenter.TV.Scheduling;
using Microsoft.Win32;
using Mono.Data.Sqlite;

namespace MCEClassLibrary.Tests
{
    // Each test: the example's set-up (a fresh sample guide and the registry values), WaitRecordTime 0,
    // and a library built as its caller builds it; afterwards the schedule is left empty.
    public abstract class LibraryFixture : IDisposable
    {
        protected readonly string GuideFile;
        protected readonly CMCEClassLibrary Library;

        protected LibraryFixture()
        {
            GuideFile = Example.Program.SetUp();
            SetValue("WaitRecordTime", "0");
            Library = new CMCEClassLibrary();
        }

        public void Dispose()
        {
            // The widest time range and the all-ones state mask match every event in any state.
            // GetScheduleEvents returns a copy, so cancelling whole requests removes their events
            // from the shared list without disturbing this loop.
            foreach (ScheduleEvent se in new EventSchedule().GetScheduleEvents(DateTime.MinValue, DateTime.MaxValue, (ScheduleEventStates)(-1)))
            {
                se.GetScheduleRequest().Cancel();
            }
        }

        #region Guide
        protected DataTable Query(string sql)
        {
            // Tests also pass update statements here. Fill runs them and leaves the table empty.
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + GuideFile))
            {
                DataTable table = new DataTable();
                new SqliteDataAdapter(sql, connection).Fill(table);
                return table;
            }
        }

        // Airings of a title on a channel, in start order: (start, end), in UTC.
        protected List<DateTime[]> Airings(string title, int channel)
        {
            List<DateTime[]> airings = new List<DateTime[]>();
            // The title is pasted between single quotes, so it must hold no single quote. Double
            // quotes, as in the quiz title, pass through.
            foreach (DataRow row in Query("select starttime, endtime from scheduleentries, programs, services where programs.identifier = program and services.identifier = service and title = '" + title + "' and virtualchannelnumber = " + channel + " order by starttime").Rows)
            {
                // The times read back are marked UTC, the kind the tests compare them in and hand
                // to ToFileTimeUtc.
                airings.Add(new[] { DateTime.SpecifyKind((DateTime)row[0], DateTimeKind.Utc), DateTime.SpecifyKind((DateTime)row[1], DateTimeKind.Utc) });
            }
            return airings;
        }

        protected static string Stamp(DateTime time)
        {
            // Whole seconds with no zone, the form the library's scheduling calls take and
            // GetCurrentProgramData gives back.
            return time.ToString("yyyy-MM-ddTHH:mm:ss");
        }

        protected static DateTime Now(int addSeconds)
        {
            DateTime now = DateTime.UtcNow.AddSeconds(addSeconds);
            // The sub-second ticks are dropped, so a start sent through Stamp and listed back as a
            // file time equals FileTime of the same value.
            return now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
        }

        protected static string FileTime(DateTime time)
        {
            // A Windows file time is a count of 100-nanosecond ticks since 1601 in UTC, written in
            // decimal. It is the form the schedule and listing rows use.
            return time.ToFileTimeUtc().ToString();
        }
        #endregion

        // GetMCESchedule's rows, each split into service, start, end, title, description, id, state.
        protected List<string[]> Schedule()
        {
            List<string[]> rows = new List<string[]>();
            // A null schedule counts as empty. Rows end with quote-semicolon, and removing empty
            // entries drops the piece after the last one.
            foreach (string row in (Library.GetMCESchedule("", "") ?? "").Split(new[] { "\";" }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Substring(1) strips the row's opening quote. Splitting on quote-comma-quote then
                // leaves bare fields, which presumes no field holds that sequence.
                rows.Add(row.Substring(1).Split(new[] { "\",\"" }, StringSplitOptions.None));
            }
            return rows;
        }

        #region Registry
        protected static string Value(string name)
        {
            // Values are read and written as strings, the form the tests compare them in.
            RegistryKey regLive = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live");
            string value = (string)regLive.GetValue(name);
            regLive.Close();
            return value;
        }

        protected static void SetValue(string name, string value)
        {
            RegistryKey regLive = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live", true);
            regLive.SetValue(name, value);
            regLive.Close();
        }
        #endregion

        protected static bool WaitFor(Func<bool> condition, int seconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                {
                    return false;
                }
                Thread.Sleep(200);
            }
            return true;
        }
    }
}
