/*
 * Names the numeric column type codes that FrmReader stores in FnetColumn.type. The codes have
 * gaps, and the string, decimal and blob codes sit near 255.
 */
using System;

namespace BelvoVex.Utils.Fnet
{
    public static class MySqlType
    {
        public const int Decimal = 0;
        public const int Tiny = 1;
        public const int Short = 2;
        public const int Long = 3;
        public const int Float = 4;
        public const int Double = 5;
        public const int Timestamp = 7;
        public const int LongLong = 8;
        public const int Int24 = 9;
        public const int Date = 10;
        public const int Time = 11;
        public const int DateTime = 12;
        public const int Year = 13;
        public const int NewDate = 14;
        public const int Timestamp2 = 17;
        public const int DateTime2 = 18;
        public const int Time2 = 19;
        public const int Varchar = 15;
        public const int NewDecimal = 246;
        public const int TinyBlob = 249;
        public const int MediumBlob = 250;
        public const int LongBlob = 251;
        public const int Blob = 252;
        public const int VarString = 253;
        public const int String = 254;

        /// <summary>
        /// Only the four blob codes count as blobs. Varchar, VarString and String return false.
        /// </summary>
        public static bool isBlob(int type)
        {
            return (type == Blob || type == TinyBlob || type == MediumBlob || type == LongBlob);
        }
    }
}
