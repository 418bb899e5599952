namespace Obdera.Models
{
    /// <summary>
    /// Where the visualizations get their sound from.
    /// </summary>
    public enum SoundSource
    {
        Microphone,
        System,
        Player
    }
}
