// Stand-in for Windows Media Center's recording scheduler (Microsoft.MediaCenter.TV.Scheduling):
// one schedule a process and one tuner, requests read from the clickToRecord XML and looked up in
// the guide, and a clock that moves events through their states. Nothing is recorded to disk.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml;
using Microsoft.Ehome.Epg;

namespace Microsoft.MediaCenter.TV.Scheduling
{
    [Flags]
    public enum ScheduleEventStates
    {
        Scheduled = 1,
        Occurring = 2,
        Completed = 4,
        Canceled = 8,
        Conflict = 16,
        Error = 32,
        Deleted = 64,
        Inactive = 128,
        Prearchive = 256
    }

    public enum CreateScheduleRequestResult
    {
        OutsideOfLineup,
        Conflict
    }

    public enum ConflictResolutionPolicy
    {
        AddScheduleOnConflict,
        AddSchedulesWithNoConflict
    }

    public class ScheduleEventChange
    {
        public string ScheduleEventId { get; internal set; }
        public ScheduleEventStates NewState { get; internal set; }
        public ScheduleEventStates PreviousState { get; internal set; }
    }

    public class ScheduleEventChangedEventArgs : EventArgs
    {
        public ScheduleEventChange[] Changes { get; internal set; }
    }

    public class ScheduleRequest
    {
        internal readonly List<ScheduleEvent> Events = new List<ScheduleEvent>();
        readonly string RequestType;

        internal ScheduleRequest(string originatorId, string requestType)
        {
            OriginatorId = originatorId;
            RequestType = requestType;
        }

        public string OriginatorId { get; private set; }

        public ICollection<ScheduleEvent> GetScheduleEvents()
        {
            lock (EventSchedule.Sync)
            {
                return new List<ScheduleEvent>(Events);
            }
        }

        public object GetExtendedProperty(string name)
        {
            return name == "RequestType" ? RequestType : null;
        }

        public void Cancel()
        {
            lock (EventSchedule.Sync)
            {
                EventSchedule.Events.RemoveAll(se => se.Request == this);
            }
        }
    }

    public class ScheduleEvent
    {
        internal readonly ScheduleRequest Request;
        readonly Dictionary<string, object> Properties = new Dictionary<string, object>();

        internal ScheduleEvent(ScheduleRequest request, string id, DateTime start, DateTime end, string channel, object serviceId)
        {
            Request = request;
            Id = id;
            StartTime = start;
            EndTime = end;
            State = ScheduleEventStates.Scheduled;
            Properties["ChannelID"] = channel;
            Properties["ServiceID"] = serviceId;
            Properties["FileName"] = Path.Combine(Path.GetTempPath(), "Recorded TV", "Channel " + channel + " " + start.ToString("yyyy_MM_dd_HH_mm_ss") + ".wtv");
            request.Events.Add(this);
        }

        public string Id { get; private set; }
        public DateTime StartTime { get; private set; }
        public DateTime EndTime { get; private set; }
        public ScheduleEventStates State { get; internal set; }

        internal void SetProperty(string name, object value)
        {
            Properties[name] = value;
        }

        public object GetExtendedProperty(string name)
        {
            object value;
            Properties.TryGetValue(name, out value);
            return value;
        }

        public ScheduleRequest GetScheduleRequest()
        {
            return Request;
        }

        public void Cancel()
        {
            State = ScheduleEventStates.Canceled;
        }

        public ICollection<ScheduleEvent> GetConflictingScheduleEvents()
        {
            lock (EventSchedule.Sync)
            {
                return EventSchedule.Events.FindAll(other => other.Request != Request &&
                    (other.State & (ScheduleEventStates.Scheduled | ScheduleEventStates.Occurring)) != 0 &&
                    other.StartTime < EndTime && StartTime < other.EndTime);
            }
        }
    }

    public class EventSchedule
    {
        public delegate void EventStateChangedEventHandler(object sender, ScheduleEventChangedEventArgs e);

        internal static readonly object Sync = new object();
        internal static readonly List<ScheduleEvent> Events = new List<ScheduleEvent>();
        static EventStateChangedEventHandler StateChanged;
        static int LastId;

        static EventSchedule()
        {
            Thread clock = new Thread(RunClock);
            clock.IsBackground = true;
            clock.Start();
        }

        public event EventStateChangedEventHandler ScheduleEventStateChanged
        {
            add { lock (Sync) { StateChanged += value; } }
            remove { lock (Sync) { StateChanged -= value; } }
        }

