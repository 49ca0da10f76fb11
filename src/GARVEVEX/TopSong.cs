/*
 * Turns RENRONOR top-song mode on or off by sending Station.TopSong.ChangeStatus with status "1"
 * or "0" through RENRONORApi.async; the two named wrappers only fix the flag.
 */
using System.Xml.Serialization;
using GARVEVEX;

namespace GARVEVEX
{
	public class TopSong
	{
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
            RENRONORApi.async("Station.TopSong.ChangeStatus", new string[] { "status", (activate ? "1" : "0") });
        }
		
	}
}
