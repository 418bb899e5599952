using System;
using System.Threading.Tasks;
using Obdera.CoreAudio.Common;
using Windows.UI.Xaml.Controls;

namespace Obdera.Models.Visualizations
{
    /// <summary>
    /// A visualization as the pages and lists see it.
    /// </summary>
    public interface IVisualization
    {
        Uri IconPath { get; }
        bool IsPremium { get; }
        /// <summary>
        /// Display name, also the key of its localized text.
        /// </summary>
        string Name { get; }
        /// <summary>
        /// Page of its parameters; null when it has none.
        /// </summary>
        Type ParamsPage { get; }
        bool IsFavorite { get; }
        SwapChainPanel SwapChainPanel { get; }
        Task ToggleFavorite();
        void Start(float width, float height);
        void Stop();
        void Pause();
        void Resume();
        void SizeChanged(float width, float height);
        void ProcessData(AudioBufferCapturedEventArgs capturedAudioBuffer, WaveFormat waveFormat);
    }
}
