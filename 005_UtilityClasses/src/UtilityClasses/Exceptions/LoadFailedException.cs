using System;

namespace UtilityClasses.Exceptions
{
    /// <summary>
    /// A results file could not be loaded.
    /// </summary>
    public class LoadFailedException : Exception
    {
        public LoadFailedException(string message) : base(message)
        {
        }
    }
}
