using System;

namespace BelneLia.Hydraulics.SSNetworkSolver
{
    /// <summary>
    /// Constants shared by the steady-state network solver.
    /// </summary>
    internal static class SSConstants
    {
        /// <summary>
        /// The "no value" sentinel, as RealValue.FEMPTY.
        /// </summary>
        internal const double M_EMPTY = -32767.0;
    }
}
