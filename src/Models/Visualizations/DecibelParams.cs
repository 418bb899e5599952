/*
 * Holds the decibel visualization's multi-channel flag and channel count, stored in local settings
 * under db.multi and db.chCount. The constructor starts from false and 0 and lets the TryGet
 * helpers overwrite the fields from storage. Each setter writes storage after SetProperty every
 * time, and ResetDefaults writes the defaults back through those setters.
 */
using Windows.Storage;
using Obdera.Common;
using Obdera.Common.Extensions;

namespace Obdera.Models.Visualizations
{
    public class DecibelParams : BindableBase, IParams
    {
        private bool isMultiChannel;
        private int channelCount;

        public bool IsMultiChannel
        {
            get { return isMultiChannel; }
            set { 
                SetProperty(ref isMultiChannel, value);
                ApplicationData.Current.LocalSettings.Values["db.multi"] = value;
            }
        }

        public int ChannelCount
        {
            get { return channelCount; }
            set { 
                SetProperty(ref channelCount, value);
                ApplicationData.Current.LocalSettings.Values["db.chCount"] = value;
            }
        }

        public DecibelParams()
        {
            isMultiChannel = false;
            channelCount = 0;

            var settings = ApplicationData.Current.LocalSettings.Values;
            settings.TryGetBool("db.multi", ref isMultiChannel);
            settings.TryGetInt32("db.chCount", ref channelCount);
        }

        public void ResetDefaults()
        {
            this.IsMultiChannel = false;
            this.ChannelCount = 0;
        }
    }
}
