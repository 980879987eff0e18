using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PCDeploymentGUI
{
    /// <summary>
    /// Fetches package index from Supabase with local fallback cache.
    /// </summary>
    public class PackageIndexService
    {
        private readonly string _supabaseUrl;
        private readonly string _supabaseKey;
        private readonly string _cacheFilePath;

        /// <summary>
        /// The client is shared by every instance, so the 15 second timeout applies to each
        /// request. A timeout throws, and GetPackagesAsync then answers from the cache.
        /// </summary>
        private static readonly HttpClient _httpClient = new()
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        public PackageIndexService(string supabaseUrl, string supabaseKey)
        {
            _supabaseUrl = supabaseUrl;
            _supabaseKey = supabaseKey;
            _cacheFilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PCDeploymentToolkit",
                "package_cache.json"
            );
        }

        /// <summary>
        /// Fetches packages from Supabase. Falls back to local cache on failure.
        /// </summary>
        /// <param name="platform">Platform to filter by.</param>
        public async Task<List<PackageInfo>> GetPackagesAsync(string platform = "pc")
        {
            try
            {
                // Try fetching from Supabase
                var packages = await FetchFromSupabaseAsync(platform);
                
                // An empty result counts as a failure. The old cache is kept and served instead of
                // being overwritten with nothing.
                if (packages.Count > 0)
                {
                    try
                    {
                        await CachePackagesAsync(packages);
                    }
                    catch
                    {
                        // An unwritable cache doesn't discard the fetched packages
                    }
                    return packages;
                }
            }
            catch
            {
                // Fall through to cache
            }

            // Fallback to local cache
            try
            {
                var cached = await LoadCachedPackagesAsync();
                if (cached.Count > 0)
                {
                    // The cache holds only rows fetched for the last platform asked for, since the
                    // fetch filters by platform. A cache written for "pc" therefore yields nothing
                    // for another platform.
                    return cached.Where(p => p.Platforms.Contains(platform)).ToList();
                }
            }
            catch
            {
                // Return empty list if everything fails
            }

            return new List<PackageInfo>();
        }

        private async Task<List<PackageInfo>> FetchFromSupabaseAsync(string platform)
        {
            // The server does the filtering here: only enabled rows whose platforms contain the
            // platform, ordered by sort_order. Callers rely on that order, and nothing re-sorts
            // the rows locally.
            var url = $"{_supabaseUrl}/rest/v1/packages?enabled=eq.true&platforms=cs.{{{platform}}}&order=sort_order.asc&select=*";
            
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Add("apikey", _supabaseKey);
            request.Headers.Add("Authorization", $"Bearer {_supabaseKey}");

            var response = await _httpClient.SendAsync(request);
            // A non-success status throws here. Together with network and JSON errors, it lands in
            // the caller's catch and falls back to the cache.
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync();
            // A JSON body of null gives an empty list rather than null. The caller then treats it
            // as a failed fetch.
            return JsonSerializer.Deserialize<List<PackageInfo>>(json) ?? new List<PackageInfo>();
        }

        private async Task CachePackagesAsync(List<PackageInfo> packages)
        {
            // The cache path is always built with a directory in the constructor, so this is never
            // null.
            var directory = Path.GetDirectoryName(_cacheFilePath)!;
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var json = JsonSerializer.Serialize(packages, new JsonSerializerOptions 
            { 
                WriteIndented = true 
            });
            await Task.Run(() => File.WriteAllText(_cacheFilePath, json));
        }

        private async Task<List<PackageInfo>> LoadCachedPackagesAsync()
        {
            // With no cache file there is nothing to fall back to. The caller returns an empty
            // list.
            if (!File.Exists(_cacheFilePath))
            {
                return new List<PackageInfo>();
            }

            var json = await Task.Run(() => File.ReadAllText(_cacheFilePath));
            return JsonSerializer.Deserialize<List<PackageInfo>>(json) ?? new List<PackageInfo>();
        }
    }

    /// <summary>
    /// Data model for package information from the Supabase packages table.
    /// </summary>
    public class PackageInfo
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";

        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("version")]
        public string? Version { get; set; }

        [JsonPropertyName("category")]
        public string Category { get; set; } = "";

        /// <summary>
        /// Rows whose JSON has no platforms keep this default. They match only "pc" when the cache
        /// is filtered.
        /// </summary>
        [JsonPropertyName("platforms")]
        public string[] Platforms { get; set; } = new[] { "pc" };

        [JsonPropertyName("install_method")]
        public string InstallMethod { get; set; } = "direct_download";

        [JsonPropertyName("winget_id")]
        public string? WingetId { get; set; }

        [JsonPropertyName("download_url")]
        public string? DownloadUrl { get; set; }

        [JsonPropertyName("install_args")]
        public string? InstallArgs { get; set; }

        [JsonPropertyName("detection_method")]
        public string DetectionMethod { get; set; } = "registry_name";

        [JsonPropertyName("detection_value")]
        public string? DetectionValue { get; set; }

        [JsonPropertyName("post_install_close_windows")]
        public string[]? PostInstallCloseWindows { get; set; }

        /// <summary>
        /// Applies when the row leaves the delay out.
        /// </summary>
        [JsonPropertyName("post_install_close_delay_ms")]
        public int PostInstallCloseDelayMs { get; set; } = 15000;

        [JsonPropertyName("pin_to_taskbar")]
        public bool PinToTaskbar { get; set; } = false;

        [JsonPropertyName("also_install_winget_id")]
        public string? AlsoInstallWingetId { get; set; }

        [JsonPropertyName("fallback_download_url")]
        public string? FallbackDownloadUrl { get; set; }

        [JsonPropertyName("fallback_install_args")]
        public string? FallbackInstallArgs { get; set; }

        [JsonPropertyName("launch_driver_watcher")]
        public bool LaunchDriverWatcher { get; set; } = false;

        [JsonPropertyName("enabled")]
        public bool Enabled { get; set; } = true;

        [JsonPropertyName("sort_order")]
        public int SortOrder { get; set; } = 0;

        /// <summary>
        /// Returns the display name including version if available.
        /// </summary>
        public string DisplayName => string.IsNullOrEmpty(Version) 
            ? Name 
            : $"{Name} {Version}";
    }
}
