namespace Obdera.Services.Interfaces
{
    /// <summary>
    /// A stream of captured audio that can be started and stopped.
    /// </summary>
    public interface IAudioCaptureStream
    {
        void Start();
        void Stop();
    }
}
