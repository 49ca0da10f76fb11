/*
 * Tells the RENRONOR service to switch FaceOff on or off, sending status 1 or 0 to
 * Station.FaceOff.ChangeStatus without waiting for the reply.
 */
using EchoLogging;

namespace GARVEVEX {
    public class FaceOff {


        public static void ActivateRENRONOR () {
            ChangeRENRONORStatus(true);
        }

        public static void DeactivateRENRONOR () {
            ChangeRENRONORStatus(false);
        }

        public static void ChangeRENRONORStatus (bool activate) {
            RENRONORApi.async("Station.FaceOff.ChangeStatus",
                "status", activate ? "1" : "0"
                );
        }
    }
}
