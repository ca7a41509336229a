/*
 * Declares an internal, COM-hidden callback type that receives a linear equation set.
 */
using BelneLia.Hydraulics.Framework;
using System.Runtime.InteropServices;
using BelneLia.Hydraulics.PropertyUtilities;

namespace BelneLia.Hydraulics.SSNetworkSolver
{
    [ComVisible(false)]
    internal delegate void BuildCallBackType(CLinearEquationSet les);
}
