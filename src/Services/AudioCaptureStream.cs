using System;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Obdera.CoreAudio.Common;
using Obdera.Services.Interfaces;
using WaveFormat = Obdera.CoreAudio.Common.WaveFormat;

namespace Obdera.Services
{
    /// <summary>
    /// Captures the microphone, or the loopback of an output device, through WASAPI.
    /// </summary>
    public class AudioCaptureStream : IAudioCaptureStream
    {
        private readonly bool isLocal;
        private readonly Action<WaveFormat> onStreamActivated;
        private readonly Action<AudioBufferCapturedEventArgs> onBufferCaptured;
        private readonly Action onInvalidDevice;
        private readonly string deviceId;
        private WasapiCapture capture;

        /// <summary>
        /// isLocal: the loopback of the output device deviceId ("" or null for the default one), else the microphone.
        /// </summary>
        public AudioCaptureStream(bool isLocal, Action<WaveFormat> onStreamActivated, Action<AudioBufferCapturedEventArgs> onBufferCaptured, Action onInvalidDevice, string deviceId)
        {
            this.isLocal = isLocal;
            this.onStreamActivated = onStreamActivated;
            this.onBufferCaptured = onBufferCaptured;
            this.onInvalidDevice = onInvalidDevice;
            this.deviceId = deviceId;
        }

        /// <summary>
        /// Opens the device and starts capturing; a device that cannot be opened is reported through
        /// onInvalidDevice from another thread, as a lost one is.
        /// </summary>
        public void Start()
        {
            try
            {
                if (!isLocal)
                    capture = new WasapiCapture();
                else if (string.IsNullOrEmpty(deviceId))
                    capture = new WasapiLoopbackCapture();
                else
                    capture = new WasapiLoopbackCapture(new MMDeviceEnumerator().GetDevice(deviceId));
                capture.DataAvailable += Capture_DataAvailable;
                capture.RecordingStopped += Capture_RecordingStopped;
                capture.StartRecording();
                var format = capture.WaveFormat;
                onStreamActivated(new WaveFormat
                {
                    BitsPerSample = (short)format.BitsPerSample,
                    Channels = (short)format.Channels,
                    SampleRate = format.SampleRate
                });
            }
            catch (Exception)
            {
                Stop();
                Task.Run(onInvalidDevice);
            }
        }

        public void Stop()
        {
            var stopping = capture;
            capture = null;
            if (stopping == null)
                return;
            // Unhooked first, so no buffer follows Stop and a stop is not taken for a lost device.
            stopping.DataAvailable -= Capture_DataAvailable;
            stopping.RecordingStopped -= Capture_RecordingStopped;
            stopping.Dispose();
        }

        private void Capture_DataAvailable(object sender, WaveInEventArgs e)
        {
            // The device reuses its buffer, so the queued one is a copy.
            var buffer = new byte[e.BytesRecorded];
            Array.Copy(e.Buffer, buffer, e.BytesRecorded);
            onBufferCaptured(new AudioBufferCapturedEventArgs(buffer, e.BytesRecorded));
        }

        private void Capture_RecordingStopped(object sender, StoppedEventArgs e)
        {
            if (e.Exception != null)
                onInvalidDevice();
        }
    }
}
