// Stand-in for the maker's BxLibCore library, which cannot be had: written from the broker's
// calls only. The maker's decoder for "*ENC*" passwords hides a string from a reader, so no
// working decoder is written here: Decode always refuses.
using System;

namespace BxLibCore
{
    public static class TXStringEncoder
    {
        /// <summary>
        /// Always throws NotSupportedException: the stand-in cannot decode. The broker's
        /// ModuleManager.CheckPassword catches it and refuses the password.
        /// </summary>
        public static string Decode(string encoded)
        {
            throw new NotSupportedException("The stand-in BxLibCore cannot decode *ENC* strings; store the password in plain text.");
        }
    }
}