        #region Requests
        public CreateScheduleRequestResult CreateScheduleRequest(XmlReader reader, ConflictResolutionPolicy policy, string originatorId, out ScheduleRequest request)
        {
            XmlDocument document = new XmlDocument();
            document.Load(reader);
            XmlElement record = (XmlElement)document.GetElementsByTagName("programRecord", "*")[0];
            Dictionary<string, string> keys = new Dictionary<string, string>();
            foreach (XmlElement key in document.GetElementsByTagName("key", "*"))
            {
                string field = key.GetAttribute("field");
                keys[field.Substring(field.IndexOf('#') + 1)] = key.InnerText;
            }

            string channel = keys["mappedChannelNumber"];
            DateTime start = DateTime.SpecifyKind(DateTime.Parse(keys["starttime"], CultureInfo.InvariantCulture), DateTimeKind.Utc);
            DataTable services = Guide.Query("select identifier, id from services where virtualchannelnumber=" + Convert.ToInt64(channel));
            if (services.Rows.Count == 0)
            {
                throw new ArgumentException("No channel " + channel + " in the guide");
            }
            DataRow service = services.Rows[0];

            string title;
            if (keys.TryGetValue("title", out title))
            {
                bool isRecurring = record.GetAttribute("isRecurring") == "true";
                request = new ScheduleRequest(originatorId, isRecurring ? "Series" : "OneTime");
                DataTable airings = Guide.Query("select programs.title, programs.description, scheduleentries.starttime, scheduleentries.endtime from programs, scheduleentries where programs.identifier=scheduleentries.program and scheduleentries.service=" + service[0]);
                foreach (DataRow airing in airings.Rows)
                {
                    DateTime airingStart = (DateTime)airing[2];
                    if (airing[0].ToString() == title && (airingStart == start || (isRecurring && airingStart > start)))
                    {
                        ScheduleEvent se = NewEvent(request, airingStart, (DateTime)airing[3], channel, service[1]);
                        se.SetProperty("Title", title);
                        se.SetProperty("Description", airing[1].ToString());
                    }
                }
                if (!request.Events.Exists(se => se.StartTime == start))
                {
                    throw new ArgumentException("No airing of " + title + " on channel " + channel + " at " + start);
                }
            }
            else
            {
                request = new ScheduleRequest(originatorId, "Manual");
                TimeSpan duration = TimeSpan.FromMinutes(Convert.ToDouble(record.GetAttribute("programDuration")));
                int daysOfWeek = record.HasAttribute("daysOfWeek") ? Convert.ToInt32(record.GetAttribute("daysOfWeek")) : 0;
                for (int day = 0; day <= 21; day++)
                {
                    DateTime dayStart = start.AddDays(day);
                    if (day == 0 || (daysOfWeek & (1 << (int)dayStart.DayOfWeek)) != 0)
                    {
                        NewEvent(request, dayStart, dayStart + duration, channel, service[1]);
                    }
                }
            }

            CreateScheduleRequestResult result = CreateScheduleRequestResult.OutsideOfLineup;
            lock (Sync)
            {
                foreach (ScheduleEvent se in request.Events)
                {
                    if (se.GetConflictingScheduleEvents().Count > 0)
                    {
                        if (policy == ConflictResolutionPolicy.AddSchedulesWithNoConflict)
                        {
                            se.State = ScheduleEventStates.Conflict;
                        }
                        else
                        {
                            result = CreateScheduleRequestResult.Conflict;
                        }
                    }
                }
                Events.AddRange(request.Events);
            }
            return result;
        }

        static ScheduleEvent NewEvent(ScheduleRequest request, DateTime start, DateTime end, string channel, object serviceId)
        {
            string id = Interlocked.Increment(ref LastId).ToString();
            return new ScheduleEvent(request, id, DateTime.SpecifyKind(start, DateTimeKind.Utc), DateTime.SpecifyKind(end, DateTimeKind.Utc), channel, serviceId);
        }
        #endregion

        #region Events
        public ICollection<ScheduleEvent> GetScheduleEvents(DateTime start, DateTime end, ScheduleEventStates states)
        {
            lock (Sync)
            {
                return Events.FindAll(se => (se.State & states) != 0 && se.StartTime < end && start < se.EndTime);
            }
        }

        public ScheduleEvent GetScheduleEventWithId(string id)
        {
            lock (Sync)
            {
                return Events.Find(se => se.Id == id);
            }
        }
        #endregion

        #region Clock
        static void RunClock()
        {
            while (true)
            {
                Thread.Sleep(1000);
                List<ScheduleEventChange> changes = new List<ScheduleEventChange>();
                lock (Sync)
                {
                    DateTime now = DateTime.UtcNow;
                    foreach (ScheduleEvent se in Events)
                    {
                        ScheduleEventStates newState = se.State;
                        if ((se.State == ScheduleEventStates.Scheduled || se.State == ScheduleEventStates.Occurring) && se.EndTime <= now)
                        {
                            newState = ScheduleEventStates.Completed;
                        }
                        else if (se.State == ScheduleEventStates.Scheduled && se.StartTime <= now)
                        {
                            newState = ScheduleEventStates.Occurring;
                        }
                        if (newState != se.State)
                        {
                            changes.Add(new ScheduleEventChange { ScheduleEventId = se.Id, NewState = newState, PreviousState = se.State });
                            se.State = newState;
                        }
                    }
                }
                EventStateChangedEventHandler handler = StateChanged;
                if (changes.Count > 0 && handler != null)
                {
                    handler(null, new ScheduleEventChangedEventArgs { Changes = changes.ToArray() });
                }
            }
        }
        #endregion
    }
}
