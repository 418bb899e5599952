/*
 * Keeps the favourite visualization type names in memory and mirrors them to a text file in the
 * local folder. InitAsync must run first to fill the set; until then every check answers false.
 * Each toggle rewrites the whole file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;

namespace Obdera.Models
{
    /// <summary>
    /// Favourite visualizations by type name, kept one a line in a file in the app's local folder.
    /// </summary>
    public class Favorites
    {
        private const string FileName = "favorites.txt";
        private static Favorites current;

        private HashSet<string> names = new HashSet<string>();

        public static Favorites Current
        {
            get { return current ?? (current = new Favorites()); }
        }

        public async Task InitAsync()
        {
            var folder = ApplicationData.Current.LocalFolder;
            var file = await folder.CreateFileAsync(FileName, CreationCollisionOption.OpenIfExists);
            var lines = await FileIO.ReadLinesAsync(file);
            // Empty lines are dropped, and repeated names collapse into one entry.
            names = new HashSet<string>(lines.Where(line => line.Length > 0));
        }

        /// <summary>
        /// False while the list is still loading.
        /// </summary>
        public bool IsFavorite(string typeName)
        {
            return names.Contains(typeName);
        }

        public async Task ToggleFavorite(string typeName)
        {
            // Works on a copy so the shared set changes only after the file is written; a failed
            // write leaves it as it was.
            var changed = new HashSet<string>(names);
            if (!changed.Remove(typeName))
            {
                changed.Add(typeName);
            }

            var folder = ApplicationData.Current.LocalFolder;
            var file = await folder.CreateFileAsync(FileName, CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteLinesAsync(file, changed);
            names = changed;
        }
    }
}
