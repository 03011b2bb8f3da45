namespace Pulse.Core;

public static class Fmt
{
    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB"];

    /// <summary>A size as "number unit" with one space, 1024-based: "512 B", "1.5 KB", "230 MB".</summary>
    public static string Size(long bytes)
    {
        double value = bytes;
        int unit = 0;
        while (Math.Abs(value) >= 1024 && unit < Units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        string number = unit == 0 || Math.Abs(value) >= 100 ? value.ToString("0") : value.ToString("0.#");
        return number + " " + L.T(Units[unit]);
    }
}
