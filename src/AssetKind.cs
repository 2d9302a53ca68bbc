/*
 * Lists the six resource kinds as one enum.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Windows.Forms;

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
