/*
 * Keeps one fixed set of visualization instances used as prototypes and as the source of their
 * names and flags. The public lists are sorted by each name's resource string, and the favorite
 * lists are filtered by premium ownership. GetNextVisualization picks the next or a random entry
 * from the allowed list and returns a fresh instance of its type rather than the shared one.
 */
using Obdera.Common;
using Obdera.Models.Visualizations;
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Foundation.Collections;

namespace Obdera.Models
{
    public static class VisualizationList
    {
        /// <summary>
        /// These instances live for the whole process and are handed out by GetList, so callers of
        /// GetList see the same objects.
        /// </summary>
        private static readonly IList<IVisualization> visualizations = new List<IVisualization>
        {
            new WaveVisualization(),
            new ConfettiVisualization(),
            new DecibelVisualization(),
            new BarsVisualization(),
            new BurningCloudsVisualization(),
            new PlasmaVisualization(),
            new TriangularVisualization(),
            new Bars3DVisualization(),
            new NeonVisualization(),
            new StringsVisualization(),
            new SwirlVisualization(),
            new KaleidoscopeVisualization(),
            new TubeVisualization(),
            new FirefliesVisualization(),
            new SnowflakesVisualization(),
            new LasersVisualization(),
            new RoseVisualization(),
            new HexVisualization(),
            new EclipseVisualization(),
            new TomogramVisualization(),
            new BlobVisualization(),
            new ClockVisualization(),
            new BrokenLineVisualization(),
            new TeslaVisualization(),
            new CubeVisualization(),
            new TunnelVisualization(),
            new PillarsVisualization(),
            new BubblesVisualization(),
            new SparklesVisualization(),
            new NightVisualization(),
            new OrbitsVisualization(),
            new ShuffleVisualization(),
            new StarsVisualization(),
            new PanelVisualization(),
            new OilVisualization(),
            new NebulaVisualization(),
            new LayersVisualization(),
            new ColorOrganVisualization(),
            new HeightmapVisualization(),
            new RippleVisualization(),
        };

        /// <summary>
        /// Sorting uses the resource string for each Name, so the order follows the current
        /// language; each call builds a new list.
        /// </summary>
        public static List<IVisualization> GetList()
        {
            return
                visualizations
                .OrderBy(x => x.Name.GetResourceStringOrDefault())
                .ToList();
        }

        public static List<IVisualization> GetList(bool isFavorite)
        {
            if (isFavorite)
            {
                // Without premium, the favorites list leaves out premium visualizations.
                if (!InAppProducts.Current.Premium)
                {
                    return
                        visualizations
                        .Where(x => x.IsFavorite && !x.IsPremium)
                        .OrderBy(x => x.Name.GetResourceStringOrDefault())
                        .ToList();
                }

                return
                    visualizations
                    .Where(x => x.IsFavorite)
                    .OrderBy(x => x.Name.GetResourceStringOrDefault())
                    .ToList();
            }

            // When isFavorite is false, every visualization is returned, premium ones included.
            return GetList();
        }

        public static IVisualization GetNextVisualization(string exceptTypeName, bool isRandom, bool isFavorite)
        {
            var list = GetListForPeriodicChange(isFavorite);
            var index = 0;
            // With only one allowed visualization the index stays 0, so that one is returned even
            // if it matches exceptTypeName.
            if (list.Count > 1)
            {
                if (isRandom)
                {
                    // Random mode removes the current type first, so the pick always differs from
                    // it; with 5 entries and the current one among them, Next(0, 4) picks from the
                    // remaining 4.
                    list = list.Where(x => x.GetType().ToString() != exceptTypeName).ToList();
                    index = Utilities.Random.Next(0, list.Count);
                }
                else
                {
                    // FindIndex gives -1 when the current type is absent, so the result starts at
                    // index 0; for 5 entries with the current one at index 4, index becomes 5 and
                    // wraps to 0.
                    index = list.FindIndex(x => x.GetType().ToString() == exceptTypeName) + 1;
                    if (index >= list.Count)
                    {
                        index = 0;
                    }
                }
            }

            // A new instance is created from the chosen type through its parameterless
            // constructor, so the shared prototype is never handed out.
            return (IVisualization)Activator.CreateInstance(list[index].GetType());
        }

        /// <summary>
        /// Builds the list used for automatic switching: premium entries are removed unless premium
        /// is owned, and favorites narrow the list only when at least one remains, otherwise all
        /// allowed entries are kept.
        /// </summary>
        private static List<IVisualization> GetListForPeriodicChange(bool isFavorite)
        {
            var list = GetList();
            if (!InAppProducts.Current.Premium)
            {
                list = list.Where(x => !x.IsPremium).ToList();
            }

            if (isFavorite)
            {
                var favoriteList = list.Where(x => x.IsFavorite).ToList();
                if (favoriteList.Count > 0)
                {
                    list = favoriteList;
                }
            }

            return list;
        }
    }
}
