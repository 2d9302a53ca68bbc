/*
 * Holds public mutable counters with no locking and formats most of them into one summary line.
 */
namespace TorriFen {

    internal sealed class HostStats {
        public int PagesLocal;
        public int PagesNetwork;
        public int PagesSaved;
        public int ServiceWorkerBlocked;
        public int LocalHits;
        public int NetworkMisses;
        public int Saved;
        public int SaveRejected;
        public int WholeDownloads;
        public long LocalBytes;

        /// <summary>
        /// Fixed six slots per array; readonly fixes the array reference, not its elements.
        /// </summary>
        public readonly int[] HitsByKind = new int[6];
        public readonly int[] MissesByKind = new int[6];

        public string Summary() {
            // Integer division truncates, so 1500 bytes shows as 1 KB and anything under 1024
            // bytes shows as 0.
            long localKb = LocalBytes / 1024L;
            return $"pages local={PagesLocal} network={PagesNetwork} saved={PagesSaved}"
                 + $"; files local={LocalHits} ({localKb} KB) network={NetworkMisses} saved={Saved} rejected={SaveRejected}"
                 + $"; sw blocked={ServiceWorkerBlocked}";
        }
    }
}
