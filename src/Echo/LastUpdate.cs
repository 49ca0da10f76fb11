using System;

namespace Echo
{
    /// <summary>
    /// The last song copied into a placeholder, and when.
    /// </summary>
    public class LastUpdate
    {
        public string category;
        public string cut;
        public string placeholder;
        public DateTime timestamp;

        public LastUpdate(string category, string cut, string placeholder)
        {
            this.category = category;
            this.cut = cut;
            this.placeholder = placeholder;
            this.timestamp = DateTime.Now;
        }
    }
}
