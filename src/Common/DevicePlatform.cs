namespace Obdera.Common
{
    /// <summary>
    /// Device family the app runs on.
    /// </summary>
    public enum DevicePlatform
    {
        Phone,
        Desktop,
        Xbox
    }
}
