using System;
using System.Linq;
using AHResources;
using BelneLia.Hydraulics.Data;
using BelneLia.Hydraulics.Framework;
using BelneLia.Hydraulics.PropertyUtilities;
using BelneLia.Hydraulics.SSNetworkSolver;

namespace SSNetworkSolver.Tests
{
    /// <summary>Networks built as the host builds them, and the hand calculations to check them by.</summary>
    internal static class Networks
    {
        /// <summary>
        /// These constants are shared by every network and by the hand formulas.
        /// </summary>
        internal const double Cp = 2220.0;
        internal const double MethaneMW = 16.043;
        internal const double Atmospheric = 101325.0;

        /// <summary>
        /// Each call returns a new package, so networks never share one.
        /// </summary>
        internal static IdealGasPropertyPackage Methane()
        {
            return new IdealGasPropertyPackage(Cp, new Compound("Methane", MethaneMW));
        }

        /// <summary>The solver as the host sets it up: network, property package, then the unit-op models.</summary>
        internal static BelneLia.Hydraulics.SSNetworkSolver.SSNetworkSolver Solver(Network network, IdealGasPropertyPackage thermo)
        {
            var solver = new BelneLia.Hydraulics.SSNetworkSolver.SSNetworkSolver { Network = network, Thermo = thermo };
            // The unit-op models are set only after Network and Thermo are assigned, in the order
            // the host uses.
            solver.SetSolverUnitOpLocally("SSNetworkSolver");
            return solver;
        }

        /// <summary>
        /// Two relief sources (0.5 kg/s at 320 K, 0.8 kg/s at 300 K) through a pipe and a multi-segment pipe into a
        /// combining tee, then a header, a valve, a separator and a tip line to atmosphere; all 0.1 m.
        /// </summary>
        internal class FlareTree
        {
            /// <summary>
            /// Field initialisers run before the constructor body, so Thermo is already set when
            /// Network is built from it.
            /// </summary>
            internal readonly IdealGasPropertyPackage Thermo = Methane();
            internal readonly Network Network;
            internal readonly PipeSegment Source1, Header, TipLine;
            internal readonly MultiSegPipe Source2;
            internal readonly T_Junction Tee;
            internal readonly Valve Valve;
            internal readonly Separator Drum;

            internal FlareTree()
            {
                Network = new Network(Thermo);
                Source1 = Network.Add(new PipeSegment("Source 1", 50.0, 0.1));
                Source2 = Network.Add(new MultiSegPipe("Source 2", 80.0, 0.1));
                // The third argument is true for combining tees and false for dividing ones. Here
                // ports 0 and 2 take flow in and port 1 sends it on.
                Tee = Network.Add(new T_Junction("Tee", 0.1, true));
                Header = Network.Add(new PipeSegment("Header", 100.0, 0.1));
                // The 0.06 throat is narrower than the 0.1 port, which IsValid requires.
                Valve = Network.Add(new Valve("Valve", 0.1, 0.06));
                Drum = Network.Add(new Separator("Drum", 0.1));
                TipLine = Network.Add(new PipeSegment("Tip line", 30.0, 0.1));
                Network.Connect(Source1, 1, Tee, 0);
                Network.Connect(Source2, 1, Tee, 2);
                Network.Connect(Tee, 1, Header, 0);
                Network.Connect(Header, 1, Valve, 0);
                Network.Connect(Valve, 1, Drum, 0);
                Network.Connect(Drum, 1, TipLine, 0);
                Network.SpecifyFlow(Source1.PortCollection.Item(0), 0.5, 1.0);
                Phase(Source1, 0).Temperature.Value = 320.0;
                Network.SpecifyFlow(Source2.PortCollection.Item(0), 0.8, 1.0);
                Phase(Source2, 0).Temperature.Value = 300.0;
                // This is the tree's only pressure boundary; ChecksTests removes it by making the
                // port internal.
                Network.SpecifyPressure(TipLine.PortCollection.Item(1), Atmospheric, 1.0);
            }
        }

        /// <summary>
        /// 1 kg/s of methane at 300 K into a pipe, a dividing tee, two parallel pipes of 0.1 m (100 m and 300 m), a
        /// combining tee and a pipe to atmosphere.
        /// </summary>
        internal class Loop
        {
            internal readonly IdealGasPropertyPackage Thermo = Methane();
            internal readonly Network Network;
            internal readonly PipeSegment Inlet, Short, Long, Outlet;
            internal readonly T_Junction Divider, Combiner;

            internal Loop()
            {
                Network = new Network(Thermo);
                Inlet = Network.Add(new PipeSegment("Inlet", 50.0, 0.1));
                Divider = Network.Add(new T_Junction("Divider", 0.1, false));
                Short = Network.Add(new PipeSegment("Short", 100.0, 0.1));
                Long = Network.Add(new PipeSegment("Long", 300.0, 0.1));
                Combiner = Network.Add(new T_Junction("Combiner", 0.1, true));
                Outlet = Network.Add(new PipeSegment("Outlet", 50.0, 0.1));
                Network.Connect(Inlet, 1, Divider, 0);
                Network.Connect(Divider, 1, Short, 0);
                // A dividing tee takes flow in at port 0 and sends it out at ports 1 and 2.
                Network.Connect(Divider, 2, Long, 0);
                Network.Connect(Short, 1, Combiner, 0);
                Network.Connect(Long, 1, Combiner, 2);
                Network.Connect(Combiner, 1, Outlet, 0);
                Network.SpecifyFlow(Inlet.PortCollection.Item(0), 1.0, 1.0);
                Phase(Inlet, 0).Temperature.Value = 300.0;
                Network.SpecifyPressure(Outlet.PortCollection.Item(1), Atmospheric, 1.0);
            }
        }

