/*
 * Holds the kaleidoscope's mirror count, which defaults to 8. The constructor starts from that
 * default and then reads the stored value from local settings, while the setter and ResetDefaults
 * write every change back.
 */
using Obdera.Common;
using Obdera.Common.Extensions;
using Windows.Storage;
namespace Obdera.Models.Visualizations
{
    /// <summary>
    /// Params for Kaleidoscope visualizaton
    /// </summary>
    public class KaleidoscopeParams : BindableBase, IParams
    {
        private int mirrorCount;
        public void ResetDefaults()
        {
            MirrorCount = 8;
        }

        public int MirrorCount
        {
            get { return mirrorCount; }
            set
            {
                SetProperty(ref mirrorCount, value);
                ApplicationData.Current.LocalSettings.Values["kaleidoscope.mirrorCount"] = value;
            }
        }

        public KaleidoscopeParams()
        {
            this.mirrorCount = 8;



            var settings = ApplicationData.Current.LocalSettings.Values;
            settings.TryGetInt32("kaleidoscope.mirrorCount", ref mirrorCount);
        }
    }
}
