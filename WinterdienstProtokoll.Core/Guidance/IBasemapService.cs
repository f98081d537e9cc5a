namespace WinterdienstProtokoll.Core.Guidance;

/// Liefert die Karte für einen Kartenausschnitt.
public interface IBasemapService
{
    /// <returns>Bilddaten des Kartenausschnitts, oder <c>null</c>, wenn keiner zu haben ist.</returns>
    Task<byte[]?> GetMapAsync(MapExtent extent, int widthPx, int heightPx,
        CancellationToken cancellationToken = default);
}
