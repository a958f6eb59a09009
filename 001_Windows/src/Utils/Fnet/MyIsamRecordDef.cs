/*
 * Groups a type, length, null bit and null position as plain fields.
 */
namespace BelvoVex.Utils.Fnet
{
    sealed class MyIsamRecordDef
    {
        public int type, length, nullBit, nullPos;
    }
}
