/*
 * Polls the server on a fixed interval and shows the result in the dialog's server status label:
 * green UP when a heartbeat comes back, red DOWN otherwise. begin starts a timer that fires at
 * once and then every get_interval milliseconds.
 */
using System;
using System.Threading;
using System.Drawing;
using EchoUI;

namespace Echo
{
    class Heartbeat
    {
        /// <summary>
        /// Held in a static field so the timer stays referenced and keeps firing.
        /// </summary>
        public static Timer timer;
        public static Object status = new Object();

        public static void begin()
        {
            timer = new Timer(new TimerCallback(callback), status, 0, get_interval());
        }

        public static int get_interval()
        {
            // Clamped to at least 15 seconds, so 10 gives 15000 ms and 60 gives 60000 ms.
            int intervalInSeconds = Program.mainStation.heartbeat_interval;

            if (intervalInSeconds < 15)
            {
                intervalInSeconds = 15;
            }

            return intervalInSeconds * 1000;
        }

        /// <summary>
        /// Runs on a thread-pool thread, so label changes go through SetControlPropertyThreadSafe.
        /// A null response, or one without Heartbeat, counts as down.
        /// </summary>
        public static void callback(Object o)
        {
            ApiHeartbeatResponse heartbeat = RENRONORApi.getHeartbeat();

            try
            {
                if (heartbeat != null && heartbeat.Heartbeat != null)
                {
                    server_up();
                }
                else
                {
                    server_down();
                }
            }
            catch (Exception ex)
            {
            }
        }

        public static void server_up()
        {
            try
            {
                EchoUI.Echo.SetControlPropertyThreadSafe(EchoUI.Echo.EchoDialog.lblServerStatus, "Text", "UP");
                EchoUI.Echo.SetControlPropertyThreadSafe(EchoUI.Echo.EchoDialog.lblServerStatus, "ForeColor", Color.Green);
            }
            catch (Exception ex)
            {
                EchoLogging.Logging.Error(ex.ToString());
            }
        }

        public static void server_down()
        {
            try
            {
                EchoUI.Echo.SetControlPropertyThreadSafe(EchoUI.Echo.EchoDialog.lblServerStatus, "Text", "DOWN");
                EchoUI.Echo.SetControlPropertyThreadSafe(EchoUI.Echo.EchoDialog.lblServerStatus, "ForeColor", Color.Red);
            }
            catch (Exception ex)
            {
                EchoLogging.Logging.Error(ex.ToString());
            }
        }
    }
}
