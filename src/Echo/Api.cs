/*
 * Sends now-playing form data to the configured URL on a background thread, one item at a time and
 * in arrival order. postNP adds an item to the shared queue and asks beginProcessingQueue for a
 * worker. A new worker starts unless one looks alive, judged by the processingQueue flag and how
 * recently lastTry was touched. The worker empties the queue, retrying each upload with a
 * two-second pause, and clears the flag under the queue lock when it finds nothing left.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections.Specialized;
using System.Net;
using System.Threading;
using EchoLogging;

namespace Echo
{
    public class Api
    {

        public static Queue<NameValueCollection> dataQueue = new Queue<NameValueCollection>();
        public static bool processingQueue = false;
        public static DateTime lastTry;

        /// <summary>
        /// The enqueue and the start check run under the same lock the worker holds while it sees
        /// an empty queue and clears its flag. A new item therefore cannot land between that check
        /// and the clear and be left with no worker.
        /// </summary>
        public static void postNP(NameValueCollection data)
        {
            lock (dataQueue)
            {
                dataQueue.Enqueue(data);
                beginProcessingQueue();
            }
        }

        public static void beginProcessingQueue()
        {
            try
            {
                //see if we're already processing, or will be soon
                if (currentlyProcessing())
                    return;

                processingQueue = true;
                lastTry = DateTime.Now;

                //start the thread :)
                Thread thread = new Thread(new ThreadStart(processQueue));
                thread.Start();

            }
            catch (Exception e)
            {
                Logging.Error("Error trying to start queue processing: {0}", e.ToString());
            }
        }

        public static void processQueue()
        {
            while (true)
            {
                try
                {
                    NameValueCollection data;
                    lock (dataQueue)
                    {
                        if (dataQueue.Count == 0) { processingQueue = false; return; }
                        data = dataQueue.Dequeue();
                    }
                    byte[] response = null;
                    bool sent = false;

                    // tries is incremented before the limit check, so an item gets at most 29
                    // uploads: tries 1 to 29 send, and the pass on which tries reaches 30 stops.
                    int maxTries = 30;
                    int tries = 0;

                    while (true)
                    {
                        lastTry = DateTime.Now;
                        tries += 1;

                        //give up if we have tried too many times
                        if (tries >= maxTries) break;

                        try
                        {
                            using (WebClient client = new WebClient())
                            {
                                client.Proxy = null;
                                response = client.UploadValues(new Uri(Program.mainStation.nowplaying.url), "POST", data);
                            }
                            sent = true;
                            break;
                        }
                        catch (Exception e)
                        {
                            Logging.Warn("Couldn't send Now Playing data to RENRONOR. Trying again in 2 seconds");
                            NLog.LogManager
                                .GetCurrentClassLogger()
                                .Debug("The error while trying to send was: {0}", e.ToString());
                            Thread.Sleep(2000);
                        }
                    }

                    // An item still unsent after the limit has already been dequeued, so it is not
                    // sent again and the loop moves on to the next item.
                    if (!sent) continue;

                    NLog.LogManager
                        .GetCurrentClassLogger()
                        .Debug("Now Playing sent successfully");
                    if (response != null)
                    {
                        NLog.LogManager
                            .GetCurrentClassLogger()
                            .Debug("Response from Server: {0}", Encoding.UTF8.GetString(response));
                    }

                }
                catch (Exception e)
                {
                    NLog.LogManager
                        .GetCurrentClassLogger()
                        .Debug("Error while trying to process NP data queue: {0}", e.ToString());
                }
            }
        }

        /// <summary>
        /// True only while the flag is set and now is no more than 10 seconds after lastTry. With
        /// lastTry at t, the result is true at t+5 s and false at t+11 s, which lets a new worker
        /// start. A busy worker refreshes lastTry on every try, about every two seconds while
        /// retrying.
        /// </summary>
        public static bool currentlyProcessing()
        {
            return !(!processingQueue ||
                (processingQueue && lastTry != null &&
                DateTime.Now.CompareTo(lastTry.AddSeconds(10.0)) > 0));
        }

    }
}
