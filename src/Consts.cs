using System;

namespace ODX.Core
{
    public static class Consts
    {
        /// <summary>
        /// Marker denoting places in Select filter that should be substituted with parameter values
        /// </summary>
        [Obsolete("Please, use question mark instead")]
        public const string ParameterMarker = "<<<?>>>"; 
    }
}
