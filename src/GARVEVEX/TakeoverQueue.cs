/*
 * Builds an ordered first-in, first-out list of takeover songs from a RENRONOR response. Each
 * queue string is split on '/' and kept only when it yields exactly two parts and MediaAssets.get
 * accepts that category and cart; kept pairs become TakeoverQueueEntry objects. next removes and
 * returns the front entry, or null when the list is empty.
 */
using System;
using System.Collections.Generic;
using GARVEVEX;

namespace GARVEVEX
{
    public class TakeoverQueue
    {
        public List<TakeoverQueueEntry> Items;
        public TakeoverQueue(TakeoverResponse response)
        {
            Items = new List<TakeoverQueueEntry>();



            foreach (String cutId in response.Queue)
            {
                // For example, "X/123" gives category X and cart 123, while "A/B/C" or a string
                // with no slash is dropped without a log entry.
                String[] split = cutId.Split(new char[] { '/' });
                if (split.Length == 2)
                    add(split[0], split[1]);
            }
        }

        public void add(String category, String cart)
        {
            
            // Pairs that are rejected here are logged as warnings and left out of the queue.
            if (MediaAssets.get(category, cart))
            {
                Items.Add(new TakeoverQueueEntry(this, category, cart) );
            }
            else
            {
                EchoLogging.Logging.Warn("Invalid Cart encountered: {0} - {1}", category, cart);
            }
        }

        /// <summary>
        /// Removes and returns the front entry, or null when empty; RemoveAt(0) shifts the
        /// remaining entries forward.
        /// </summary>
        public TakeoverQueueEntry next()
        {
            if (Items.Count > 0)
            {
                TakeoverQueueEntry entry = Items[0];
                Items.RemoveAt(0);
                return entry;
            }

            return null;
        }


       
    }

    
    
    
    public class TakeoverQueueEntry
    {
        public TakeoverQueue parent;
        public String category;
        public String cart;
        /// <summary>
        /// Rebuilds the same "category/cart" string that TakeoverReplace compares with the playing
        /// song and Takeover.lastReplacement.
        /// </summary>
        public String cut_id { get { return String.Format("{0}/{1}", category, cart); } }
        public TakeoverQueueEntry(TakeoverQueue queue, String category, String cart)
        {
            this.parent = queue;
            this.category = category;
            this.cart = cart;
        }
    }
}
