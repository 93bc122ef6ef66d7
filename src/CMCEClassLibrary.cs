/*
 * Wraps Windows Media Center recording and guide services behind a COM-visible class. It creates,
 * restores and cancels recordings through EventSchedule, reads guide data from the current EPG
 * database through SqlLite commands, and returns its results as quoted, comma-separated text
 * records that end in ";". Every recording request is written as a clickToRecord XML document to
 * one fixed file, which is then read back into EventSchedule.CreateScheduleRequest.
 * RecordCurrentProgram drives live recording: it sets bIsRequestLiveStream before each add call,
 * and a successful add stores CurrentRecord and sets the LiveStreaming registry value.
 * OnScheduleEventStateChanged uses bIsCurrentIDset as a handshake with the add methods, and
 * signals two named kernel events as the watched recording changes state. A 10-second timer
 * compares the services list against the last copy and raises a registry flag when it changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.MediaCenter.TV.Scheduling;
using System.IO;
using System.Xml;
using Microsoft.Win32;
using Microsoft.Ehome.Epg.Database;
using Microsoft.Ehome.Epg;
using Microsoft.Ehome.Epg.Bindings;
using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;
using System.Data;
using System.Timers;

namespace MCEClassLibrary
{
    /// <summary>
    /// COM registration: no class interface is generated, so COM clients reach the object only
    /// through the interfaces it implements, under the given ProgId and CLSID.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("MCEClassLibrary.CMCEClassLibrary")]
    [Guid("8873D73E-E7B9-4455-B121-E7419EA02847")]
    public class CMCEClassLibrary : ICLMCEHandle
    {
        /// <summary>
        /// Win32 event imports; event names are marshalled as ANSI strings and SetLastError lets
        /// Marshal.GetLastWin32Error report failures.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, [MarshalAs(UnmanagedType.LPStr)]string lpName);

        /// <summary>
        /// Signals an event handle opened in the constructor; only the Error case in
        /// OnScheduleEventStateChanged logs the returned flag.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetEvent(IntPtr lpEvent);

        /// <summary>
        /// Opens an event that another process must already have created under that name; Win32
        /// returns a null handle when it cannot.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenEvent(IntPtr dwDesiredAccess, bool bInheritHandle, [MarshalAs(UnmanagedType.LPStr)]string lpName);

        /// <summary>
        /// Id of the schedule event created for a live-stream request. The add paths set it when
        /// bIsRequestLiveStream is true and no conflict was listed. It is cleared to null when
        /// RecordCurrentProgram gives up, when any event enters Error, or when this event
        /// completes. GetApproachingSchedule treats null as no live recording.
        /// </summary>
        string CurrentRecord;
        /// <summary>
        /// Number of seconds OnScheduleEventStateChanged sleeps before it signals that the live
        /// recording has started. The value is read from the registry once, in the constructor.
        /// </summary>
        int WaitRecordTime;
        /// <summary>
        /// Applies to one add call only. RecordCurrentProgram sets it just before each
        /// AddMCESchedule or AddMCEEpgSchedule call, and both methods reset it to false on every
        /// exit. While it is true, the search for a cancelled series is skipped, and a call with no
        /// listed conflict records CurrentRecord.
        /// </summary>
        bool bIsRequestLiveStream;

        /// <summary>
        /// Handle to the first global event. It is signalled when the live recording starts, when
        /// any event fails, and at the end of the fallback path in RecordCurrentProgram.
        /// </summary>
        IntPtr MCENextScheduleEvent = IntPtr.Zero;
        /// <summary>
        /// Handle to the second global event, signalled only when CurrentRecord moves from
        /// Occurring to Completed.
        /// </summary>
        IntPtr MCENextScheduleEvent2 = IntPtr.Zero;
        /// <summary>
        /// Construction timestamp that tags this instance in trace output. Two instances created
        /// within the same second get the same tag.
        /// </summary>
        string RandomID = "";

        /// <summary>
        /// False while an add call is running. OnScheduleEventStateChanged polls it so that
        /// CurrentRecord is final before change ids are compared against it.
        /// </summary>
        bool bIsCurrentIDset = true;
        /// <summary>
        /// Last fingerprint built by GetMCEDBchannellist; WatchChannelList compares each new read
        /// against it.
        /// </summary>
        string MCEDBChannelList = "";
        /// <summary>
        /// Look-ahead window in days, measured from the current UTC time, for every scheduler query
        /// in this class.
        /// </summary>
        double fEPGRange = 21;
        /// <summary>
        /// Formatted GetMCESchedule records keyed by event id plus state name. Entries are only
        /// added or overwritten, never removed.
        /// </summary>
        Dictionary<string, string> CachedScheduleEvents = new Dictionary<string, string>();
        /// <summary>
        /// Per-event-id caches for GetTitle and GetDescription. The first value found is kept for
        /// the life of the object.
        /// </summary>
        Dictionary<string, string> Titles = new Dictionary<string, string>();
        Dictionary<string, string> Descriptions = new Dictionary<string, string>();
        /// <summary>
        /// Both lists are filled by GetMCEchannellist under the same keys: "0", "1", ..., the row's
        /// position among rows with a non-blank name. RecordCurrentProgram looks its serviceId
        /// argument up here. If GetMCEchannellist has not filled the key, the lookup throws and
        /// RecordCurrentProgram returns false.
        /// </summary>
        Dictionary<string, string> VirtualChannelList = new Dictionary<string, string>();
        Dictionary<string, string> ServiceIdList = new Dictionary<string, string>();
        /// <summary>
        /// Raises WatchChannelList every 10 seconds. With no SynchronizingObject set, the event
        /// fires on a thread-pool thread, concurrently with COM calls.
        /// </summary>
        System.Timers.Timer WatchChannelListTimer;

        /// <summary>
        /// The finalizer only writes a trace line with the instance tag.
        /// </summary>
        ~CMCEClassLibrary()
        {
            Trace.WriteLine("[CMCEClassLibrary] ~CMCEClassLibrary() this = " + RandomID);
        }
        /// <summary>
        /// The order of steps matters. Events and the scheduler subscription come first, then the
        /// wait time, then the first channel fingerprint. The timer starts last, so its first
        /// comparison already has a baseline.
        /// </summary>
        public CMCEClassLibrary()
        {
            RandomID = DateTime.Now.ToString();
            Trace.WriteLine("[CMCEClassLibrary]::CMCEClassLibrary() this = " + RandomID);

            // Both events live in the Global namespace, so the process that owns them must create
            // them first. The desired access is passed as a raw mask.
            MCENextScheduleEvent = OpenEvent(new IntPtr(0x00100002), false, "Global\\MCENextSchedule");
            MCENextScheduleEvent2 = OpenEvent(new IntPtr(0x00100002), false, "Global\\MCENextScheduleGo");

            // A failed subscription is only logged. The object still serves direct calls but then
            // receives no state-change callbacks.
            try
            {
                EventSchedule ms = new EventSchedule();
                ms.ScheduleEventStateChanged += new EventSchedule.EventStateChangedEventHandler(OnScheduleEventStateChanged);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[CMCEClassLibrary]" + ex.Message);
            }

            // Reads WaitRecordTime from the application's key under HKLM, with "5" when the value
            // is missing. If the key itself is missing, OpenSubKey returns null and the
            // constructor throws.
            RegistryKey regRecord = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live");
            String regWaitRecordTime = (string)regRecord.GetValue(@"WaitRecordTime", "5");
            regRecord.Close();
            // Convert.ToInt16 throws for non-numeric text or for values outside -32768..32767.
            WaitRecordTime = Convert.ToInt16(regWaitRecordTime);

            // Baseline fingerprint, taken before the timer starts.
            MCEDBChannelList = GetMCEDBchannellist();
            // 10000 ms interval; AutoReset defaults to true, so the timer repeats.
            WatchChannelListTimer = new System.Timers.Timer(10000);
            WatchChannelListTimer.Elapsed += new ElapsedEventHandler(WatchChannelList);
            WatchChannelListTimer.Start();
        }

        #region DeleteMCESchedule
        /// <summary>
        /// Cancels one occurrence or the whole request. If every other event of the same request is
        /// Canceled or in Conflict, the request is cancelled; otherwise only this event is.
        /// Example: A is Scheduled and B is Canceled, so deleting A cancels the series; if C is
        /// also Scheduled, only A is cancelled. Any exception gives false.
        /// </summary>
        public bool DeleteMCESchedule(string id)
        {
            Trace.WriteLine("[CMCEClassLibrary] DeleteMCESchedule id = " + id);
            EventSchedule ms = new EventSchedule();
            try
            {
                ScheduleEvent se = null;
                se = ms.GetScheduleEventWithId(id);
                ScheduleRequest sr = se.GetScheduleRequest();
                // Assume a whole series until another live event of the request turns up.
                bool bIsSeriesSchedule = true;

                // The loop does not stop at the first live event; the flag only ever goes from
                // true to false.
                foreach (ScheduleEvent e in sr.GetScheduleEvents())
                {
                    if (e.State != ScheduleEventStates.Canceled &&
                        e.State != ScheduleEventStates.Conflict &&
                        e.Id != se.Id)
                    {
                        bIsSeriesSchedule = false;
                    }
                }
                if (bIsSeriesSchedule)
                {
                    Trace.WriteLine("[CMCEClassLibrary] DeleteMCESchedule - whole series is deleted");
                    sr.Cancel();
                }
                else
                {
                    Trace.WriteLine("[CMCEClassLibrary] DeleteMCESchedule - one schedule is deleted");
                    se.Cancel();
                }
                Trace.WriteLine("[CMCEClassLibrary] Succeed to delete MCE schedule");
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[CMCEClassLibrary] " + ex.Message);
                return false;
            }                        
            return true;
        }
        #endregion

        #region AddMCESchedule
        /// <summary>
        /// Writes a clickToRecord document for a time-based recording. The channel is matched
        /// exactly by mapped channel number (id), the airing by start time, and the length comes
        /// from programDuration. The file is overwritten on every call and closed before return,
        /// and AddMCESchedule relies on that when it reopens the file for reading.
        /// </summary>
        private static void CreateManualRecordRequestXML(string id, string StartTime, string duration, string RepeatMode)
        {
            XmlWriter writer;
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.IndentChars = "   ";
            // These settings only change the whitespace between markup, not the content the
            // scheduler reads.
            settings.NewLineOnAttributes = true;

            Trace.WriteLine("[CMCEClassLibrary] AddMCESchedule " + id + " " + StartTime + " " + duration);

            String strAppPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
			// This fixed path is shared with CreateEPGRecordRequestXML. The folder must already
			// exist, because XmlWriter.Create does not create directories.
			writer = XmlWriter.Create(strAppPath + "\\NordeVel\\NordeVel Live\\example.xml", settings);

            writer.WriteStartDocument();
            writer.WriteStartElement("clickToRecord", "urn:schemas-microsoft-com:ehome:clicktorecord");
            writer.WriteStartElement("body");
            writer.WriteStartElement("programRecord");
            writer.WriteAttributeString("programDuration", duration);

            // RepeatMode is parsed as a 16-bit number. Only a value in 1..127 is written as
            // daysOfWeek and marks the request recurring; 0, negative values and 128 or more give
            // a one-time recording. Example: RecordCurrentProgram passes "0", so neither attribute
            // is written. Non-numeric text throws here, before any element is closed.
            Int16 iRepeatMode;
            iRepeatMode = Convert.ToInt16(RepeatMode);
            if (0 < iRepeatMode && 128 > iRepeatMode)
            {
                writer.WriteAttributeString("daysOfWeek", RepeatMode);
                writer.WriteAttributeString("isRecurring", "true");
            }

            // Service key: exact match on the mapped channel number, with id as the text content.
            writer.WriteStartElement("service");
            writer.WriteStartElement("key");
            writer.WriteAttributeString("field", "urn:schemas-microsoft-com:ehome:epg:service#mappedChannelNumber");
            writer.WriteAttributeString("match", "exact");
            writer.WriteString(id);
            writer.WriteEndElement();
            writer.WriteEndElement();
            // Airing key: the StartTime text as given. RecordCurrentProgram passes either a guide
            // start or the current UTC time, both formatted yyyy-MM-ddTHH:mm:ss.
            writer.WriteStartElement("airing");
            writer.WriteStartElement("key");
            writer.WriteAttributeString("field", "urn:schemas-microsoft-com:ehome:epg:airing#starttime");
            writer.WriteString(StartTime);
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Close();
        }

        #region public string AddMCESchedule(string id, string StartTime, string duration, string RepeatMode)
        /// <summary>
        /// Creates a manual recording and returns text describing the outcome. It returns "false"
        /// on any exception, and also for any scheduler result other than Conflict or
        /// OutsideOfLineup, because strResult is only replaced inside that branch. In that branch
        /// it returns a list of conflicting records, "bad" for a Conflict with none listed, or ""
        /// otherwise. RecordCurrentProgram passes the RecordDuration value or a count of minutes as
        /// duration.
        /// </summary>
        public string AddMCESchedule(string id, string StartTime, string duration, string RepeatMode)
        {
            string strResult = "false";
            // Cleared for the whole call so that OnScheduleEventStateChanged waits until
            // CurrentRecord is final. Both exits, the catch and the normal return, set it back to
            // true.
            bIsCurrentIDset = false;
            try
            {
                CreateManualRecordRequestXML(id, StartTime, duration, RepeatMode);

                Trace.WriteLine("[CMCEClassLibrary] new FileStream");

                String strAppPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                // Reopens the file just written. The reader and stream are closed in the finally
                // block even if the scheduler throws, so the file is free for the next request.
                FileStream stream = new FileStream(strAppPath + "\\NordeVel\\NordeVel Live\\example.xml", FileMode.Open, FileAccess.Read);
                XmlReader reader = XmlReader.Create(stream);
                Trace.WriteLine("[CMCEClassLibrary] Create EventSchedule");

                EventSchedule ms = new EventSchedule();

                Trace.WriteLine("[CMCEClassLibrary] Create EventSchedule OK");

                ScheduleRequest request = null;
                CreateScheduleRequestResult result;
                try
                {
                    // "example" is the originator id of manual requests. The branch below reads
                    // events from the returned request, so it relies on request being set for
                    // Conflict and OutsideOfLineup results.
                    result = ms.CreateScheduleRequest(reader, ConflictResolutionPolicy.AddScheduleOnConflict, "example", out request);

                    Trace.WriteLine("[CMCEClassLibrary] AddMCESchedule result = " + result.ToString());
                }
                finally
                {
                    reader.Close();
                    stream.Close();
                }

                //冲突
                if (result == CreateScheduleRequestResult.Conflict ||
                     result == CreateScheduleRequestResult.OutsideOfLineup)
                {
                    // Only Conflict and OutsideOfLineup get here. The guide database is opened to
                    // turn each conflicting event's ServiceID into a service name.
                    SqlLiteConnection dbconnection = new SqlLiteConnection();

                    Guide.Initialize();
                    GuideType guideType = Guide.CurrentEPG;

                    // currentEpg names the guide database passed to Init. A missing value makes
                    // ToString throw, and the outer catch turns that into "false".
                    RegistryKey regRecord = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Media Center\Service\EPG");
                    String regRecordFile = (string)regRecord.GetValue(@"currentEpg");
                    regRecord.Close();

                    dbconnection.Init(regRecordFile.ToString(), true);

                    dbconnection.Open();

                    string sResult = "";
                    string currentScheduleId = "";
                    #region request.GetScheduleEvents() == ScheduleEvent
                    // For each event of the new request, every conflicting event adds one record
                    // per matching services row. A record has six quoted fields: service name,
                    // start and end as FILETIME numbers, title, description and the conflicting
                    // event's id. Fields are joined by "," and the record ends with ";".
                    // currentScheduleId ends up as the id of the request's last event.
                    foreach (ScheduleEvent se in request.GetScheduleEvents())
                    {
                        currentScheduleId = se.Id;
                        Trace.WriteLine("[CMCEClassLibrary] request.GetScheduleEvents() = " + currentScheduleId);
                        #region se.GetConflictingScheduleEvents() == CSE
                        foreach (ScheduleEvent cse in se.GetConflictingScheduleEvents())
                        {
                            // If the event has no ServiceID property, ToString throws and the
                            // whole call returns "false".
                            string ServiceID = (cse.GetExtendedProperty("ServiceID")).ToString();
                            string sStrTitle = GetTitle(cse);
                            // An empty title becomes a single space so the field is never empty,
                            // then every double quote is tripled. Example: a"b becomes a"""b.
                            if (sStrTitle == "")
                            {
                                sStrTitle = " ";
                            }
                            sStrTitle = sStrTitle.Replace("\"", "\"\"\"");

                            string sStrDescription = GetDescription(cse);
                            if (sStrDescription == "")
                            {
                                sStrDescription = " ";
                            }
                            sStrDescription = sStrDescription.Replace("\"", "\"\"\"");

                            // ServiceID is placed directly into the query text. When no services
                            // row matches, this conflict adds nothing to the result.
                            DataSet dsCse = new DataSet();
                            SqlLiteCommand command = (SqlLiteCommand)dbconnection.CreateCommand();
                            command.CommandText = "select servicename from services where id=" + ServiceID;
                            command.CommandType = CommandType.Text;
                            SqlLiteDataAdapter adapter = new SqlLiteDataAdapter();
                            adapter.SelectCommand = command;
                            adapter.Fill(dsCse);

                            // Both times are turned into FILETIME numbers with
                            // ToLocalTime().ToFileTime(); ToFileTime always produces a UTC-based
                            // count.
                            DateTime dtStartTime = cse.StartTime;
                            DateTime dtEndTime = cse.EndTime;
                            foreach (DataRow dr in dsCse.Tables[0].Rows)
                            {
                                #region OldResult
                                // Service name
                                sResult += "\"" + dr[0].ToString() + "\",\"";

                                //Starttime
                                sResult += dtStartTime.ToLocalTime().ToFileTime().ToString() + "\",\"";

                                //Endtime
                                sResult += dtEndTime.ToLocalTime().ToFileTime().ToString() + "\",\"";

                                //Title
                                sResult += sStrTitle + "\",\"";

                                //Description
                                sResult += sStrDescription + "\",\"";

                                //ScheduleId
                                sResult += cse.Id + "\";";

                                // The trace shows the whole string accumulated so far, not just
                                // this record.
                                Trace.WriteLine("[CMCEClassLibrary] AddMCESchedule conflict result = " + sResult);
                                #endregion
                            }//foreach (DataRow dr in dsCse.Tables[0].Rows)
                        }//foreach (ScheduleEvent cse in se.GetConflictingScheduleEvents())
                        #endregion
                    }//foreach (ScheduleEvent se in request.GetScheduleEvents())
                    #endregion

                    // For coupling MCE Guide Refresh

                    if (sResult != "" || result == CreateScheduleRequestResult.Conflict)
                        request.Cancel();

                    // At this point the request has been cancelled if any conflict was listed or
                    // if the result was Conflict. Only an OutsideOfLineup request with no listed
                    // conflicts stays scheduled.
                    dbconnection.Close();

                    // "bad" marks a Conflict result for which no record could be built, for
                    // example because no services row matched.
                    if (sResult == "" && result == CreateScheduleRequestResult.Conflict)
                        sResult = "bad";

                    Trace.WriteLine("[CMCEClassLibrary] AddMCESchedule bIsRequestLiveStream == " + bIsRequestLiveStream + " && strResult = " + sResult);

                    // Live-stream bookkeeping runs only when nothing was listed. It remembers the
                    // event id so later state changes can be matched to it, and sets LiveStreaming
                    // to "1".
                    if (bIsRequestLiveStream && sResult == "")
                    {
                        CurrentRecord = currentScheduleId;
                        Trace.WriteLine("[CMCEClassLibrary] CurrentRecord = " + CurrentRecord);
                        #region Update the LiveStreaming Value To "1"!!
                        // Opened writable. A missing key returns null, and SetValue then throws
                        // into the outer catch.
                        RegistryKey regLiveStream = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live", true);
                        regLiveStream.SetValue(@"LiveStreaming", "1");
                        regLiveStream.Close();
                        Trace.WriteLine("[CMCEClassLibrary] LiveStreaming 1");
                        #endregion
                    }

                    strResult = sResult;
                }
            }
            catch (Exception ex)
            {
                // The exception path resets both flags just like the normal exit. A failed call
                // therefore never leaves the handler waiting, and never makes the next call count
                // as live.
                bIsRequestLiveStream = false;
                bIsCurrentIDset = true;
                Trace.WriteLine("[CMCEClassLibrary] Exception from EventSchedule.CreateScheduleRequest()" + ex.Message);
                return "false";
            }
            

            // Both flags are reset before returning, whatever the result.
            bIsRequestLiveStream = false;
            bIsCurrentIDset = true;
            return strResult;
        }
        #endregion

        #endregion

        #region AddMCEEpgSchedule
        /// <summary>
        /// Builds the same document shape as the manual request, but with no duration and an extra
        /// program key that matches the title exactly. The scheduler then resolves the guide airing
        /// on that channel at that start time with that title. Any positive RepeatMode marks the
        /// request recurring, and no daysOfWeek is written.
        /// </summary>
        private static void CreateEPGRecordRequestXML(string id, string StartTime, string ProgramTitle, string RepeatMode)
        {
            XmlWriter writer;
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.IndentChars = "   ";
            settings.NewLineOnAttributes = true;

            String strAppPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
			writer = XmlWriter.Create(strAppPath + "\\NordeVel\\NordeVel Live\\example.xml", settings);

            writer.WriteStartDocument();
            writer.WriteStartElement("clickToRecord", "urn:schemas-microsoft-com:ehome:clicktorecord");
            writer.WriteStartElement("body");
            writer.WriteStartElement("programRecord");

            // Unlike the manual request there is no upper limit: "1" from
            // RestoreSeriesScheduleEvent and any larger value all give isRecurring.
            Int16 iRepeatMode;
            iRepeatMode = Convert.ToInt16(RepeatMode);
            if (0 < iRepeatMode)
                writer.WriteAttributeString("isRecurring", "true");

            writer.WriteStartElement("service");
            writer.WriteStartElement("key");
            writer.WriteAttributeString("field", "urn:schemas-microsoft-com:ehome:epg:service#mappedChannelNumber");
            writer.WriteAttributeString("match", "exact");
            writer.WriteString(id);
            writer.WriteEndElement();
            writer.WriteEndElement();
            // Program key: exact title match. It sits between the service and airing keys, the
            // same order both writers use for the keys they share.
            writer.WriteStartElement("program");
            writer.WriteStartElement("key");
            writer.WriteAttributeString("field", "urn:schemas-microsoft-com:ehome:epg:program#title");
            writer.WriteAttributeString("match", "exact");
            writer.WriteString(ProgramTitle);
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteStartElement("airing");
            writer.WriteStartElement("key");
            writer.WriteAttributeString("field", "urn:schemas-microsoft-com:ehome:epg:airing#starttime");
            writer.WriteString(StartTime);
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Close();
        }

        /// <summary>
        /// Convenience overload used by RecordCurrentProgram. It keeps conflicting requests
        /// (AddScheduleOnConflict) and discards the created request.
        /// </summary>
        public string AddMCEEpgSchedule(string id, string StartTime, string ProgramTitle, string RepeatMode)
        {
            ScheduleRequest outRequest = null;
            return AddMCEEpgSchedule(id, StartTime, ProgramTitle, RepeatMode, ConflictResolutionPolicy.AddScheduleOnConflict, out outRequest);
        }
        /// <summary>
        /// Either restores a previously cancelled series or creates a new request. It returns
        /// "false" on an exception, or when a new request ends with a result other than Conflict or
        /// OutsideOfLineup. Otherwise it returns the text from RestoreSeriesScheduleEvent or
        /// ReCheckScheduleConflict. request receives the new request only on the create path; the
        /// restore path leaves it null.
        /// </summary>
        public string AddMCEEpgSchedule(string id, string StartTime, string ProgramTitle, string RepeatMode, ConflictResolutionPolicy policy, out ScheduleRequest request)
        {
            string strResult = "false";
            bIsCurrentIDset = false;
            request = null;
            try
            {
                EventSchedule ms = new EventSchedule();

                // A matching series event is rebuilt instead of adding a second request for the
                // same airing.
                bool bSearchResult = SearchExistCanceledEventSchedule(id, StartTime, ProgramTitle, ms);
                if (bSearchResult)
                {
                    strResult = RestoreSeriesScheduleEvent(id, StartTime, ProgramTitle, ms);
                }
                else
                {
                    // Stays unassigned until CreateScheduleRequest sets it through its out
                    // parameter.
                    CreateScheduleRequestResult result;

                    #region Create Schedule Event And Retrun Result
                    request = CreateScheduleRequest(id, StartTime, ProgramTitle, RepeatMode, policy, request, ms, out result);
                    //冲突
                    if (result == CreateScheduleRequestResult.Conflict ||
                         result == CreateScheduleRequestResult.OutsideOfLineup)
                    {
                        // Conflict or OutsideOfLineup: list the conflicts, cancel when needed, and
                        // do the live-stream bookkeeping.
                        strResult = ReCheckScheduleConflict(request, result);
                    }
                    #endregion
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[CMCEClassLibrary] Exception from AddMCEEPGSchedule " + ex);
                bIsCurrentIDset = true;
                bIsRequestLiveStream = false;
                return "false";
            }
            bIsCurrentIDset = true;
            bIsRequestLiveStream = false;
            return strResult;
        }

        #region SearchExistCanceledEventSchedule
        /// <summary>
        /// Returns true when any event in the next fEPGRange days matches on four counts: it starts
        /// exactly at StartTime, its ChannelID equals id, its request's RequestType is "Series",
        /// and its title equals ProgramTitle. The state list includes Scheduled and Occurring, so
        /// the match does not require a cancelled event. It always returns false for live-stream
        /// requests. A missing extended property throws to the caller's catch.
        /// </summary>
        private bool SearchExistCanceledEventSchedule(string id, string StartTime, string ProgramTitle, EventSchedule scheduler)
        {
            if (bIsRequestLiveStream)
                return false;

            // The window starts at the current UTC time. StartTime is parsed with
            // Convert.ToDateTime and compared with DateTime ==, which compares ticks and ignores
            // Kind.
            DateTime dtStartTime = DateTime.Now.ToUniversalTime();
            DateTime dtEndTime = dtStartTime.AddDays(fEPGRange);
            bool bResult = false;

            ICollection<ScheduleEvent> evtSchedules =
                scheduler.GetScheduleEvents(dtStartTime, dtEndTime,
                ScheduleEventStates.Canceled |
                ScheduleEventStates.Completed |
                ScheduleEventStates.Deleted |
                ScheduleEventStates.Error |
                ScheduleEventStates.Inactive |
                ScheduleEventStates.Occurring |
                ScheduleEventStates.Prearchive |
                ScheduleEventStates.Scheduled);

            foreach (ScheduleEvent se in evtSchedules)
            {
                // Scanning continues after a match; the result is the same as stopping at the
                // first one.
                if ((se.StartTime == Convert.ToDateTime(StartTime)) &&
                    ((se.GetExtendedProperty("ChannelID")).ToString() == id) &&
                    ("Series" == (se.GetScheduleRequest().GetExtendedProperty("RequestType")).ToString()) &&
                    (GetTitle(se) == ProgramTitle))
                {
                    bResult = true;
                }
            }
            return bResult;
        }
        #endregion

        #region ReCheckScheduleConflict
        /// <summary>
        /// Builds the same conflict records as AddMCESchedule, but only for the request's events
        /// that are Scheduled or Occurring. It then cancels the request when any conflict was
        /// listed or the result was Conflict, and maps an empty Conflict result to "bad". For a
        /// live-stream request with no listed conflicts, it stores the last considered event id in
        /// CurrentRecord and sets LiveStreaming to "1".
        /// </summary>
        private string ReCheckScheduleConflict(ScheduleRequest request, CreateScheduleRequestResult result)
        {
            SqlLiteConnection dbconnection = new SqlLiteConnection();

            Guide.Initialize();
            GuideType guideType = Guide.CurrentEPG;

            RegistryKey regRecord = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Media Center\Service\EPG");
            String regRecordFile = (string)regRecord.GetValue(@"currentEpg");
            regRecord.Close();

            dbconnection.Init(regRecordFile.ToString(), true);

            dbconnection.Open();

            string sResult = "";
            string currentScheduleId = "";

            #region request.GetScheduleEvents() == ScheduleEvent
            // Every event is traced with its times, state and title before it is filtered.
            foreach (ScheduleEvent se in request.GetScheduleEvents())
            {
                Trace.WriteLine("[CMCEClassLibrary] request.GetScheduleEvents() = " + se.Id + " " + se.StartTime + " " + se.EndTime + " " + se.State + " " + GetTitle(se));
                // Events in any other state, for example ones already cancelled by the scheduler,
                // add no records and do not update currentScheduleId.
                if ((se.State != ScheduleEventStates.Scheduled) && (se.State != ScheduleEventStates.Occurring))
                {
                    Trace.WriteLine("[CMCEClassLibrary] request.GetScheduleEvents() skip!!");
                    continue;
                }
                // Holds the last Scheduled or Occurring event of the request, or "" when there was
                // none.
                currentScheduleId = se.Id;


                Trace.WriteLine("[CMCEClassLibrary] request.GetScheduleEvents() = " + currentScheduleId);
                #region se.GetConflictingScheduleEvents() == CSE
                // Same record format as AddMCESchedule: six quoted fields ending in ";" for each
                // matching services row.
                foreach (ScheduleEvent cse in se.GetConflictingScheduleEvents())
                {
                    string ServiceID = (cse.GetExtendedProperty("ServiceID")).ToString();

                    string sStrTitle = GetTitle(cse);
                    if (sStrTitle == "")
                    {
                        sStrTitle = " ";
                    }
                    sStrTitle = sStrTitle.Replace("\"", "\"\"\"");

                    string sStrDescription = GetDescription(cse);
                    if (sStrDescription == "")
                    {
                        sStrDescription = " ";
                    }
                    sStrDescription = sStrDescription.Replace("\"", "\"\"\"");

                    DataSet dsCse = new DataSet();
                    SqlLiteCommand command = (SqlLiteCommand)dbconnection.CreateCommand();
                    command.CommandText = "select servicename from services where id=" + ServiceID;
                    command.CommandType = CommandType.Text;
                    SqlLiteDataAdapter adapter = new SqlLiteDataAdapter();
                    adapter.SelectCommand = command;
                    adapter.Fill(dsCse);

                    DateTime dtStartTime = cse.StartTime;
                    DateTime dtEndTime = cse.EndTime;
                    foreach (DataRow dr in dsCse.Tables[0].Rows)
                    {
                        #region OldResult
                        // Service name
                        sResult += "\"" + dr[0].ToString() + "\",\"";

                        //Starttime
                        sResult += dtStartTime.ToLocalTime().ToFileTime().ToString() + "\",\"";

                        //Endtime
                        sResult += dtEndTime.ToLocalTime().ToFileTime().ToString() + "\",\"";

                        //Title
                        sResult += sStrTitle + "\",\"";

                        //Description
                        sResult += sStrDescription + "\",\"";

                        //ScheduleId
                        sResult += cse.Id + "\";";

                        Trace.WriteLine("[CMCEClassLibrary] AddMCEEPGSchedule conflict result = " + sResult);
                        #endregion
                    }//foreach (DataRow dr in dsCse.Tables[0].Rows)
                }//foreach (ScheduleEvent cse in se.GetConflictingScheduleEvents())
                #endregion
            }//foreach (ScheduleEvent se in request.GetScheduleEvents())
            #endregion

            // Example: OutsideOfLineup with no records keeps the request and returns "". Conflict
            // with records cancels it and returns the records.
            if (sResult != "" || result == CreateScheduleRequestResult.Conflict)
                request.Cancel();

            dbconnection.Close();

            // A Conflict with no record, for instance because all of the request's events were
            // skipped, becomes "bad".
            if (sResult == "" && result == CreateScheduleRequestResult.Conflict)
                sResult = "bad";

            Trace.WriteLine("[CMCEClassLibrary] AddMCEEpgSchedule bIsRequestLiveStream == " + bIsRequestLiveStream + " && strResult = " + sResult);

            // With currentScheduleId still "", CurrentRecord becomes "" rather than null, and the
            // CurrentRecord cases in the state handler then match no real event id.
            if (bIsRequestLiveStream && sResult == "")
            {
                CurrentRecord = currentScheduleId;
                Trace.WriteLine("[CMCEClassLibrary] CurrentRecord = " + CurrentRecord);
                #region Update the LiveStreaming Value To "1"!!
                RegistryKey regLiveStream = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live", true);
                regLiveStream.SetValue(@"LiveStreaming", "1");
                regLiveStream.Close();
                Trace.WriteLine("[CMCEClassLibrary] LiveStreaming 1");
                #endregion
            }
            return sResult;
        }
        #endregion

        #region CreateScheduleRequest
        /// <summary>
        /// Writes the EPG request file, reads it back into the scheduler with the given policy, and
        /// returns whatever the scheduler put in its out parameter. The incoming request value is
        /// never read. The reader and stream are closed in finally, so an exception still frees the
        /// file before it propagates.
        /// </summary>
        private static ScheduleRequest CreateScheduleRequest(string id, string StartTime, string ProgramTitle, string RepeatMode, ConflictResolutionPolicy policy, ScheduleRequest request, EventSchedule scheduler, out CreateScheduleRequestResult result)
        {
            CreateEPGRecordRequestXML(id, StartTime, ProgramTitle, RepeatMode);

            String strAppPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            FileStream stream = new FileStream(strAppPath + "\\NordeVel\\NordeVel Live\\example.xml", FileMode.Open, FileAccess.Read);

            XmlReader reader = XmlReader.Create(stream);

            Trace.WriteLine("[CMCEClassLibrary] Create EventSchedule OK");
            try
            {
                // The originator id is a fixed eight-character prefix followed by StartTime.
                // RestoreSeriesScheduleEvent later strips that prefix to recover the series start.
                result = scheduler.CreateScheduleRequest(reader, policy, "NordeVel" + StartTime, out request);

                Trace.WriteLine("[CMCEClassLibrary] AddMCEEpgSchedule result = " + result.ToString());
            }
            finally
            {
                reader.Close();
                stream.Close();
            }
            return request;
        }
        #endregion

        #region RestoreSeriesScheduleEvent
        /// <summary>
        /// Rebuilds a series that contains a cancelled occurrence. It finds the first Canceled
        /// event at StartTime with the given title, notes which events of its request were
        /// cancelled, and cancels the whole request. It then recreates the request as a recurring
        /// EPG request with AddSchedulesWithNoConflict, and cancels again each new event whose
        /// start matches an old cancelled one, except the occurrence being restored. Example:
        /// events on days 1..3 with days 1 and 2 cancelled; restoring day 2 leaves day 1 cancelled
        /// and days 2 and 3 scheduled.
        /// </summary>
        private string RestoreSeriesScheduleEvent(string id, string StartTime, string ProgramTitle, EventSchedule scheduler)
        {
            ScheduleRequest sr = null;
            ScheduleEvent selectedScheduleEvent = null;
            DateTime dtStartTime = DateTime.Now.ToUniversalTime();
            DateTime dtEndTime = dtStartTime.AddDays(fEPGRange);
            ICollection<ScheduleEvent> evtSchedules =
                scheduler.GetScheduleEvents(dtStartTime, dtEndTime,
                ScheduleEventStates.Canceled |
                ScheduleEventStates.Completed |
                ScheduleEventStates.Deleted |
                ScheduleEventStates.Error |
                ScheduleEventStates.Inactive |
                ScheduleEventStates.Occurring |
                ScheduleEventStates.Prearchive |
                ScheduleEventStates.Scheduled);

            // Only the first match is taken, because the loop breaks.
            foreach (ScheduleEvent se in evtSchedules)
            {
                if ((se.StartTime == Convert.ToDateTime(StartTime)) &&
                    (se.State == ScheduleEventStates.Canceled) &&
                    (GetTitle(se) == ProgramTitle))
                {
                    sr = se.GetScheduleRequest();
                    string originatorid = sr.OriginatorId;
                    // When the request was created by CreateScheduleRequest, Substring(8) drops
                    // its eight-character prefix. The new request is then keyed on the start time
                    // the series was first created with, not on this occurrence.
                    if (originatorid.Contains("NordeVel"))
                    {
                        StartTime = originatorid.Substring(8);
                    }
                    selectedScheduleEvent = se;
                    break;
                }
            }


            // If no cancelled event matched, the request variable is still null here and this line
            // throws; the caller's catch turns that into "false".
            ICollection<ScheduleEvent> evtSchedulesInSR = sr.GetScheduleEvents();
            IList<ScheduleEvent> evtSchedulesCanceled = new List<ScheduleEvent>();
            evtSchedulesCanceled.Clear();
            foreach (ScheduleEvent se in evtSchedulesInSR)
            {
                if (se.State == ScheduleEventStates.Canceled)
                {
                    evtSchedulesCanceled.Add(se);
                }
            }


            // The whole old request is cancelled before the new one is created. If recreation
            // fails, the series stays cancelled.
            sr.Cancel();
            ScheduleRequest outRequest = null;
            // Recurses into the public overload with RepeatMode "1" and
            // AddSchedulesWithNoConflict. The nested call sets bIsCurrentIDset and
            // bIsRequestLiveStream back on its own exit, before this method finishes.
            string strResult = AddMCEEpgSchedule(id, StartTime, ProgramTitle, "1", ConflictResolutionPolicy.AddSchedulesWithNoConflict, out outRequest);
            // A null request means the nested call took its own restore path or failed, so there
            // is nothing to cancel again.
            if (outRequest == null)
            {
                return strResult;
            }
            ICollection<ScheduleEvent> newsr = outRequest.GetScheduleEvents();
            #region regularized delete schedule
            // For each new event, the inner loop stops at the first cancelled start time it
            // matches.
            foreach (ScheduleEvent newev in newsr)
            {
                foreach (ScheduleEvent canev in evtSchedulesCanceled)
                {
                    if (newev.StartTime == canev.StartTime && newev.StartTime != selectedScheduleEvent.StartTime)
                    {
                        newev.Cancel();
                        break;
                    }
                }
            }
            #endregion
            return strResult;
        }
        #endregion
        #endregion

        #region ExecuteSql
        /// <summary>
        /// Opens a new connection to the current guide database for each call, runs the given SQL
        /// text and returns the filled DataSet. Exceptions propagate to the caller.
        /// </summary>
        public DataSet SqlCommand(string strCommand)
        {
            
            DataSet dsRet = new DataSet();
            SqlLiteConnection dbconnection = new SqlLiteConnection();
            RegistryKey regRecord = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Media Center\Service\EPG");
            String regRecordFile = (string)regRecord.GetValue(@"currentEpg");
            regRecord.Close();
            dbconnection.Init(regRecordFile.ToString(), true);
            dbconnection.Open();

            // The command text is executed exactly as passed.
            SqlLiteCommand command = (SqlLiteCommand)dbconnection.CreateCommand();
            command.CommandText = strCommand;
            command.CommandType = CommandType.Text;
            SqlLiteDataAdapter adapter = new SqlLiteDataAdapter();
            adapter.SelectCommand = command;
            adapter.Fill(dsRet);
            dbconnection.Close();
            return dsRet;
        }
        #endregion

        #region GetDescription
        /// <summary>
        /// Fallback lookup by service id. It loads every description and start time for that
        /// service's schedule entries and returns the first description whose start equals
        /// StartTime exactly, or "" when none does. ServiceID must parse as a 64-bit integer, or
        /// Convert.ToInt64 throws.
        /// </summary>
        public string GetDescription(string ServiceID, DateTime StartTime)
        {
            string strResult = "";

            DataSet dsKey = SqlCommand("select programs.description, scheduleentries.starttime from programs, scheduleentries, services where programs.identifier=scheduleentries.program and scheduleentries.service=services.identifier and services.id=" + Convert.ToInt64(ServiceID));
            if (dsKey != null)
            {
                DateTime dtKeyStartTime;

                foreach (DataRow drKey in dsKey.Tables[0].Rows)
                {
                    // The start column is cast straight to DateTime, so a stored value of another
                    // type throws InvalidCastException.
                    dtKeyStartTime = (DateTime)drKey[1];
                    if (dtKeyStartTime == StartTime)
                    {
                        strResult = drKey[0].ToString();
                        break;
                    }
                }
            }
            return strResult;
        }

        /// <summary>
        /// Cached per event id. The Description extended property is tried first; if reading it
        /// throws, the guide database is searched by ServiceID and start time. Whatever is found,
        /// even "", is cached and never refreshed.
        /// </summary>
        public string GetDescription(ScheduleEvent se)
        {
            if (!Descriptions.ContainsKey(se.Id))
            {
                try
                {
                    Descriptions[se.Id] = ((se.GetExtendedProperty("Description"))).ToString();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[MCEClassLibrary][GetDescription] Exception " + ex.ToString());
                    // The fallback can throw as well. Nothing is cached then, and the exception
                    // goes to the caller.
                    Descriptions[se.Id] = GetDescription(((se.GetExtendedProperty("ServiceID"))).ToString(), se.StartTime);
                }
            }

            return Descriptions[se.Id];
        }
        #endregion

        #region GetTitle
        /// <summary>
        /// Title counterpart of the description lookup: the same exact start match, and "" when
        /// nothing matches.
        /// </summary>
        public string GetTitle(string ServiceID, DateTime StartTime)
        {
            string strResult = "";

            DataSet dsKey = SqlCommand("select programs.title, scheduleentries.starttime from programs, scheduleentries, services where programs.identifier=scheduleentries.program and scheduleentries.service=services.identifier and services.id=" + Convert.ToInt64(ServiceID));
            if (dsKey != null)
            {
                DateTime dtKeyStartTime;

                foreach (DataRow drKey in dsKey.Tables[0].Rows)
                {
                    dtKeyStartTime = (DateTime)drKey[1];
                    if (dtKeyStartTime == StartTime)
                    {
                        strResult = drKey[0].ToString();
                        break;
                    }
                }
            }
            return strResult;
        }

        /// <summary>
        /// Same caching scheme as GetDescription(ScheduleEvent), using the Title property.
        /// SearchExistCanceledEventSchedule and RestoreSeriesScheduleEvent compare its result with
        /// a title supplied by the caller.
        /// </summary>
        public string GetTitle(ScheduleEvent se)
        {
            if (!Titles.ContainsKey(se.Id))
            {
                try
                {
                    Titles[se.Id] = ((se.GetExtendedProperty("Title"))).ToString();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[MCEClassLibrary][GetTitle] Exception " + ex.ToString());
                    Titles[se.Id] = GetTitle(((se.GetExtendedProperty("ServiceID"))).ToString(), se.StartTime);
                }
            }
            return Titles[se.Id];
        }
        #endregion

        #region GetMCESchedule
        /// <summary>
        /// Returns one record per Scheduled or Occurring event in the next fEPGRange days. Each
        /// record has service name, start and end FILETIME numbers, title, description, event id,
        /// and "IsOccurring" or "WillOccur", each quoted, ending in ";". It returns null when there
        /// are no events. On an exception, the records appended so far are returned.
        /// </summary>
        public string GetMCESchedule(string StartTime, string EndTime)
        {
            string strResult = null;
            try
            {
                SqlLiteConnection dbconnection = new SqlLiteConnection();

                Guide.Initialize();
                GuideType guideType = Guide.CurrentEPG;

                RegistryKey regRecord = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Media Center\Service\EPG");
                String regRecordFile = (string)regRecord.GetValue(@"currentEpg");
                regRecord.Close();
                dbconnection.Init(regRecordFile.ToString(), true);

                dbconnection.Open();

                EventSchedule ms = new EventSchedule();

                // The window always starts at the current UTC time and spans fEPGRange days.
                DateTime dtStartTime = DateTime.Now.ToUniversalTime();
                DateTime dtEndTime = dtStartTime.AddDays(fEPGRange);
                ICollection<ScheduleEvent> evtSchedules =
                    ms.GetScheduleEvents(dtStartTime, dtEndTime,
                    ScheduleEventStates.Occurring |
                    ScheduleEventStates.Scheduled);

                foreach (ScheduleEvent se in evtSchedules)
                {
                    // The enum is concatenated by name, so an event's key changes with its state.
                    // When an event starts occurring, a new record with the new state text is
                    // built and the old one stays cached.
                    string sCacheKey = se.Id + se.State;
                    if (!CachedScheduleEvents.ContainsKey(sCacheKey))
                    {
                        // Read only when the record is not cached yet.
                        string ServiceID = (se.GetExtendedProperty("ServiceID")).ToString();

                        string sTitle = GetTitle(se);
                        if (sTitle == "")
                        {
                            sTitle = " ";
                        }
                        sTitle = sTitle.Replace("\"", "\"\"\"");

                        string sDescription = GetDescription(se);
                        if (sDescription == "")
                        {
                            sDescription = " ";
                        }
                        sDescription = sDescription.Replace("\"", "\"\"\"");

                        DataSet dsTemp = new DataSet();
                        SqlLiteCommand command = (SqlLiteCommand)dbconnection.CreateCommand();
                        command.CommandText = "select servicename from services where id=" + ServiceID;
                        command.CommandType = CommandType.Text;
                        SqlLiteDataAdapter adapter = new SqlLiteDataAdapter();
                        adapter.SelectCommand = command;
                        adapter.Fill(dsTemp);

                        DateTime dtStartTime1 = se.StartTime;
                        DateTime dtEndTime1 = se.EndTime;
                        string sState = "";
                        string servicename = "";
                        // With no services row, the record is still cached, with an empty service
                        // name and empty state; with several rows, the last one wins.
                        foreach (DataRow tempRow in dsTemp.Tables[0].Rows)
                        {
                            servicename = tempRow[0].ToString();
                            if (se.State == ScheduleEventStates.Occurring)
                            {
                                sState = "IsOccurring";
                            }
                            else
                            {
                                sState = "WillOccur";
                            }
                        }
                        // Seven quoted fields. The cached text is reused as-is, so a later change
                        // to an event's title or times is not reflected while its state stays the
                        // same.
                        CachedScheduleEvents[sCacheKey] = "\"" +
                            servicename + "\",\"" +
                            dtStartTime1.ToLocalTime().ToFileTime().ToString() + "\",\"" +
                            dtEndTime1.ToLocalTime().ToFileTime().ToString() + "\",\"" +
                            sTitle + "\",\"" +
                            sDescription + "\",\"" +
                            se.Id + "\",\"" +
                            sState + "\";";
                    }

                    // Appending to a null string starts from empty, so the first record needs no
                    // special case.
                    strResult += CachedScheduleEvents[sCacheKey];
                }
                Trace.WriteLine("[MCEClassLibrary] GetMCESchedule" + strResult);
                dbconnection.Close();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[MCEClassLibrary] GetMCESchedule Exception " + ex.ToString());
            }

            return strResult;
        }
        #endregion

        #region GetMCEEPG
        /// <summary>
        /// Lists the guide entries of one service that overlap the requested window. id is the
        /// service key used in scheduleentries. StartTime and EndTime are whole seconds on the
        /// scale computed in the filter below. Each kept entry yields one record per matching
        /// programs row: title, start and end FILETIME numbers, description, episode title and a
        /// genre name, quoted and ending in ";". On an exception, the records built so far are
        /// returned.
        /// </summary>
        public string GetMCEEPG(string id, string StartTime, string EndTime)
        {
            Trace.WriteLine("[CMCEClassLibrary] GetMCEEPG() Start " + id + " " + StartTime + " " + EndTime);
            string strResult = "";
            try
            {

                DataSet dsProgram = new DataSet();
                SqlLiteConnection dbconnection = new SqlLiteConnection();

                Guide.Initialize();
                GuideType guideType = Guide.CurrentEPG;

                RegistryKey regRecord = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Media Center\Service\EPG");
                String regRecordFile = (string)regRecord.GetValue(@"currentEpg");
                regRecord.Close();
                dbconnection.Init(regRecordFile.ToString(), true);

                dbconnection.Open();
                SqlLiteCommand command = (SqlLiteCommand)dbconnection.CreateCommand();
                // Entries come back ordered by start time, so the records are in airing order.
                command.CommandText = "select program, starttime, endtime from scheduleentries where service=" + Convert.ToInt64(id) + " order by scheduleentries.starttime";
                Trace.WriteLine("[CMCEClassLibrary] GetMCEEPG() " + command.CommandText);
                command.CommandType = CommandType.Text;
                SqlLiteDataAdapter adapter = new SqlLiteDataAdapter();
                adapter.SelectCommand = command;
                adapter.Fill(dsProgram);

                // Rows with a blank program reference are skipped.
                foreach (DataRow dr in dsProgram.Tables[0].Rows)
                {
                    if (dr[0].ToString().Trim() != string.Empty)
                    {

                        DateTime EPG_StartTime = (DateTime)dr[1];
                        DateTime EPG_EndTime = (DateTime)dr[2];

                        #region (int)EPG_StartTime.ToLocalTime().ToFileTime()/10000000>StartTime) && ((int)EPG_EndTime.ToLocalTime().ToFileTime()/10000000
                        // && binds tighter than ||, so there are two skip cases: the entry starts
                        // and ends before StartTime, or it starts and ends after EndTime. Any
                        // entry that touches the window is kept. Each time becomes seconds by
                        // subtracting a fixed offset from its FILETIME value and dividing by
                        // 10,000,000, the number of 100-nanosecond units in a second. Example:
                        // with a window of 1000..2000, an entry 900..1100 is kept and one from
                        // 2100..2200 is skipped.
                        if (
                            ((EPG_StartTime.ToLocalTime().ToFileTime() - 116444736000000000) / 10000000 < Convert.ToInt64(StartTime))
                            &&
                            ((EPG_EndTime.ToLocalTime().ToFileTime() - 116444736000000000) / 10000000 < Convert.ToInt64(StartTime))

                            ||

                            ((EPG_StartTime.ToLocalTime().ToFileTime() - 116444736000000000) / 10000000 > Convert.ToInt64(EndTime))
                            &&
                            ((EPG_EndTime.ToLocalTime().ToFileTime() - 116444736000000000) / 10000000 > Convert.ToInt64(EndTime))

                            )
                        {
                            continue;
                        }
                        #endregion

                        Trace.WriteLine("[CMCEClassLibrary] GetMCEEPG() StartTime = " + dr[1] + " EndTime " + dr[2]);

                        // These two values are only used by the trace line below.
                        DateTime dtStartTime = new DateTime(Convert.ToInt64(StartTime) * 10000000 + 116444736000000000);
                        DateTime dtEndTime = new DateTime(Convert.ToInt64(EndTime) * 10000000 + 116444736000000000);
                        Trace.WriteLine("[CMCEClassLibrary] GetMCEEPG() StartTime = " + dtStartTime.ToUniversalTime() + " EndTime " + dtEndTime.ToUniversalTime());
                        DataSet dsTemp = new DataSet();
                        SqlLiteCommand cmdTemp = (SqlLiteCommand)dbconnection.CreateCommand();
                        cmdTemp.CommandText = "select title, description, episodetitle from programs where identifier=" + dr[0].ToString();
                        cmdTemp.CommandType = CommandType.Text;
                        adapter.SelectCommand = cmdTemp;
                        adapter.Fill(dsTemp);

                        DataSet dsGenres = new DataSet();
                        SqlLiteCommand cmdGenres = (SqlLiteCommand)dbconnection.CreateCommand();
                        // The whole genres table is read again for every kept entry and indexed by
                        // position, so genre number n maps to row n-1 of the list ordered by
                        // identifier. A genre number of 0, or one above the row count, throws into
                        // the catch.
                        cmdGenres.CommandText = "select name from genres order by identifier";
                        cmdGenres.CommandType = CommandType.Text;
                        adapter.SelectCommand = cmdGenres;
                        adapter.Fill(dsGenres);

                        string sGenres = "";

                        DataSet dsProgramgenres = new DataSet();
                        SqlLiteCommand cmdProgramgenres = (SqlLiteCommand)dbconnection.CreateCommand();
                        cmdProgramgenres.CommandText = "select genre from programgenres where identifier=" + dr[0].ToString();
                        cmdProgramgenres.CommandType = CommandType.Text;
                        adapter.SelectCommand = cmdProgramgenres;
                        adapter.Fill(dsProgramgenres);

                        // Each genre overwrites the previous one, so an entry with several genres
                        // reports only the last row returned. With no genres the field is a single
                        // space.
                        foreach (DataRow drGenres in dsProgramgenres.Tables[0].Rows)
                        {
                            int iGenre = Convert.ToInt16(drGenres[0]);
                            sGenres = dsGenres.Tables[0].Rows[iGenre - 1][0].ToString();
                            sGenres = sGenres.Replace("\"", "\"\"\"");
                        }

                        if (sGenres == "")
                        {
                            sGenres = " ";
                        }
                        // Quotes are tripled before the empty check here; tripling never turns a
                        // non-empty string empty, so the result matches the other builders.
                        foreach (DataRow drTemp in dsTemp.Tables[0].Rows)
                        {
                            string sTitle = drTemp[0].ToString();
                            sTitle = sTitle.Replace("\"", "\"\"\"");

                            if (sTitle == "")
                            {
                                sTitle = " ";
                            }

                            string sDescription = drTemp[1].ToString();
                            sDescription = sDescription.Replace("\"", "\"\"\"");
                            if (sDescription == "")
                            {
                                sDescription = " ";
                            }

                            string sEpisodeTitle = drTemp[2].ToString();
                            sEpisodeTitle = sEpisodeTitle.Replace("\"", "\"\"\"");
                            if (sEpisodeTitle == "")
                            {
                                sEpisodeTitle = " ";
                            }

                            strResult += "\"" + sTitle + "\",\"" +
                                EPG_StartTime.ToLocalTime().ToFileTime() + "\",\"" +
                                EPG_EndTime.ToLocalTime().ToFileTime() + "\",\"" +
                                sDescription + "\",\"" +
                                sEpisodeTitle + "\",\"" +
                                sGenres + "\";";
                        }
                    }
                }
                dbconnection.Close();

            }
            catch (Exception ex)
            {
                Trace.WriteLine("[CMCEClassLibrary] GetMCEEPG() End " + ex.Message);
            }
            return strResult;
        }
        #endregion

        #region GetMCEchannellist
        /// <summary>
        /// Returns "name,service,displayednumber;" for each available service in a lineup with a
        /// virtual channel number above 0, ordered by lineup display order. The same rows fill
        /// ServiceIdList and VirtualChannelList. It returns null when no row qualifies. On an
        /// exception, the text built so far is returned.
        /// </summary>
        public string GetMCEchannellist()
        {
            Trace.WriteLine("[CMCEClassLibrary] GetMCEchannellist start");
            string strResult = null;
            try
            {
                DataSet dsProgram = new DataSet();
                SqlLiteConnection dbconnection = new SqlLiteConnection();

                RegistryKey regRecord = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Media Center\Service\EPG");
                String regRecordFile = (string)regRecord.GetValue(@"currentEpg");
                regRecord.Close();
                dbconnection.Init(regRecordFile.ToString(), true);

                dbconnection.Open();
                SqlLiteCommand command = (SqlLiteCommand)dbconnection.CreateCommand();
                // Joins lineups, servicelineups and services. Only services marked available in
                // their lineup with a virtual channel number above 0 are listed.
                command.CommandText = "select name, service, displayednumber from lineups, servicelineups, services where lineups.identifier = servicelineups.lineup and services.identifier = servicelineups.service and servicelineups.isavailable = 1 and services.virtualchannelnumber >0 order by lineups.displayorder";
                command.CommandType = CommandType.Text;
                SqlLiteDataAdapter adapter = new SqlLiteDataAdapter();
                adapter.SelectCommand = command;
                adapter.Fill(dsProgram);
                // Counts accepted rows only, so the keys stay dense when blank names are skipped.
                // Example: rows A, blank, B give key "0" for A and "1" for B.
                int ii = 0;//count
                for (int i = 0; i < dsProgram.Tables[0].Rows.Count; i++)
                {
                    DataRow dr = dsProgram.Tables[0].Rows[i];

                    // A blank name skips the row without using up a key.
                    if (dr[0].ToString().Trim() != string.Empty)
                    {

                        ServiceIdList[ii.ToString()] = dr[1].ToString();
                        VirtualChannelList[ii.ToString()] = dr[2].ToString();
                        ii = ii + 1;
                        strResult += dr[0].ToString() + "," + dr[1].ToString() + "," + dr[2].ToString() + ";";
                    }

                }
                dbconnection.Close();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[CMCEClassLibrary]" + ex.Message);
            }
            return strResult;
        }
        #endregion

        #region RecordCurrentProgram
        /// <summary>
        /// Starts a live recording on the channel at position serviceId in the last
        /// GetMCEchannellist result. It tries three things in order. First, an EPG recording of the
        /// programme on air, if that programme ends before the next scheduled event. Second, a
        /// manual recording from now for the RecordDuration registry value. Third, when that
        /// conflicts, a manual recording lasting until the next scheduled event. It returns false
        /// on an error or when fewer than two minutes remain.
        /// </summary>
        public bool RecordCurrentProgram(string serviceId)
        {
            string ProgramId = "";
            string ProgramTitle = "";
            string ProgramTime = "";
            string sProgramEndTime = "";

            try
            {	
				ScheduleEvent nearestSchedule = null;

                #region GetCurrentProgramData
                // ServiceIdList maps the position to the service key. The call returns true only
                // when a programme is airing now, and then ProgramId holds the virtual channel
                // number.
                bool bIsOnAir = GetCurrentProgramData(ServiceIdList[serviceId], out ProgramId, out ProgramTitle, out ProgramTime, out sProgramEndTime);
                if (bIsOnAir == true)
                {
                    nearestSchedule = GetNearestScheduleEvent();
                    // There is no conflict when nothing is scheduled, or when the airing ends
                    // before the nearest scheduled start. Example: the programme ends at 21:00; a
                    // schedule at 21:30 takes the EPG path, while one at 20:45 goes straight to
                    // the manual recording.
                    bool bNoConflict = (null == nearestSchedule) || (null != nearestSchedule && Convert.ToDateTime(sProgramEndTime) < nearestSchedule.StartTime);
                    if (true != bNoConflict)
                    {
                        Trace.WriteLine("[CMCEClassLibrary] RecordCurrentProgram EPGRecord must Conflict switch to Manual record !");
                    }
                    else
                    {
                        // Set right before the call, because each add method clears it on exit.
                        bIsRequestLiveStream = true;

                        // Any non-empty result, whether a conflict list, "bad" or "false", falls
                        // through to the manual path.
                        string strEpgResult = AddMCEEpgSchedule(ProgramId, ProgramTime, ProgramTitle, "0");
                        if (strEpgResult == "")
                        {
                            //Record EPG program success
                            return true;
                        }
                    }
                }
                #endregion

                #region strResult = AddMCESchedule(){ ... Check Result }
                // The manual path uses the virtual channel number as the mapped channel number and
                // the current UTC time as the start, in the same format as the EPG start times.
                ProgramId = VirtualChannelList[serviceId];
                ProgramTime = DateTime.Now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss");

                RegistryKey regRecordDuration = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live");
                // RecordDuration defaults to "120" and is passed as the duration argument through
                // the ProgramTitle variable. A missing key throws into the catch.
                String regRecordDurationValue = (string)regRecordDuration.GetValue(@"RecordDuration", "120");
                regRecordDuration.Close();
                ProgramTitle = regRecordDurationValue;


                bIsRequestLiveStream = true;
                string strResult = AddMCESchedule(ProgramId, ProgramTime, ProgramTitle, "0");
                // "" means the request was accepted with no conflicts; "false" covers both
                // exceptions and scheduler results other than Conflict or OutsideOfLineup.
                if (strResult == "")
                {
                    //Record Manual Record success
                    return true;
                }
                else if (strResult == "false")
                {
                    Trace.WriteLine("[CMCEClassLibrary] RecordCurrentProgram AddMCESchedule false");
                    //Case 1 Record Error
                    CurrentRecord = null;
                    #region Update the LiveStreaming Value To "0"!!
                    RegistryKey regLiveStream = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live", true);
                    regLiveStream.SetValue(@"LiveStreaming", "0");
                    regLiveStream.Close();
                    Trace.WriteLine("[CMCEClassLibrary] LiveStreaming 0");
                    #endregion
                    return false;
                }
                #endregion

                #region Second.. to Record Approaching Schedule
                // Reached when the manual request returned a conflict list or "bad". The gap to
                // the nearest scheduled start, in whole minutes with integer division, becomes the
                // new duration. Example: a start 45 min 30 s away gives 45.
                DateTime timeOfApproachingSchedule = GetNearestScheduleEvent().StartTime;
                long lTotalMinute = 30;
                if (timeOfApproachingSchedule != DateTime.MinValue)
                {
                    lTotalMinute = timeOfApproachingSchedule.Ticks - DateTime.Now.ToUniversalTime().Ticks;
                    lTotalMinute = lTotalMinute / 10000000 / 60;
                }

                Trace.WriteLine("[CMCEClassLibrary] RecordCurrentProgram AddMCESchedule retry smaller schedule " + System.Convert.ToString(lTotalMinute));
                // Under two minutes, including a negative gap, there is no room for a second
                // attempt, so CurrentRecord is cleared and LiveStreaming is reset to "0".
                if (lTotalMinute < 2)
                {
                    Trace.WriteLine("[CMCEClassLibrary] RecordCurrentProgram AddMCESchedule new duration too short");
                    //Case 2 Approaching Schedule might occur just now
                    CurrentRecord = null;
                    #region Update the LiveStreaming Value To "0"!!
                    RegistryKey regLiveStream = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live", true);
                    regLiveStream.SetValue(@"LiveStreaming", "0");
                    regLiveStream.Close();
                    Trace.WriteLine("[CMCEClassLibrary] LiveStreaming 0");
                    #endregion
                    return false;
                }

                // Second attempt on the same channel and start time with the shorter duration.
                ProgramTitle = Convert.ToString(lTotalMinute);
                bIsRequestLiveStream = true;
                strResult = AddMCESchedule(ProgramId, ProgramTime, ProgramTitle, "0");
                if (strResult == "")
                {
                    return true;
                }
                #endregion

                #region Get current record path!! Write registry , Notify service (SetEvent)
                // Reached when the shorter request also returned something other than "". If
                // something is recording now, its file path is published and the first event is
                // signalled. GetRecordingScheduleId returns null when nothing is occurring, and
                // GetScheduleRecordPath turns null into "".
                string id1 = GetRecordingScheduleId();
                if (id1 != "")
                {
                    string strRecordPath = GetScheduleRecordPath(id1);
                    if (strRecordPath != "")
                    {
                        RegistryKey regRecordPath = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live", true);
                        regRecordPath.SetValue(@"currentRecordPath", strRecordPath);
                        regRecordPath.Close();
                        SetEvent(MCENextScheduleEvent);
                    }
                }
                #endregion

                #region Update the LiveStreaming Value To "0"!!
                // LiveStreaming is reset and the first event signalled on this path whether or not
                // a path was published, and the method still returns true.
                RegistryKey regTempLiveStream = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live", true);
                regTempLiveStream.SetValue(@"LiveStreaming", "0");
                regTempLiveStream.Close();
                SetEvent(MCENextScheduleEvent);
                Trace.WriteLine("[CMCEClassLibrary] LiveStreaming 0");
                #endregion

                // The fallback did not record anything for the live request itself, so no event id
                // is kept.
                CurrentRecord = null;
                return true;
            }


            catch (Exception ex)
            {
                // Any exception, including a serviceId missing from the lists, ends here and
                // returns false without touching LiveStreaming.
                Trace.WriteLine("[CMCEClassLibrary] RecordCurrentProgram ErrMsg=" + ex.Message);
            }
            return false;
        }
        #endregion

        #region GetNearestScheduleEvent
        /// <summary>
        /// Returns the Scheduled event with the earliest start in the next fEPGRange days, or null
        /// when there is none.
        /// </summary>
        private ScheduleEvent GetNearestScheduleEvent()
        {
            EventSchedule ms = new EventSchedule();
            DateTime dtStartTime = DateTime.Now.ToUniversalTime();
            DateTime dtEndTime = dtStartTime.AddDays(fEPGRange);

            ICollection<ScheduleEvent> evtSchedules =
                ms.GetScheduleEvents(dtStartTime, dtEndTime,
                ScheduleEventStates.Scheduled);

            DateTime tNearest = DateTime.MinValue;
            ScheduleEvent retNearest = null;

            #region foreach (ScheduleEvent se in evtSchedules)
            foreach (ScheduleEvent se in evtSchedules)
            {
                #region Find scheduleEvent
                // The first event seeds the minimum; the comparison below then finds it equal and
                // leaves it.
                if (tNearest == DateTime.MinValue)
                {
                    retNearest = se;
                    tNearest = se.StartTime;
                }

                // An event replaces the current pick only when it starts strictly earlier, so on
                // equal starts the first one seen is kept.
                int nCompareResult = DateTime.Compare(tNearest, se.StartTime);
                if (nCompareResult > 0)
                {
                    retNearest = se;
                    tNearest = se.StartTime;
                }
                #endregion
            }
            #endregion

            return retNearest;
        }
        #endregion

        #region GetCurrentProgramData
        /// <summary>
        /// Finds the programme airing now on service id. It scans that service's schedule entries
        /// in start order, and for each entry with start &lt;= now &lt; end it sets ProgramId to
        /// the service's virtual channel number and ProgramTitle and ProgramTime from the
        /// programme. The last matching entry wins. It returns false, with all outputs "", when
        /// nothing airs. Exceptions propagate to the caller.
        /// </summary>
        public bool GetCurrentProgramData(string id, out string ProgramId, out string ProgramTitle, out string ProgramTime)
        {
            bool bResult = false;
            ProgramId = "";
            ProgramTitle = "";
            ProgramTime = "";


            DataSet dsProgram = new DataSet();
            SqlLiteConnection dbconnection = new SqlLiteConnection();

            Guide.Initialize();
            GuideType guideType = Guide.CurrentEPG;
            
            #region SELECT Ex.REULST
            RegistryKey regRecord = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Media Center\Service\EPG");
            String regRecordFile = (string)regRecord.GetValue(@"currentEpg");
            regRecord.Close();

            dbconnection.Init(regRecordFile.ToString(), true);

            dbconnection.Open();
            SqlLiteCommand command = (SqlLiteCommand)dbconnection.CreateCommand();
            // id must parse as a 64-bit integer and is matched against scheduleentries.service.
            command.CommandText = "select program, starttime, endtime from scheduleentries where service=" + Convert.ToInt64(id) + " order by scheduleentries.starttime";
            command.CommandType = CommandType.Text;
            SqlLiteDataAdapter adapter = new SqlLiteDataAdapter();
            adapter.SelectCommand = command;
            adapter.Fill(dsProgram);
            #endregion

            #region Compare
            // The whole schedule of the service is read and filtered in memory.
            foreach (DataRow dr in dsProgram.Tables[0].Rows)
            {
                if (dr[0].ToString().Trim() != string.Empty)
                {
                    DateTime dtStartTime = (DateTime)dr[1];
                    DateTime dtEndTime = (DateTime)dr[2];
                    // An entry ending exactly now does not count as current, one starting exactly
                    // now does.
                    if (dtStartTime.ToLocalTime() <= DateTime.Now.ToLocalTime())
                    {
                        if (dtEndTime.ToLocalTime() > DateTime.Now.ToLocalTime())
                        {
                            #region DataSet dsTemp = new DataSet();
                            DataSet dsTemp = new DataSet();
                            SqlLiteCommand cmdTemp = (SqlLiteCommand)dbconnection.CreateCommand();
                            cmdTemp.CommandText = "select title from programs where identifier=" + dr[0].ToString();
                            cmdTemp.CommandType = CommandType.Text;
                            adapter.SelectCommand = cmdTemp;
                            adapter.Fill(dsTemp);
                            #endregion

                            #region DataSet dsTemp1
                            DataSet dsTemp1 = new DataSet();
                            SqlLiteCommand cmdTemp1 = (SqlLiteCommand)dbconnection.CreateCommand();
                            cmdTemp1.CommandText = "select virtualchannelnumber from services where identifier=" + Convert.ToInt64(id);
                            cmdTemp1.CommandType = CommandType.Text;
                            adapter.SelectCommand = cmdTemp1;
                            adapter.Fill(dsTemp1);
                            #endregion

                            // Rows[0] throws when the service has no row, and the exception goes
                            // to the caller.
                            DataRow drTemp1 = dsTemp1.Tables[0].Rows[0];

                            ProgramId = drTemp1[0].ToString();
                            // Title and time are set only when the programme row exists; bResult
                            // follows the same rule.
                            foreach (DataRow drTemp in dsTemp.Tables[0].Rows)
                            {

                                ProgramTitle = drTemp[0].ToString();
                                // Formatted without a zone suffix, in the form
                                // RecordCurrentProgram passes on as the airing start.
                                ProgramTime = dtStartTime.ToString("yyyy-MM-ddTHH:mm:ss");
                                bResult = true;
                            }
                        }
                    }
                }
            }
            #endregion

            dbconnection.Close();
            return bResult;
        }

        /// <summary>
        /// Same search as the overload above, but it also returns the end time in the same format.
        /// RecordCurrentProgram uses that end time for its conflict check.
        /// </summary>
        public bool GetCurrentProgramData(string id, out string ProgramId, out string ProgramTitle, out string ProgramStartTime, out string ProgramEndTime)
        {
            bool bResult = false;
            ProgramId = "";
            ProgramTitle = "";
            ProgramStartTime = "";
            ProgramEndTime = "";

            #region SELECT Ex.REULST
            DataSet dsProgram = new DataSet();
            SqlLiteConnection dbconnection = new SqlLiteConnection();

            Guide.Initialize();
            GuideType guideType = Guide.CurrentEPG;

            RegistryKey regRecord = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Media Center\Service\EPG");
            String regRecordFile = (string)regRecord.GetValue(@"currentEpg");
            regRecord.Close();

            dbconnection.Init(regRecordFile.ToString(), true);

            dbconnection.Open();
            SqlLiteCommand command = (SqlLiteCommand)dbconnection.CreateCommand();
            command.CommandText = "select program, starttime, endtime from scheduleentries where service=" + Convert.ToInt64(id) + " order by scheduleentries.starttime";
            command.CommandType = CommandType.Text;
            SqlLiteDataAdapter adapter = new SqlLiteDataAdapter();
            adapter.SelectCommand = command;
            adapter.Fill(dsProgram);
            #endregion

            #region Compare
            foreach (DataRow dr in dsProgram.Tables[0].Rows)
            {
                if (dr[0].ToString().Trim() != string.Empty)
                {
                    DateTime dtStartTime = (DateTime)dr[1];
                    DateTime dtEndTime = (DateTime)dr[2];
                    if (dtStartTime.ToLocalTime() <= DateTime.Now.ToLocalTime())
                    {
                        if (dtEndTime.ToLocalTime() > DateTime.Now.ToLocalTime())
                        {
                            #region DataSet dsTemp = new DataSet();
                            DataSet dsTemp = new DataSet();
                            SqlLiteCommand cmdTemp = (SqlLiteCommand)dbconnection.CreateCommand();
                            cmdTemp.CommandText = "select title from programs where identifier=" + dr[0].ToString();
                            cmdTemp.CommandType = CommandType.Text;
                            adapter.SelectCommand = cmdTemp;
                            adapter.Fill(dsTemp);
                            #endregion

                            #region DataSet dsTemp1
                            DataSet dsTemp1 = new DataSet();
                            SqlLiteCommand cmdTemp1 = (SqlLiteCommand)dbconnection.CreateCommand();
                            cmdTemp1.CommandText = "select virtualchannelnumber from services where identifier=" + Convert.ToInt64(id);
                            cmdTemp1.CommandType = CommandType.Text;
                            adapter.SelectCommand = cmdTemp1;
                            adapter.Fill(dsTemp1);
                            #endregion

                            #region Get ProgramId, ProgramTitle, ProgramStartTime, ProgramEndTime
                            DataRow drTemp1 = dsTemp1.Tables[0].Rows[0];

                            ProgramId = drTemp1[0].ToString();
                            foreach (DataRow drTemp in dsTemp.Tables[0].Rows)
                            {

                                ProgramTitle = drTemp[0].ToString();
                                ProgramStartTime = dtStartTime.ToString("yyyy-MM-ddTHH:mm:ss");
                                ProgramEndTime = dtEndTime.ToString("yyyy-MM-ddTHH:mm:ss");
                                bResult = true;
                            }
                            #endregion
                        }
                    }
                }
            }
            #endregion

            dbconnection.Close();
            return bResult;
        }
        #endregion

        #region GetRecordingScheduleId GetScheduleRecordPath
        /// <summary>
        /// Returns the id of the last Occurring event the scheduler lists for the next fEPGRange
        /// days, or null when nothing is occurring.
        /// </summary>
        public string GetRecordingScheduleId()
        {
            string id = null;
            EventSchedule ms = new EventSchedule();
            // Get the start date and end time from current date.
            DateTime dtStartTime = DateTime.Now.ToUniversalTime();
            DateTime dtEndTime = dtStartTime.AddDays(fEPGRange);

            ICollection<ScheduleEvent> evtSchedules =
                ms.GetScheduleEvents(dtStartTime, dtEndTime,
                ScheduleEventStates.Occurring);

            #region foreach (ScheduleEvent se in evtSchedules)
            // Each event overwrites the previous id, so with several recordings only the last
            // listed one is reported.
            foreach (ScheduleEvent se in evtSchedules)
            {
                id = se.Id;
            }
            #endregion
            Trace.WriteLine("[CMCEClassLibrary] GetRecordingScheduleId " + id);
            return id;
        }
        /// <summary>
        /// Returns the FileName extended property of the event with that id, or "" for a null id.
        /// An empty string id is still looked up.
        /// </summary>
        public string GetScheduleRecordPath(string id)
        {
            string RecordPath = "";
            Trace.WriteLine("[CMCEClassLibrary] GetScheduleRecordPath 1");
            if (null != id)
            {
                Trace.WriteLine("[CMCEClassLibrary] GetScheduleRecordPath 2");
                EventSchedule es = new EventSchedule();
                ScheduleEvent se = es.GetScheduleEventWithId(id);
                Trace.WriteLine("[CMCEClassLibrary] GetScheduleRecordPath 3");
                // If the event has no FileName property, ToString throws to the caller.
                RecordPath = (se.GetExtendedProperty("FileName")).ToString();
            }
            return RecordPath;
        }
        /// <summary>
        /// Returns the currentRecordPath value written by RecordCurrentProgram and the Occurring
        /// case of the state handler. GetValue returns null when the value is missing.
        /// </summary>
        public string GetLiveTvRecordPath()
        {
            #region Get LiveTvRecordPath "currentRecordPath" from registry
            RegistryKey regLiveTV = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live");
            String regLiveTVRecordPath = (string)regLiveTV.GetValue(@"currentRecordPath");
            regLiveTV.Close();
            #endregion

            return regLiveTVRecordPath;
        }
        #endregion

        #region GetApproachingSchedule
        /// <summary>
        /// Describes at most one schedule as a record of service name, start and end FILETIME
        /// numbers, title, description, event id and a tag. When there is no live recording
        /// (CurrentRecord null) and something is occurring, that event is returned with tag "2".
        /// Otherwise the earliest Scheduled event other than CurrentRecord is returned with tag
        /// "1", but only if it starts in under two minutes; in every other case the result is "".
        /// Exceptions leave the text built so far.
        /// </summary>
        public string GetApproachingSchedule()
        {

            string strResult = "";
            try
            {
                #region Calculate Interval between now and occurring Schedule

                EventSchedule ms = new EventSchedule();
                DateTime dtStartTime = DateTime.Now.ToUniversalTime();
                DateTime dtEndTime = dtStartTime.AddDays(fEPGRange);
                ICollection<ScheduleEvent> evtSchedules = null;
                ScheduleEvent nearestSchedule = null;

                Trace.WriteLine("[CMCEClassLibrary] GetApproachingSchedule CurrentRecord == " + CurrentRecord);
                // Only without a live recording is an already occurring event reported.
                if (CurrentRecord == null)
                {
                    Trace.WriteLine("[CMCEClassLibrary] GetApproachingSchedule CurrentRecord == null");
                    evtSchedules = ms.GetScheduleEvents(dtStartTime, dtEndTime, ScheduleEventStates.Occurring);

                    // The last Occurring event listed is used.
                    foreach (ScheduleEvent se in evtSchedules)
                    {
                        nearestSchedule = se;
                    }
                    if (null != nearestSchedule)
                    {
                        #region Return nearest schedule (occurring now) And Set tag "StrstrResult 2"
                        #region Connect Service Database
                        SqlLiteConnection dbconnection = new SqlLiteConnection();

                        Guide.Initialize();

                        RegistryKey regRecord = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Media Center\Service\EPG");
                        String regRecordFile = (string)regRecord.GetValue(@"currentEpg");
                        regRecord.Close();

                        dbconnection.Init(regRecordFile.ToString(), true);

                        dbconnection.Open();
                        #endregion

                        #region Get and Fill Values
                        string ServiceID = (nearestSchedule.GetExtendedProperty("ServiceID")).ToString();

                        string sTitle = GetTitle(nearestSchedule);
                        if (sTitle == "")
                        {
                            sTitle = " ";
                        }
                        sTitle = sTitle.Replace("\"", "\"\"\"");

                        string sDescription = GetDescription(nearestSchedule);
                        if (sDescription == "")
                        {
                            sDescription = " ";
                        }
                        sDescription = sDescription.Replace("\"", "\"\"\"");

                        DateTime dtStartTime1 = nearestSchedule.StartTime;
                        DateTime dtEndTime1 = nearestSchedule.EndTime;

                        DataSet dsCse = new DataSet();
                        SqlLiteCommand command = (SqlLiteCommand)dbconnection.CreateCommand();
                        command.CommandText = "select servicename from services where id=" + ServiceID;
                        command.CommandType = CommandType.Text;
                        SqlLiteDataAdapter adapter = new SqlLiteDataAdapter();
                        adapter.SelectCommand = command;
                        adapter.Fill(dsCse);

                        foreach (DataRow dr in dsCse.Tables[0].Rows)
                        {
                            // Service name
                            strResult += "\"" + dr[0].ToString() + "\",\"";

                            //Starttime
                            strResult += dtStartTime1.ToLocalTime().ToFileTime().ToString() + "\",\"";

                            //Endtime
                            strResult += dtEndTime1.ToLocalTime().ToFileTime().ToString() + "\",\"";

                            //Title
                            strResult += sTitle + "\",\"";

                            //Description
                            strResult += sDescription + "\",\"";

                            //ScheduleId
                            strResult += nearestSchedule.Id;
                        }
                        Trace.WriteLine("[CMCEClassLibrary] GetApproachingSchedule use now " + strResult);
                        // The tag is appended only when a services row was found; otherwise "" is
                        // returned even though an event is occurring.
                        if (strResult != "")
                        {
                            strResult += "\",\"2\";";
                        }
                        dbconnection.Close();
                        #endregion
                        #endregion
                        return strResult;
                    }
                }


                #region Find the nearest Schedule EPG Event
                // Reached with a live recording, or when nothing is occurring.
                evtSchedules = ms.GetScheduleEvents(dtStartTime, dtEndTime, ScheduleEventStates.Scheduled);

                nearestSchedule = null;
                foreach (ScheduleEvent se in evtSchedules)
                {
                    #region Find scheduleEvent
                    // CurrentRecord itself is excluded, so a pending live recording is never
                    // reported as approaching.
                    if (false == (se.Id == CurrentRecord))
                    {
                        if (nearestSchedule == null)
                        {
                            nearestSchedule = se;
                        }
                        else
                        {
                            int nCompareResult = DateTime.Compare(nearestSchedule.StartTime, se.StartTime);
                            if (nCompareResult > 0)
                            {
                                nearestSchedule = se;
                            }
                        }
                    }
                    #endregion
                }
                #endregion
                if (nearestSchedule == null)
                {
                    return "";
                }
                #region Return nearest schedule (occurring after 2min) And Set tag "StrstrResult 1"
                // Whole minutes until the start, with integer division. Example: 1 min 50 s gives
                // 1, so the event is reported; 2 min 10 s gives 2, and the method returns "".
                long lTotalMinute = nearestSchedule.StartTime.Ticks - DateTime.Now.ToUniversalTime().Ticks;
                lTotalMinute = lTotalMinute / 10000000 / 60;

                // Events already past their start give a negative value and are reported too.
                if (lTotalMinute < 2)
                {

                    #region Connect Service Database
                    SqlLiteConnection dbconnection = new SqlLiteConnection();

                    Guide.Initialize();

                    RegistryKey regRecord = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Media Center\Service\EPG");
                    String regRecordFile = (string)regRecord.GetValue(@"currentEpg");
                    regRecord.Close();

                    dbconnection.Init(regRecordFile.ToString(), true);

                    dbconnection.Open();
                    #endregion

                    #region Get and Fill Values
                    string ServiceID = (nearestSchedule.GetExtendedProperty("ServiceID")).ToString();

                    string sTitle = GetTitle(nearestSchedule);
                    if (sTitle == "")
                    {
                        sTitle = " ";
                    }
                    sTitle = sTitle.Replace("\"", "\"\"\"");

                    string sDescription = GetDescription(nearestSchedule);
                    if (sDescription == "")
                    {
                        sDescription = " ";
                    }
                    sDescription = sDescription.Replace("\"", "\"\"\"");

                    DateTime dtStartTime1 = nearestSchedule.StartTime;
                    DateTime dtEndTime1 = nearestSchedule.EndTime;

                    DataSet dsCse = new DataSet();
                    SqlLiteCommand command = (SqlLiteCommand)dbconnection.CreateCommand();
                    command.CommandText = "select servicename from services where id=" + ServiceID;
                    command.CommandType = CommandType.Text;
                    SqlLiteDataAdapter adapter = new SqlLiteDataAdapter();
                    adapter.SelectCommand = command;
                    adapter.Fill(dsCse);

                    foreach (DataRow dr in dsCse.Tables[0].Rows)
                    {
                        // Service name
                        strResult += "\"" + dr[0].ToString() + "\",\"";

                        //Starttime
                        strResult += dtStartTime1.ToLocalTime().ToFileTime().ToString() + "\",\"";

                        //Endtime
                        strResult += dtEndTime1.ToLocalTime().ToFileTime().ToString() + "\",\"";

                        //Title
                        strResult += sTitle + "\",\"";

                        //Description
                        strResult += sDescription + "\",\"";

                        //ScheduleId
                        strResult += nearestSchedule.Id;
                    }
                    dbconnection.Close();
                    // Unlike the tag "2" path, the closing tag is appended even when no services
                    // row matched, which leaves a record that holds only the tag.
                    strResult += "\",\"1\";";
                    Trace.WriteLine("[CMCEClassLibrary] GetApproachingSchedule going to occur." + strResult);
                    #endregion
                }
                #endregion Return nearest schedule (occurring after 2min) And Set tag "StrstrResult 1"
                #endregion
            }

            catch (Exception ex)
            {
                Trace.WriteLine("[CMCEClassLibrary] GetApproachingSchedule ErrMsg=" + ex.Message);
            }
            return strResult;
        }
        #endregion

        #region GetMCEDBchannellist
        /// <summary>
        /// Builds "servicename,id,virtualchannelnumber;" for each services row with a non-blank
        /// name, in the order the database returns them. It serves as the fingerprint
        /// WatchChannelList compares. It returns "" when the query yields no table, and null when
        /// no row qualifies. On an exception, the text built so far is returned.
        /// </summary>
        private string GetMCEDBchannellist()
        {
            Trace.WriteLine("[CLScheduleHandling] GetMCEDBchannellist start");
            string strResult = null;
            try
            {
                DataSet dsProgram = new DataSet();
                SqlLiteConnection dbconnection = new SqlLiteConnection();

                Guide.Initialize();
                GuideType guideType = Guide.CurrentEPG;

                RegistryKey regRecord = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Media Center\Service\EPG");
                String regRecordFile = (string)regRecord.GetValue(@"currentEpg");
                regRecord.Close();
                dbconnection.Init(regRecordFile.ToString(), true);

                dbconnection.Open();
                SqlLiteCommand command = (SqlLiteCommand)dbconnection.CreateCommand();
                // Unlike GetMCEchannellist, there is no lineup or availability filter, so any
                // change to the services table changes the fingerprint.
                command.CommandText = "select servicename, id, virtualchannelnumber from services";
                command.CommandType = CommandType.Text;
                SqlLiteDataAdapter adapter = new SqlLiteDataAdapter();
                adapter.SelectCommand = command;
                adapter.Fill(dsProgram);

                // Closes the connection before the early return, so it is not left open.
                if (dsProgram.Tables.Count == 0)
                {
                    dbconnection.Close();
                    return "";
                }

                for (int i = 0; i < dsProgram.Tables[0].Rows.Count; i++)
                {
                    DataRow dr = dsProgram.Tables[0].Rows[i];

                    // A blank service name leaves that row out of the fingerprint.
                    if (dr[0].ToString().Trim() != string.Empty)
                    {
                        strResult += dr[0].ToString() + "," + dr[1].ToString() + "," + dr[2].ToString() + ";";
                    }

                }
                dbconnection.Close();

                Trace.WriteLine("[CLScheduleHandling] GetMCEDBchannellist end");
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[CLScheduleHandling] GetMCEDBchannellist Exception " + ex.Message);
            }
            return strResult;
        }
        #endregion

        #region WatchChannelList
        /// <summary>
        /// Timer callback. It re-reads the fingerprint and, when it differs from the stored one,
        /// sets MCEChannelListChanged to "1" and stores the new text. Nothing here sets the flag
        /// back to "0". A failed read returns null or partial text, which also counts as a change.
        /// </summary>
        private void WatchChannelList(object sender, ElapsedEventArgs e)
        {
            string sChannelList = GetMCEDBchannellist();
            // Plain string comparison; null compared with a non-null value counts as different.
            if (MCEDBChannelList != sChannelList)
            {
                Trace.WriteLine("[CMCEClassLibrary] WatchChannelList probe change!!");
                #region Update the MCEChannelListChanged Value To "1"!!
                RegistryKey regLiveStream = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live", true);
                regLiveStream.SetValue(@"MCEChannelListChanged", "1");
                regLiveStream.Close();
                #endregion
                MCEDBChannelList = sChannelList;
            }
        }
        #endregion
        #region OnScheduleEventStateChanged
        /// <summary>
        /// Scheduler callback. Each change in the batch is handled independently, and one change
        /// can match several cases. When any event becomes Occurring, the path of the recording in
        /// progress is published. When CurrentRecord goes from Scheduled to Occurring, the handler
        /// waits WaitRecordTime seconds and signals the first event. When any event enters Error,
        /// it clears CurrentRecord, sets LiveStreaming to "0" and currentRecordError to "1", and
        /// signals the first event. When CurrentRecord goes from Occurring to Completed, it clears
        /// it, resets LiveStreaming and currentRecordPath, and signals the second event.
        /// </summary>
        protected void OnScheduleEventStateChanged(object sender, ScheduleEventChangedEventArgs e)
        {
            Trace.WriteLine("[CMCEClassLibrary] OnScheduleEventStateChanged, IN,  -------------------------------------------------------------------------");
            // Waits for up to six 500 ms sleeps, about three seconds, for an add call in progress
            // to set CurrentRecord, then proceeds anyway with a trace warning.
            for (int i = 5; false == bIsCurrentIDset && i >= 0; i--)
            {
                System.Threading.Thread.Sleep(500);
                Trace.WriteLine("[CMCEClassLibrary] OnScheduleEventStateChanged waiting bIsCurrentIDset");
            }
            if (false == bIsCurrentIDset)
            {
                Trace.WriteLine("[CMCEClassLibrary] warning, waiting time out!!");
            }

            try
            {
                DateTime dtCost = DateTime.Now;
                TimeSpan ts = DateTime.Now - dtCost;

                // Elapsed times here only feed the trace lines.
                int iArraySize = e.Changes.Length;
                for (int i = 0; i < iArraySize; i++)
                {
                    Trace.WriteLine("[CMCEClassLibrary] ScheduleEventId[" + i + "] = " + e.Changes[i].ScheduleEventId +
                        "[" + CurrentRecord + "](Current), NewState[" + e.Changes[i].NewState + "] ," +
                        "PreviousState[" + e.Changes[i].PreviousState + "]");

                    // This case applies to any event, not just the live recording.
                    if (e.Changes[i].NewState == ScheduleEventStates.Occurring)
                    {
                        Trace.WriteLine("[CMCEClassLibrary] CASE 1 , IN");
                        #region OnScheduleEventStateChanged
                        ts = DateTime.Now - dtCost;
                        #region add feb13
                        string id;
                        id = GetRecordingScheduleId();
                        // GetRecordingScheduleId returns null rather than "" when nothing is
                        // occurring. GetScheduleRecordPath then yields "" and only a warning is
                        // traced.
                        if (id != "")
                        {
                            Trace.WriteLine("[CMCEClassLibrary] CurrentRecording = " + id);
                            if (GetScheduleRecordPath(id) != "")
                            {
                                string strRecordPath = GetScheduleRecordPath(id);
                                RegistryKey regRecordPath = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live", true);
                                regRecordPath.SetValue(@"currentRecordPath", strRecordPath);
                                regRecordPath.Close();
                                Trace.WriteLine("[CMCEClassLibrary] currentRecordPath = " + strRecordPath);
                            }
                            else
                            {
                                Trace.WriteLine("[CMCEClassLibrary] warning !! currentRecordPath = NULL");
                            }
                        }
                        ts = DateTime.Now - dtCost;
                        Trace.WriteLine("[CMCEClassLibrary] CASE 1 , OUT, OnScheduleEventStateChanged End getting currentRecordPath" +
                        ts.Seconds + "." + ts.Milliseconds + "sec");
                        #endregion
                        #endregion
                    }

                    // Compared with CurrentRecord as it is now. The Error case below clears it, so
                    // after an Error the later changes in the same batch no longer match the
                    // CurrentRecord cases.
                    if (e.Changes[i].ScheduleEventId == CurrentRecord &&
                        e.Changes[i].NewState == ScheduleEventStates.Occurring &&
                        e.Changes[i].PreviousState == ScheduleEventStates.Scheduled)
                    {
                        Trace.WriteLine("[CMCEClassLibrary] CASE 2, IN");
                        #region OnScheduleEventStateChanged
                        ts = DateTime.Now - dtCost;
                        // Blocks the callback thread for WaitRecordTime seconds before signalling,
                        // and the remaining changes in the batch wait as well.
                        System.Threading.Thread.Sleep(WaitRecordTime * 1000);

                        SetEvent(MCENextScheduleEvent);

                        ts = DateTime.Now - dtCost;
                        Trace.WriteLine("[CMCEClassLibrary] CASE 2, OUT");
                        #endregion
                    }
                    // Error on any event, not only CurrentRecord, ends the live-stream state and
                    // raises currentRecordError.
                    if (e.Changes[i].NewState == ScheduleEventStates.Error)
                    {
                        Trace.WriteLine("[CMCEClassLibrary] CASE 3, IN");
                        #region OnScheduleEventStateChanged
                        CurrentRecord = null;
                        #region Update the LiveStreaming Value To "0"!!
                        RegistryKey regLiveStream = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live", true);
                        regLiveStream.SetValue(@"LiveStreaming", "0");
                        regLiveStream.Close();
                        #endregion

                        #region Update the currentRecordError To "1"!!
                        RegistryKey regRecordError = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live", true);
                        regRecordError.SetValue(@"currentRecordError", "1");
                        regRecordError.Close();
                        #endregion

                        bool nSet = SetEvent(MCENextScheduleEvent);
                        Trace.WriteLine("[CMCEClassLibrary] CASE 3, OUT, MCE schedule Error nSet=" + nSet);
                        #endregion
                    }
                    // Only the normal end of the live recording resets the path and signals the
                    // second event.
                    if (e.Changes[i].ScheduleEventId == CurrentRecord &&
                        e.Changes[i].NewState == ScheduleEventStates.Completed &&
                        e.Changes[i].PreviousState == ScheduleEventStates.Occurring)
                    {
                        Trace.WriteLine("[CMCEClassLibrary] CASE 4, IN");
                        #region OnScheduleEventStateChanged
                        CurrentRecord = null;
                        #region Update the LiveStreaming Value To "0"!!
                        RegistryKey regLiveStream = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live", true);
                        regLiveStream.SetValue(@"LiveStreaming", "0");
                        regLiveStream.Close();
                        #endregion

                        #region Update the currentRecordPath To "" While Live TV Record Ended!!
                        RegistryKey regRecordPath = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live", true);
                        regRecordPath.SetValue(@"currentRecordPath", "");
                        regRecordPath.Close();
                        #endregion

                        // The only place the second event is signalled.
                        SetEvent(MCENextScheduleEvent2);
                        Trace.WriteLine("[CMCEClassLibrary] CASE 4, OUT, MCE schedule End");
                        #endregion
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            Trace.WriteLine("[CMCEClassLibrary] OnScheduleEventStateChanged, OUT, -------------------------------------------------------------------------");
        }
        #endregion
    }
}
