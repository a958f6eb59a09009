using System.Collections.Generic;
using System.Threading;

namespace BelvoVex.Utils
{
    /// <summary>
    /// Holds the seat map coordinates of every client as one snapshot, replaced as a whole.
    /// </summary>
    public static class SeatMapSnapshot
    {
        #region Type

        /// <summary>
        /// Client coordinates by ID.
        /// </summary>
        /// <param name="x">Coordinate X.</param>
        /// <param name="y">Coordinate Y.</param>
        /// <param name="scale">Scale at which the coordinates were taken. 0 means unknown.</param>
        /// <param name="z">Stacking order on the map.</param>
        public readonly record struct Place(int x, int y, int scale, int z);

        #endregion

        #region Method

        /// <summary>
        /// Replaces the whole snapshot atomically.
        /// </summary>
        public static void set(IReadOnlyDictionary<string, Place> places)
            => Volatile.Write(ref _places, places);

        /// <summary>
        /// Looks up a client's coordinates. False when not loaded or no ID.
        /// </summary>
        public static bool tryGet(string clientId, out Place place)
        {
            // The out value must be set before the empty-ID short-circuit, because TryGetValue is
            // then skipped and the out parameter would otherwise go unassigned.
            place = default;
            return !string.IsNullOrEmpty(clientId)
                && Volatile.Read(ref _places).TryGetValue(clientId, out place);
        }

        #endregion


        #region Field

        /// <summary>
        /// Starts as an empty dictionary rather than null, so tryGet before the first set returns
        /// false instead of throwing. Readers hold no lock, so a dictionary handed to set should
        /// not be changed afterwards.
        /// </summary>
        private static IReadOnlyDictionary<string, Place> _places = new Dictionary<string, Place>();

        #endregion
    }
}
