// Stand-in support (not the product): the scene file that the projector stand-in writes and the
// camera stand-in reads. Each line holds the x and y of one dot now shown on the screen.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;

namespace StandIn
{
    internal static class Scene
    {
        public static string FilePath
        {
            get { return Environment.GetEnvironmentVariable("DUOALIGN_SCENE") ?? Path.Combine(Path.GetTempPath(), "duoalign-scene.txt"); }
        }

        public static void Write(IEnumerable<PointF> dots)
        {
            var lines = new List<string>();
            foreach (var dot in dots)
            {
                lines.Add(dot.X.ToString("R", CultureInfo.InvariantCulture) + " " + dot.Y.ToString("R", CultureInfo.InvariantCulture));
            }
            // Written beside and renamed over, so a reader never sees half a file.
            var temporary = FilePath + ".tmp";
            File.WriteAllLines(temporary, lines);
            if (File.Exists(FilePath))
            {
                File.Replace(temporary, FilePath, null);
            }
            else
            {
                File.Move(temporary, FilePath);
            }
        }

        public static List<PointF> Read()
        {
            var dots = new List<PointF>();
            try
            {
                foreach (var line in File.ReadAllLines(FilePath))
                {
                    var parts = line.Split(' ');
                    dots.Add(new PointF(float.Parse(parts[0], CultureInfo.InvariantCulture), float.Parse(parts[1], CultureInfo.InvariantCulture)));
                }
            }
            catch (IOException)
            {
            }
            return dots;
        }
    }
}
