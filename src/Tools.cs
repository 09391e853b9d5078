using System.Collections.Generic;
using System.IO;
using System.Text;

namespace News
{
    /// <summary>
    /// Plain text files with one value a line. Each value is read byte by byte, so that the
    /// stream stands at the start of the next line afterwards.
    /// </summary>
    public static class Tools
    {
        public static string ReadString(FileStream fstream)
        {
            List<byte> line = new List<byte>();
            int b;
            while ((b = fstream.ReadByte()) != -1 && b != '\n')
                line.Add((byte)b);
            if (line.Count > 0 && line[line.Count - 1] == '\r')
                line.RemoveAt(line.Count - 1);
            return Encoding.UTF8.GetString(line.ToArray());
        }

        public static int ReadInteger(FileStream fstream)
        {
            return int.Parse(ReadString(fstream).Trim());
        }

        public static void WriteString(FileStream fstream, string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value + "\n");
            fstream.Write(bytes, 0, bytes.Length);
        }

        public static void WriteInteger(FileStream fstream, int value)
        {
            WriteString(fstream, value.ToString());
        }
    }
}
