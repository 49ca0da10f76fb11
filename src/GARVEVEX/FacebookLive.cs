/*
 * Asks the RENRONOR service, without waiting, to begin a Facebook live stream.
 */
using EchoLogging;

namespace GARVEVEX {
    public class FacebookLive {
        public static void BeginLiveStream () {
            RENRONORApi.async("Station.Facebook.BeginLiveStream");
        }

    }
}
