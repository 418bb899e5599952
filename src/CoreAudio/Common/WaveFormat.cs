namespace Obdera.CoreAudio.Common
{
    /// <summary>
    /// Format of a captured audio stream, as the visualizations read it.
    /// </summary>
    public class WaveFormat
    {
        public short BitsPerSample { get; set; }
        public short Channels { get; set; }
        public int SampleRate { get; set; }
    }
}
