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
        public enum States
        {
            UPickStart,
            VoteStart,
            Options
        };
        public States state;

        public ScheduleParser_VotingSessions(Schedule schedule)
        {
            try
            {
                if (VotingSession.list == null)
                    VotingSession.list = new VotingSessionList();

                state = States.UPickStart;
                VotingSession vs_candidate = null;
                // Lets an options start with no uPick reuse the previous session's options start
                // as its uPick key.
                VotingSession vs_lastActive = null; //for continous voting sessions (where one plays immediately after another)
                int count = 0;

                foreach (ScheduleEntry se in schedule.entries.Values)
                {
                    switch (state)
                    {
                        case States.UPickStart:
                            if (se.entry.isCommand == true)
                            {

                                string command = se.entry.getCommand;
                                if (command == "UPickStart")
                                {
                                    vs_candidate = new VotingSession();
                                    vs_candidate.uPickStart = se;
                                    state = States.VoteStart;
                                }
                                else if (command == "RENRONOR Vote Options Start" && vs_lastActive != null)
                                {
                                    //this happens if a previous session was back to back with this one
                                    //in this case, we won't get inthe UPickStart stage, so we need to use the last active to create a new candidate
                                    vs_candidate = new VotingSession();
                                    vs_candidate.uPickStart = vs_lastActive.optionsStart;
                                    count = 0;
                                    vs_candidate.optionsStart = se;
                                    vs_candidate.songs = new List<VotingSessionSong>();
                                    state = States.Options;
                                }

                            }

                            break;
                        case States.VoteStart:
                            if (se.entry.isCommand == true)
                            {
                                string command = se.entry.getCommand;

                                // A second uPick before the options start means the earlier one
                                // moved; its stored session is dropped.
                                if (command == "UPickStart")
                                {
                                    //If there's another upick before VoteStart, 
                                    //that means the upick is being moved and what we needed to do is delete that previous Voting Session
                                    if (VotingSession.list.Items.ContainsKey(vs_candidate.uPickStart.id))
                                    {
                                        VotingSession.list.Items.Remove(vs_candidate.uPickStart.id);
                                    }
                                    vs_candidate.uPickStart = se;
                                }
                                else if (command == "RENRONOR Vote Options Start")
                                {
                                    count = 0;
                                    vs_candidate.optionsStart = se;
                                    vs_candidate.songs = new List<VotingSessionSong>();
                                    state = States.Options;
                                }
                            }
                            break;
                        case States.Options:
                            // After 20 songs the candidate is abandoned and never added to the
                            // list.
                            if (count >= 20) //too many candidates...
                            {
                                count = 0;
                                state = States.UPickStart;
                            }
                            else if (se.isPlayable)
                            {
                                count += 1;
                                vs_candidate.addSong(se);
                            }
                            else if (se.entry.isCommand == true)
                            {
                                string command = se.entry.getCommand;
                                if (command == "RENRONOR Vote Options End")
                                {
                                    count = 0;
                                    vs_candidate.optionsEnd = se;
                                    
                                    // Registered only when an options end is seen; an unfinished
                                    // session at the end of the log is dropped.
                                    VotingSession.list.add(vs_candidate);
                                    
                                    vs_lastActive = vs_candidate;
                                    vs_candidate = null;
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
