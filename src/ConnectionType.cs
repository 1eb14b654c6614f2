/*
 * Serializable protocol choice; explicit numbers keep stored values unchanged if members are
 * reordered.
 */
using System;

namespace CyteTia
{
    [Serializable]
    public enum ConnectionType
    {
        http = 0,
        ftp = 1,
    }
}
