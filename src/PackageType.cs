/*
 * Serializable package kind; explicit numbers keep stored values unchanged if members move.
 */
using System;

namespace CyteTia
{
    [Serializable]
    public enum PackageType
    {
        runtime = 0,
        msi = 1,
    }
}
