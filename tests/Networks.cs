using System;
using BelneLia.Hydraulics.Framework;
using BelneLia.Hydraulics.PropertyUtilities;
using BelneLia.Hydraulics.SSNetworkSolver;

namespace SSNetworkSolver.Tests
{
    /// <summary>Networks built as the host builds them, and the hand calculations to check them by.</summary>
    internal static class Networks
    {
        internal const double Cp = 2220.0;
        internal const double MethaneMW = 16.043;
        internal const double Atmospheric = 101325.0;

        internal static IdealGasPropertyPackage Methane()
        {
            return new IdealGasPropertyPackage(Cp, new Compound("Methane", MethaneMW));
        }

        /// <summary>The solver as the host sets it up: network, property package, then the unit-op models.</summary>
        internal static BelneLia.Hydraulics.SSNetworkSolver.SSNetworkSolver Solver(Network network, IdealGasPropertyPackage thermo)
        {
            var solver = new BelneLia.Hydraulics.SSNetworkSolver.SSNetworkSolver { Network = network, Thermo = thermo };
            solver.SetSolverUnitOpLocally("SSNetworkSolver");
            return solver;
        }

        internal static IPhase Phase(UnitOp op, int port)
        {
            return op.PortCollection.Item(port).FlowStream.GetPhaseByID(0);
        }

        internal static double Pressure(UnitOp op, int port)
        {
            return Phase(op, port).Pressure.Value;
        }

        internal static double Flow(UnitOp op, int port)
        {
            return op.PortCollection.Item(port).FlowStream.MassFlowrate.Value;
        }

        /// <summary>Upstream pressure of an isothermal ideal-gas line: p_u^2 = p_d^2 + K G^2 R T / M.</summary>
        internal static double UpstreamPressure(double downstream, double k, double diameter, double flow, double temperature)
        {
            double g = flow / (Math.PI * diameter * diameter / 4.0);
            return Math.Sqrt(downstream * downstream + k * g * g * IdealGasPropertyPackage.R * temperature / MethaneMW);
        }
    }
}
