/*
 * Holds one column's definition as read from a table-definition file. FrmReader fills index, name,
 * type, lengths and flags, but leaves storageLength, nullBit and nullPos at zero.
 */
using BelvoVex.Utils.Fnet;

namespace BelvoVex.Utils.Fnet
{
    public sealed class FnetColumn
    {
        public int index;
        public int type;
        public int declaredLength;
        public int decimals;
        public bool isUnsigned;
        public bool isNullable;
        public int recordOffset;
        public int storageLength;
        public int nullBit;
        public int nullPos;
        public string name = "";
        public int getPrecision()
        {
            return declaredLength - (decimals > 0 ? 1 : 0) - (!isUnsigned ? 1 : 0);
        }
    }
}
