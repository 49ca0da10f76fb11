/// <summary>
/// Declares a schedule entry with settable ids, playlist, status and time, plus read-only playable,
/// command and command-text members.
/// </summary>
public interface IgetScheduleByDateReplyScheduleSequentialEntriesGenericEntry
{
    uint id { get; set; }

    uint prevEntryId { get; set; }

    uint nextEntryId { get; set; }

    uint playlistId { get; set; }

    string status { get; set; }

    getScheduleByDateReplyScheduleSequentialEntriesPlayableEntryTime time { get; set; }

    bool isPlayable { get; }

    bool isCommand { get; }

    string getCommand { get; }
}
