/*
 * Supported UAF version strings; the array holds only "1.1".
 */
using System;

namespace CymeDor.FIDO.UAF
{
    public static class SupportedVersion
    {
        public static string[] Version { get; } = new string[]{ "1.1" };
    }
}
