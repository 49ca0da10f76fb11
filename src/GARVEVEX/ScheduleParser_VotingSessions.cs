/*
 * Walks the schedule entries once, in the order schedule.entries.Values yields them, and builds
 * voting sessions from command markers and the playable songs between them. Each completed session
 * goes into VotingSession.list, which is created here if it is still null. If an options-start
 * marker follows a finished session with no UPickStart in between, the new session takes the
 * previous session's options-start entry as its uPickStart; this is how back-to-back sessions are
 * chained. An error is logged and stops the walk, and sessions added before it stay in the list.
 */
using System;
using System.Collections.Generic;

namespace GARVEVEX
{
    /// <summary>
    /// State machine over the schedule in order: UPickStart, then "RENRONOR Vote Options Start",
    /// then songs up to "RENRONOR Vote Options End".
    /// </summary>
    class ScheduleParser_VotingSessions
    {
        /// <summary>
        /// UPickStart waits for a session opener, VoteStart waits for the options-start marker, and
        /// Options collects songs until the options-end marker.
        /// </summary>
        public enum States
        {
            UPickStart,
            VoteStart,
            Options
        };
        /// <summary>
        /// Public, so the final state can be read after parsing; any value other than UPickStart
        /// means the last session was left unfinished.
        /// </summary>
        public States state;

        public ScheduleParser_VotingSessions(Schedule schedule)
        {
            try
            {
                if (VotingSession.list == null)
                    VotingSession.list = new VotingSessionList();

                state = States.UPickStart;
                VotingSession candidate = null;
                VotingSession lastSession = null; //for continuous voting sessions (where one plays immediately after another)
                // Counts the songs collected for the current candidate; it is reset whenever an
                // options list starts or ends.
                int songCount = 0;

                foreach (ScheduleEntry entry in schedule.entries.Values)
                {
                    switch (state)
                    {
                        case States.UPickStart:
                            if (entry.entry.isCommand)
                            {

                                string command = entry.entry.getCommand;
                                // In this state, any other command and every non-command entry is
                                // passed over.
                                if (command == "UPickStart")
                                {
                                    candidate = new VotingSession();
                                    candidate.uPickStart = entry;
                                    state = States.VoteStart;
                                }
                                else if (command == "RENRONOR Vote Options Start" && lastSession != null)
                                {
                                    //this happens if a previous session was back to back with this one
                                    //in this case, we won't get inthe UPickStart stage, so we need to use the last active to create a new candidate
                                    candidate = new VotingSession();
                                    // Keying the new session by the previous options-start id is
                                    // what VotingSession.continuous later detects: the earlier
                                    // session finds an entry under its own optionsStart id.
                                    candidate.uPickStart = lastSession.optionsStart;
                                    songCount = 0;
                                    candidate.optionsStart = entry;
                                    candidate.songs = new List<VotingSessionSong>();
                                    state = States.Options;
                                }

                            }

                            break;
                        case States.VoteStart:
                            if (entry.entry.isCommand)
                            {
                                string command = entry.entry.getCommand;

                                if (command == "UPickStart")
                                {
                                    //If there's another upick before VoteStart, 
                                    //that means the upick is being moved and what we needed to do is delete that previous Voting Session
                                    if (VotingSession.list.Items.ContainsKey(candidate.uPickStart.id))
                                    {
                                        // Removes only a session already listed under the
                                        // superseded opener's id; the candidate then restarts from
                                        // the newer UPickStart.
                                        VotingSession.list.Items.Remove(candidate.uPickStart.id);
                                    }
                                    candidate.uPickStart = entry;
                                }
                                else if (command == "RENRONOR Vote Options Start")
                                {
                                    // Songs start fresh here, so anything collected earlier for
                                    // this candidate is dropped.
                                    songCount = 0;
                                    candidate.optionsStart = entry;
                                    candidate.songs = new List<VotingSessionSong>();
                                    state = States.Options;
                                }
                            }
                            break;
                        case States.Options:
                            // After 20 songs, the next entry of any kind abandons the candidate
                            // unfinished: it is never added to the list, and lastSession is left
                            // unchanged.
                            if (songCount >= 20) //too many candidates...
                            {
                                songCount = 0;
                                state = States.UPickStart;
                            }
                            else if (entry.isPlayable)
                            {
                                songCount += 1;
                                candidate.addSong(entry);
                            }
                            else if (entry.entry.isCommand)
                            {
                                string command = entry.entry.getCommand;
                                // Inside the options list, commands other than the end marker are
                                // ignored and do not count toward the 20-song limit.
                                if (command == "RENRONOR Vote Options End")
                                {
                                    songCount = 0;
                                    candidate.optionsEnd = entry;
                                    
                                    // list.add updates sessions it already holds under the same
                                    // opener id, so reparsing an unchanged schedule does not
                                    // duplicate entries.
                                    VotingSession.list.add(candidate);
                                    
                                    // Remembered so that an options-start marker with no
                                    // UPickStart before it can chain onto this session.
                                    lastSession = candidate;
                                    candidate = null;
                                    state = States.UPickStart;
                                }

                            }
                            break;

                    }
                }
            }
            catch (Exception e)
            {
                EchoLogging.Logging.Error("Error parsing Log for voting sessions: {0}", e.ToString());

            }
        }
    }
}
