/*
 * Writes an exception's full text to standard error; a null exception gives an empty line.
 */
using System;

namespace Oblatix.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception)
        {
            Console.Error.WriteLine(exception?.ToString());
        }
    }
}
