/*
 * Keeps one chat window per account id in a static dictionary with ordinal keys. open reuses a
 * loaded window, restoring it if minimized and activating it, or else creates, registers and shows
 * a new one. forget removes an entry only while it still maps to the given window, so a stale
 * window closing cannot drop its replacement. closeAll closes every loaded window and empties the
 * map.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelvoVex.Windows.Message
{
    /// <summary>
    /// 회원별 직원 쪽걸 창의 출입구.
    /// 같은 회원이면 이미 연 창만 올리고, 아니면 새 창을 연다.
    /// </summary>
    public static class MessageChatRegistry
    {
        static readonly Dictionary<string, MessageChatWindow> _byAccountId
            = new Dictionary<string, MessageChatWindow>(StringComparer.Ordinal);

        public static void open(string accountId)
        {
            // A null or empty id opens nothing.
            if (string.IsNullOrEmpty(accountId)) return;

            // An entry whose window is no longer loaded fails this test, so it is replaced by a
            // new window under the same key.
            if (_byAccountId.TryGetValue(accountId, out var window) && window.IsLoaded)
            {
                if (window.WindowState == System.Windows.WindowState.Minimized)
                    window.WindowState = System.Windows.WindowState.Normal;
                window.Activate();
                return;
            }

            var chat = new MessageChatWindow(accountId);
            _byAccountId[accountId] = chat;
            chat.Show();
        }

        public static void forget(string accountId, MessageChatWindow window)
        {
            if (string.IsNullOrEmpty(accountId)) return;
            if (_byAccountId.TryGetValue(accountId, out var current) && ReferenceEquals(current, window))
                _byAccountId.Remove(accountId);
        }

        public static void closeAll()
        {
            // The values are copied with ToList so the loop is unaffected if closing a window
            // changes the dictionary.
            foreach (var window in _byAccountId.Values.ToList())
                if (window.IsLoaded) window.Close();
            _byAccountId.Clear();
        }
    }
}
