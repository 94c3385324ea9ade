// Stand-in for R2API's SoundAPI: keeps the sound banks handed in for the (silent) sound engine.
using System.Collections.Generic;

namespace R2API
{
    public static partial class SoundAPI
    {
        public static partial class SoundBanks
        {
            internal static readonly List<byte[]> banks = new List<byte[]>();

            public static void Add(byte[] bank)
            {
                banks.Add(bank);
            }
        }
    }
}
