using System;
using System.Collections.Generic;
using System.Linq;

namespace norveRio
{
    /// <summary>
    /// 같은 서비스를 하는 도메인 목록. 마지막으로 응답한 도메인부터 차례로 시도한다.
    /// </summary>
    public class wDomainSet
    {
        readonly object _lock = new object();
        readonly string[] _domains;
        int _first;

        /// <param name="isShuffle">true 면 처음 시작할 도메인을 무작위로 골라 부하를 나눈다</param>
        public wDomainSet(bool isShuffle, IEnumerable<string> domains)
        {
            _domains = domains.Where(i => !string.IsNullOrWhiteSpace(i)).ToArray();
            _first = isShuffle && _domains.Length > 0 ? Random.Shared.Next(_domains.Length) : 0;
        }

        public IReadOnlyList<string> domains => _domains;

        /// <summary>
        /// 시도할 순서
        /// </summary>
        public List<string> getOrder()
        {
            lock (_lock)
            {
                List<string> order = new List<string>(_domains.Length);

                for (int i = 0; i < _domains.Length; i++)
                    order.Add(_domains[(_first + i) % _domains.Length]);

                return order;
            }
        }

        /// <summary>
        /// 응답한 도메인을 다음 시도의 처음으로
        /// </summary>
        public void setSucceeded(string domain)
        {
            lock (_lock)
            {
                int index = Array.IndexOf(_domains, domain);

                if (index >= 0)
                    _first = index;
            }
        }
    }
}
