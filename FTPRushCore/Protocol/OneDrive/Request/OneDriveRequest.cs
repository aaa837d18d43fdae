/*
 * Link kind and special-folder choices for OneDrive requests.
 */
namespace FTPRushCore.Protocol.OneDrive.Request
{
    public enum LinkKind
    {
        View,
        Edit
    }

    public enum SpecialFolder
    {
        None,
        RootFolder,
        Documents,
        Photos,
        CameraRoll,
        AppRoot,
        Music
    }
}
