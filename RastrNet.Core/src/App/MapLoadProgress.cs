/*
 * Holds the callbacks a map load reports through, plus two cancellation sources: a token and an
 * optional flag that is polled.
 */
using System;
using System.Threading;

namespace App
{
    /// <summary>Обратные вызовы хода загрузки карты и признаки отмены.</summary>
    public sealed class MapLoadProgress
    {
        public Action Tick { get; set; }
        public Action<string> Status { get; set; }
        public Action<int, int> Percent { get; set; }
        public Action<int> LayerCount { get; set; }
        public Action<int, int, string, string> LayerStatus { get; set; }
        public Func<bool> IsCancelled { get; set; }
        public CancellationToken CancelToken { get; set; }

        public void ThrowIfCancelled()
        {
            CancelToken.ThrowIfCancellationRequested();
            // Either source aborts: the token is checked first, then the flag, and both raise
            // OperationCanceledException.
            if (IsCancelled != null && IsCancelled()) throw new OperationCanceledException();
        }
    }
}
