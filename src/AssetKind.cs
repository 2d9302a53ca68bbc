/*
 * Lists the six resource kinds as one enum.
 */
namespace TorriFen
{
    enum AssetKind
    {
        /// <summary>
        /// Value zero, so an unassigned AssetKind defaults to Bypass.
        /// </summary>
        Bypass,
        Page,
        Art,
        Hashed,
        Versioned,
        ServiceWorker
    }
}
