/*
 * Holds the shared takeover queue and the last replaced cut id. It turns RENRONOR takeover on or
 * off by sending Station.Takeover.ChangeStatus with status "1" or "0".
 */
using System.Collections.Generic;

namespace GARVEVEX
{
    public class Takeover
    {
        public static TakeoverQueue Queue;

        public static void ActivateRENRONOR()
        {
            ChangeRENRONORStatus(true);
        }

        public static void DeactivateRENRONOR()
        {
            ChangeRENRONORStatus(false);
        }

        public static void ChangeRENRONORStatus(bool activate)
        {
            RENRONORApi.async("Station.Takeover.ChangeStatus", new string[] { "status", (activate ? "1" : "0") });
        }

        /// <summary>
        /// TakeoverReplace compares against this so the same cut is not placed twice in a row; it
        /// is empty until the first replacement.
        /// </summary>
        public static string lastReplacement = "";

    
}
}
