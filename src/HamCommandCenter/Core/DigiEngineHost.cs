namespace HamCommandCenter.Core;

/// <summary>What the engine takes from the program that runs it; set by the module on start.</summary>
public static class DigiEngineHost
{
    /// <summary>The host's text for a key, with positional arguments.</summary>
    public static Func<string, object[], string>? Text { get; set; }
    public static Func<string>? DataRootPath { get; set; }
    public static string Version { get; set; } = "";

    /// <summary>Where the native libraries lie; "" = the default search.</summary>
    public static string NativeDir { get; set; } = "";

    public static string DataRoot()
    {
        var root = DataRootPath?.Invoke();
        return string.IsNullOrWhiteSpace(root)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HamCommandCenter")
            : root;
    }

    /// <summary>The light early-decode profile, for a machine of two cores or fewer.</summary>
    public static bool Lean() => Environment.ProcessorCount <= 2;

    /// <summary>Latitude and longitude of the grid square's centre, and the grid; nothing without one.</summary>
    public static (double? Lat, double? Lon, string Grid) Locate(string call, string grid)
    {
        var g = (grid ?? "").Trim().ToUpperInvariant();
        if (!Ft8Console.LooksGrid(g)) return (null, null, "");
        g = g[..4];
        double lon = (g[0] - 'A') * 20 - 180 + (g[2] - '0') * 2 + 1;
        double lat = (g[1] - 'A') * 10 - 90 + (g[3] - '0') + 0.5;
        return (lat, lon, g);
    }
}

/// <summary>The engine's texts.</summary>
public static class DigiText
{
    /// <summary>The host's text for the key, else the key itself.</summary>
    public static string T(string key) => DigiEngineHost.Text?.Invoke(key, []) ?? key;
}
