/*
 * Holds a subject, page, mode and a split that defaults to 50.
 */
namespace YanlisDefteri
{
    public class PageRule
    {
        public string Subject;
        public int Page;
        public int Mode;
        public int Split=50;
    }
}
