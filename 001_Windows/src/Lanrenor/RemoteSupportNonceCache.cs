/*
 * Remembers each nonce it has seen and rejects repeats, dropping old entries only once the cache
 * has grown past 256.
 */
using System.Collections.Generic;
using System.Linq;


namespace Lanrenor
{
    // 지원 요청의 nonce 중복 방지 캐시
    public sealed class RemoteSupportNonceCache
    {
        private readonly Dictionary<string, long> _seen = new();
        private readonly object _lock = new();

        public bool tryAdd(string nonce, long expiresAtMs, long nowMs)
        {
            lock (_lock)
            {
                // Pruning runs only above 256 entries, so below that even expired nonces still
                // count as duplicates.
                if (_seen.Count > 256)
                {
                    foreach (string f in _seen.Where(i => i.Value < nowMs).Select(i => i.Key).ToList())
                        _seen.Remove(f);
                }
                if (_seen.ContainsKey(nonce)) return false;
                // The stored deadline is one minute past expiry. An expiry of 1,000,000 ms is kept
                // until nowMs passes 1,060,000.
                _seen[nonce] = expiresAtMs + 60000;
                return true;
            }
        }
    }
}
