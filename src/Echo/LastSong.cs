/*
 * Pairs a category and a cut identifier, stored as two public strings set by the constructor.
 */
namespace Echo
{
    public class LastSong
    {
        public string category;
        public string cut;

        public LastSong(string category, string cut)
        {
            this.category = category;
            this.cut = cut;
        }
    }
}
