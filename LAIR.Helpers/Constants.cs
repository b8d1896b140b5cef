/*
 * Supplies the update-server URLs and the local storage paths the app uses. Every member is a
 * computed property, so each read builds its value again. The URLs take in the LAIR_UPDATE_URL
 * setting as it stands at that moment. The folder properties create their directories as a side
 * effect of being read.
 */
namespace LAIR.Helpers;

public static class Constants
{
    /// <summary>
    /// The update server. The setting LAIR_UPDATE_URL points it at another server.
    /// </summary>
    private static string AppUrl => (Environment.GetEnvironmentVariable("LAIR_UPDATE_URL") ?? "https://updates.lair.invalid").TrimEnd('/');
    public static string APP_URL_SW_VERSIONS => AppUrl + "/software/versions.json";
    public static string APP_URL_WINDOWS => AppUrl + "/software/windows";
    public static string APP_URL_MAC => AppUrl + "/software/mac";
    public static string APP_URL_FIRMWARE_VERSIONS => AppUrl + "/firmware/versions.json";
    public static string APP_URL_FIRMWARE => AppUrl + "/firmware";
    public static string APP_URL_IR_VERSIONS => AppUrl + "/ir/versions.json";
    public static string APP_URL_IR => AppUrl + "/ir";

    /// <summary>
    /// The Create option makes the application data folder if it is missing, so reading this
    /// creates both that folder and LAIR under it.
    /// </summary>
    private static string RootFolder => GetFolder(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "LAIR");
    /// <summary>
    /// Unlike the folder paths, this only builds the path and does not create config.json.
    /// </summary>
    public static string FILE_LOCATION_CONFIG => Path.Combine(RootFolder, "config.json");
    public static string FILE_LOCATION_SYSTEM_TEMP => GetFolder(RootFolder, "Temp");
    public static string FILE_LOCATION_SYSTEM_FIRMWARE => GetFolder(RootFolder, "Firmware");
    public static string FILE_LOCATION_SYSTEM_IR => GetFolder(RootFolder, "IR", "System");
    public static string FILE_LOCATION_USER_IR => GetFolder(RootFolder, "IR", "User");

    /// <summary>
    /// CreateDirectory also makes missing parent folders, so "IR/System" creates IR first; it does
    /// nothing when the folder already exists.
    /// </summary>
    private static string GetFolder(params string[] parts) => Directory.CreateDirectory(Path.Combine(parts)).FullName;
}