        /// <summary>
        /// 1 kg/s at 300 K into a pipe and a dividing tee whose outlet pipe (20 m) runs to atmosphere and whose branch pipe
        /// runs to a 300 kPa pressure boundary at 350 K, so that flow enters there. Black oil: gas gravity 0.7, with
        /// a reference of gas, oil and water at 2 : 1 : 1 at the 300 kPa boundary and no compounds in the package.
        /// </summary>
        internal class ReverseFlow
        {
            internal readonly IdealGasPropertyPackage Thermo;
            internal readonly Network Network;
            internal readonly PipeSegment In, Out, Back;

            internal ReverseFlow(IdealGasPropertyPackage thermo, bool blackOil)
            {
                Thermo = thermo;
                Network = new Network(thermo);
                In = Network.Add(new PipeSegment("In", 50.0, 0.1));
                var tee = Network.Add(new T_Junction("Tee", 0.1, false));
                Out = Network.Add(new PipeSegment("Out", 20.0, 0.1));
                Back = Network.Add(new PipeSegment("Back", 100.0, 0.1));
                Network.Connect(In, 1, tee, 0);
                Network.Connect(tee, 1, Out, 0);
                Network.Connect(tee, 2, Back, 0);
                // The black-oil package holds no compounds, so its composition is empty; otherwise
                // methane is the single entry at 1.0.
                double[] composition = blackOil ? new double[0] : new[] { 1.0 };
                foreach (var port in new[] { In.PortCollection.Item(0), Out.PortCollection.Item(1), Back.PortCollection.Item(1) })
                {
                    // The black-oil settings are reached through the concrete FlowStream; the cast
                    // throws for a stream of any other type.
                    var stream = (FlowStream)port.FlowStream;
                    stream.IsBlackOil = blackOil;
                    stream.GasGravity.Value = 0.7;
                    stream.OilGravity.Value = 0.8;
                    stream.WaterGravity.Value = 1.0;
                    // The inlet carries 1 kg/s of gas only. The two pressure boundaries get gas,
                    // oil and water at 0.2 : 0.1 : 0.1, the 2 : 1 : 1 reference.
                    stream.GasMassFlowrate.Value = port == In.PortCollection.Item(0) ? 1.0 : 0.2;
                    stream.OilMassFlowrate.Value = port == In.PortCollection.Item(0) ? 0.0 : 0.1;
                    stream.WaterMassFlowrate.Value = port == In.PortCollection.Item(0) ? 0.0 : 0.1;
                }
                Network.SpecifyFlow(In.PortCollection.Item(0), 1.0, composition);
                Phase(In, 0).Temperature.Value = 300.0;
                Network.SpecifyPressure(Out.PortCollection.Item(1), Atmospheric, composition);
                Phase(Out, 1).Temperature.Value = 300.0;
                // The Back boundary sits at 300 kPa, well above Out's atmosphere, which is why
                // flow enters through Back.
                Network.SpecifyPressure(Back.PortCollection.Item(1), 300000.0, composition);
                Phase(Back, 1).Temperature.Value = 350.0;
            }
        }

        /// <summary>One pipe of 0.1 m from a flow boundary (methane) to atmosphere.</summary>
        internal static PipeSegment Line(Network network, double length, double flow)
        {
            var pipe = network.Add(new PipeSegment("Line", length, 0.1));
            network.SpecifyFlow(pipe.PortCollection.Item(0), flow, 1.0);
            network.SpecifyPressure(pipe.PortCollection.Item(1), Atmospheric, 1.0);
            return pipe;
        }

        /// <summary>The solver's data property of a description, which the host edits.</summary>
        internal static T Setting<T>(BelneLia.Hydraulics.SSNetworkSolver.SSNetworkSolver solver, string description) where T : Property
        {
            // Single throws unless exactly one property of type T carries this description.
            return solver.PropertyCollection.OfType<T>().Single(p => p.Description == description);
        }

        /// <summary>Switches kinetic energy off through the solver's data property, as the host does.</summary>
        internal static void ExcludeKineticEnergy(BelneLia.Hydraulics.SSNetworkSolver.SSNetworkSolver solver)
        {
            // The enum is stored as its int value in the property.
            Setting<EnumProperty>(solver, Resources.EnergyBalKE).Value = (int)KineticEnergyMethod.DoNotInclude;
        }

        internal static IPhase Phase(UnitOp op, int port)
        {
            // Every helper reads phase 0 of the port's stream.
            return op.PortCollection.Item(port).FlowStream.GetPhaseByID(0);
        }

        internal static double Pressure(UnitOp op, int port)
        {
            return Phase(op, port).Pressure.Value;
        }

        internal static double Flow(UnitOp op, int port)
        {
            // This reads the stream's total mass flow, not a phase's.
            return op.PortCollection.Item(port).FlowStream.MassFlowrate.Value;
        }

        /// <summary>Upstream pressure of an isothermal ideal-gas line: p_u^2 = p_d^2 + K G^2 R T / M.</summary>
        internal static double UpstreamPressure(double downstream, double k, double diameter, double flow, double temperature)
        {
            // G is the mass flux. For example, 1 kg/s through 0.1 m gives 1 / 0.007854 ≈ 127.3
            // kg/(m² s).
            double g = flow / (Math.PI * diameter * diameter / 4.0);
            return Math.Sqrt(downstream * downstream + k * g * g * IdealGasPropertyPackage.R * temperature / MethaneMW);
        }
    }
}
