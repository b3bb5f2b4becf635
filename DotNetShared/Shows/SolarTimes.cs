namespace ZenriVel.DotNetShared.Shows;

/// <summary>
/// Sunrise and sunset by the NOAA general solar position equations (fractional year, equation of time,
/// declination; the sun's centre 0.833° below the horizon for refraction and its radius). Good to a
/// minute or two away from the poles.
/// </summary>
internal static class SolarTimes
{
    /// <summary>
    /// Sunrise and sunset on <paramref name="date"/> at the place, in local time; null when the sun
    /// does not rise or set that day (polar day or night).
    /// </summary>
    public static (DateTime Sunrise, DateTime Sunset)? On(DateOnly date, double latitude, double longitude)
    {
        var gamma = 2 * Math.PI / (DateTime.IsLeapYear(date.Year) ? 366 : 365) * (date.DayOfYear - 1);
        var eqTime = 229.18 * (0.000075 + 0.001868 * Math.Cos(gamma) - 0.032077 * Math.Sin(gamma)
                               - 0.014615 * Math.Cos(2 * gamma) - 0.040849 * Math.Sin(2 * gamma));
        var decl = 0.006918 - 0.399912 * Math.Cos(gamma) + 0.070257 * Math.Sin(gamma) - 0.006758 * Math.Cos(2 * gamma)
                   + 0.000907 * Math.Sin(2 * gamma) - 0.002697 * Math.Cos(3 * gamma) + 0.00148 * Math.Sin(3 * gamma);
        var lat = latitude * Math.PI / 180;
        var cosHa = Math.Cos(90.833 * Math.PI / 180) / (Math.Cos(lat) * Math.Cos(decl)) - Math.Tan(lat) * Math.Tan(decl);
        if (cosHa is < -1 or > 1)
        {
            return null;
        }

        var ha = Math.Acos(cosHa) * 180 / Math.PI;
        var midnightUtc = date.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
        DateTime Local(double minutes) => TimeZoneInfo.ConvertTimeFromUtc(midnightUtc.AddMinutes(minutes), TimeZoneInfo.Local);
        return (Local(720 - 4 * (longitude + ha) - eqTime), Local(720 - 4 * (longitude - ha) - eqTime));
    }
}
