/*
 * The base address of the Drive upload endpoint that DirectDriveUploader asks for a resumable
 * upload session. It is read from the account settings (DriveUploadUrl), so it is empty until the
 * operator sets it there.
 */
namespace LandaLor.Services;

public static class DriveUploadEndpoint
{
    public static string Base => AccountSettings.Current.DriveUploadUrl;
}
