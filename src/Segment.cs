namespace News
{
    /// <summary>
    /// One segment of a posted file: its number and the message-id from the NZB.
    /// </summary>
    public class Segment
    {
        public int SegmentIndex { get; set; }
        public string SegmentReference { get; set; }
    }
}
