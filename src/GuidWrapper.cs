using System;

namespace ZapyaService
{
    static class GuidWrapper
    {
        /// <summary>
        /// A null or malformed id throws.
        /// </summary>
        public static Guid Parse(string id)
        {
            return new Guid(id);
        }
    }
}
