/*
 * Token kinds with fixed numeric codes, Unknown being the zero default.
 */
using System;

namespace NXML
{
    public enum TokenType
    {
        Unknown  = 0,

        OpenLess  = 1,
        CloseGreater = 2,
        Slash     = 3,
        Equal     = 4,
        String    = 5,
        EOF       = 6,
    }
}
