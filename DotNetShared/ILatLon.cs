namespace ZenriVel.DotNetShared;

/// <summary>
/// A place on earth in decimal degrees (north and east positive); either part may be unknown.
/// </summary>
public interface ILatLon
{
    decimal? Latitude { get; }
    decimal? Longitude { get; }
}

/// <summary>
/// A fixed location, as the settings give it.
/// </summary>
public sealed record LatLon(decimal? Latitude, decimal? Longitude) : ILatLon;
