// Stand-in for Windows.Devices.Enumeration: one audio output device, the same one the NAudio.Wasapi stand-in knows.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Devices.Enumeration
{
    public enum DeviceClass { AudioRender = 2 }

    public sealed class DeviceInformation
    {
        internal DeviceInformation(string id, string name) { Id = id; Name = name; }

        public string Id { get; }
        public string Name { get; }

        /// <summary>
        /// deviceClass is ignored: the same single output device comes back for any class asked
        /// for.
        /// </summary>
        public static IAsyncOperation<DeviceInformationCollection> FindAllAsync(DeviceClass deviceClass) =>
            Task.FromResult(new DeviceInformationCollection(new List<DeviceInformation>
            {
                new DeviceInformation("{0.0.0.00000000}.{5a6d8e02-3b4c-4f7e-9d21-6c0b8a7e4f10}", "Speakers"),
            })).AsAsyncOperation();
    }

    public sealed class DeviceInformationCollection : ReadOnlyCollection<DeviceInformation>
    {
        internal DeviceInformationCollection(IList<DeviceInformation> list) : base(list) { }
    }
}
