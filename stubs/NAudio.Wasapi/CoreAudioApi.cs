// Stand-in for NAudio.Wasapi's NAudio.CoreAudioApi device enumeration: one render and one capture device.
using System.Runtime.InteropServices;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow
    {
        Render,
        Capture
    }

    public enum Role
    {
        Console,
        Multimedia
    }

    public class MMDevice
    {
        internal static readonly MMDevice Speakers = new MMDevice("{0.0.0.00000000}.{5a6d8e02-3b4c-4f7e-9d21-6c0b8a7e4f10}", "Speakers");
        internal static readonly MMDevice Microphone = new MMDevice("{0.0.1.00000000}.{8c1f4b7a-2e5d-4a93-b6f0-3d9e7c2a1b54}", "Microphone");

        MMDevice(string id, string friendlyName)
        {
            ID = id;
            FriendlyName = friendlyName;
        }

        public string ID { get; }
        public string FriendlyName { get; }
    }

    public class MMDeviceEnumerator
    {
        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            // The role is ignored, and each flow always gets the same fixed device, whereas NAudio
            // asks Windows for the current default endpoint of that flow and role.
            return dataFlow == DataFlow.Capture ? MMDevice.Microphone : MMDevice.Speakers;
        }

        /// <summary>
        /// An unknown id fails as IMMDeviceEnumerator::GetDevice does: E_NOTFOUND.
        /// </summary>
        public MMDevice GetDevice(string id)
        {
            if (id == MMDevice.Speakers.ID) return MMDevice.Speakers;
            if (id == MMDevice.Microphone.ID) return MMDevice.Microphone;
            throw new COMException("Element not found. (0x80070490)", unchecked((int)0x80070490));
        }
    }
}
