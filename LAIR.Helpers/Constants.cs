namespace LAIR.Helpers;

public static class Constants
{
    /// <summary>
    /// The update server. The setting LAIR_UPDATE_URL points it at another server.
    /// </summary>
    public static string APP_URL => (Environment.GetEnvironmentVariable("LAIR_UPDATE_URL") ?? "https://updates.lair.invalid").TrimEnd('/');
    public static string APP_URL_SW_VERSIONS => APP_URL + "/software/versions.json";
    public static string APP_URL_WINDOWS => APP_URL + "/software/windows";
    public static string APP_URL_MAC => APP_URL + "/software/mac";
    public static string APP_URL_FIRMWARE_VERSIONS => APP_URL + "/firmware/versions.json";
    public static string APP_URL_FIRMWARE => APP_URL + "/firmware";
    public static string APP_URL_IR_VERSIONS => APP_URL + "/ir/versions.json";
    public static string APP_URL_IR => APP_URL + "/ir";

    public static string FILE_LOCATION_ROOT => GetFolder(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "LAIR");
    public static string FILE_LOCATION_CONFIG => Path.Combine(FILE_LOCATION_ROOT, "config.json");
    public static string FILE_LOCATION_SYSTEM_TEMP => GetFolder(FILE_LOCATION_ROOT, "Temp");
    public static string FILE_LOCATION_SYSTEM_FIRMWARE => GetFolder(FILE_LOCATION_ROOT, "Firmware");
    public static string FILE_LOCATION_SYSTEM_IR => GetFolder(FILE_LOCATION_ROOT, "IR", "System");
    public static string FILE_LOCATION_USER_IR => GetFolder(FILE_LOCATION_ROOT, "IR", "User");

    private static string GetFolder(params string[] parts) => Directory.CreateDirectory(Path.Combine(parts)).FullName;
}
