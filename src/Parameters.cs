using System.IO;

namespace News
{
    public static class Parameters
    {
        /// <summary>
        /// The folder for segment-list files, "Articles" under the working folder, ending in the
        /// folder separator. It is created when missing.
        /// </summary>
        public static string ArticlesDirectory
        {
            get { return Folder("Articles"); }
        }

        /// <summary>
        /// The folder for downloaded segments, "Segments" under the working folder, ending in the
        /// folder separator. It is created when missing.
        /// </summary>
        public static string SegmentsDirectory
        {
            get { return Folder("Segments"); }
        }

        private static string Folder(string name)
        {
            Directory.CreateDirectory(name);
            return name + Path.DirectorySeparatorChar;
        }
    }
}
