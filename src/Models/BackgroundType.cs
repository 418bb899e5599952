namespace Obdera.Models
{
    /// <summary>
    /// A custom background is one picture or the pictures of a folder in turn.
    /// </summary>
    public enum BackgroundType
    {
        Picture,
        Folder
    }
}
