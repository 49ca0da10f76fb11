namespace Echo
{
    /// <summary>
    /// One now-playing event, as every listener hands it to NPServer.HandleSS32Event.
    /// </summary>
    public class SS32Event
    {
        public string CatId = "";
        public string CutId = "";
        public string Type = "";
        public string Title = "";
        public string Artist = "";
        public string Len = "";
    }
}
