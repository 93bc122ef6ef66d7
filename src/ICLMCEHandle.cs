/*
 * Declares a COM dispatch interface for managing MCE recording schedules, EPG data, channel lists
 * and recording paths, with times and results passed as strings.
 */
namespace MCEClassLibrary
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The fixed Guid identifies the interface to COM clients, and InterfaceIsIDispatch exposes it
    /// only through late-bound IDispatch calls.
    /// </summary>
    [Guid("0AF8AA07-5FEA-412d-B099-0259A43170C3"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ICLMCEHandle
    {
        /// <summary>
        /// Only this member has an explicit DispId, so the runtime assigns dispatch ids to the
        /// rest.
        /// </summary>
        [DispId(1)]
        bool DeleteMCESchedule(string id);
        string AddMCESchedule(string id, string StartTime, string duration, string RepeatMode);
        string AddMCEEpgSchedule(string id, string StartTime, string ProgramTitle, string RepeatMode);
        string GetMCESchedule(string StartTime, string EndTime);
        string GetMCEEPG(string id, string StartTime, string EndTime);
        string GetMCEchannellist();
        bool RecordCurrentProgram(string serviceId);
        bool GetCurrentProgramData(string id, out string ProgramId, out string ProgramTitle, out string ProgramTime);
        string GetRecordingScheduleId();
        string GetScheduleRecordPath(string id);
        string GetLiveTvRecordPath();
        string GetApproachingSchedule();
    }
}
