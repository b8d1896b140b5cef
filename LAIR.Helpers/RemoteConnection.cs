/*
 * Downloads pages and files through one shared HttpClient; both methods throw on a non-success
 * HTTP status before reading the body.
 */
namespace LAIR.Helpers;

public static class RemoteConnection
{
    /// <summary>
    /// The 30-second limit applies to each request from either method.
    /// </summary>
    private static readonly HttpClient _client = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static async Task<string> GetHttpPage(string url)
    {
        using var response = await _client.GetAsync(url);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    public static async Task GetFileFromUrl(string url, string localPath)
    {
        using var response = await _client.GetAsync(url);
        response.EnsureSuccessStatusCode();
        // The full path is resolved first so that a bare file name still yields a parent folder to
        // create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(localPath))!);
        // File.Create overwrites any existing file at this path.
        await using var file = File.Create(localPath);
        await response.Content.CopyToAsync(file);
    }
}
