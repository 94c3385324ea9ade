// Stand-in for R2API's LanguageAPI: adds language tokens to the host's token table.
using RoR2.ContentManagement;

namespace R2API
{
    public static partial class LanguageAPI
    {
        public static void Add(string key, string value)
        {
            HostContent.languageTokens[key] = value;
        }
    }
}
