/*
 * Holds the segment list of one posted file, either built from values or read back from a file.
 * SaveToFile and the reading constructor use the same field order through Tools' one-value-a-line
 * format, so a saved file reads back to the same list. The getters index the list by position.
 */
using System.Collections.Generic;
using System.IO;

namespace News
{
    /// <summary>
    /// A segment-list file: poster, date, subject, the segment count, then each segment's number
    /// and message-id, one value a line.
    /// </summary>
    public class MessageFile
    {
        private string poster;
        private string date;
        private string subject;
        private List<Segment> segments;

        public MessageFile(string poster, string date, string subject, List<Segment> segments)
        {
            this.poster = poster;
            this.date = date;
            this.subject = subject;
            this.segments = segments;
        }

        /// <summary>
        /// The file must hold the lines in exactly the order SaveToFile writes them. ReadInteger
        /// parses with int.Parse, so a non-numeric count or index line throws. A file that ends
        /// early yields empty strings, which also fail to parse as numbers.
        /// </summary>
        public MessageFile(string fileName)
        {
            FileStream fstream = File.Open(fileName, FileMode.Open, FileAccess.Read);
            poster = Tools.ReadString(fstream);
            date = Tools.ReadString(fstream);
            subject = Tools.ReadString(fstream);
            // The count sets how many number-and-reference line pairs follow; a count of 3 reads
            // six more lines.
            int count = Tools.ReadInteger(fstream);
            segments = new List<Segment>();
            for (int i = 0; i < count; i++)
            {
                Segment segment = new Segment();
                segment.SegmentIndex = Tools.ReadInteger(fstream);
                segment.SegmentReference = Tools.ReadString(fstream);
                segments.Add(segment);
            }
            fstream.Close();
        }

        public void SaveToFile(string fileName)
        {
            // FileMode.Create replaces any existing file with the same name.
            FileStream fstream = File.Open(fileName, FileMode.Create, FileAccess.Write);
            Tools.WriteString(fstream, poster);
            Tools.WriteString(fstream, date);
            Tools.WriteString(fstream, subject);
            Tools.WriteInteger(fstream, segments.Count);
            foreach (Segment segment in segments)
            {
                Tools.WriteInteger(fstream, segment.SegmentIndex);
                Tools.WriteString(fstream, segment.SegmentReference);
            }
            fstream.Close();
        }

        public int GetSegmentCount()
        {
            return segments.Count;
        }

        /// <summary>
        /// i is the position in the list, not the segment number: for a list holding segments 2
        /// then 1, GetSegmentIndex(0) returns 2.
        /// </summary>
        public int GetSegmentIndex(int i)
        {
            return segments[i].SegmentIndex;
        }

        public string GetReference(int i)
        {
            return segments[i].SegmentReference;
        }

        public string GetSubject()
        {
            return subject;
        }
    }
}
