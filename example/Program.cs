// The example host: builds one small flare network with the host stand-in, solves it with the solver and prints the result.
using System;
using System.Collections.Generic;
using BelneLia.Components.Utilities;
using BelneLia.Hydraulics.Framework;
using BelneLia.Hydraulics.PropertyUtilities;
using BelneLia.Hydraulics.SSNetworkSolver;

namespace Example
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var solver = new SSNetworkSolver();
            // An optional first argument picks the nonlinear method by its enum name
            // (Enum.TryParse also accepts a number); with no argument the solver keeps its own
            // default.
            if (args.Length > 0)
            {
                NonLinearSolverMethod method;
                if (!Enum.TryParse(args[0], out method))
                {
                    Console.Error.WriteLine("Unknown method " + args[0] + "; one of: " + string.Join(", ", Enum.GetNames(typeof(NonLinearSolverMethod))));
                    // Exit code 2 marks a bad method name, kept apart from 1, which means the
                    // network could not be solved.
                    return 2;
                }
                solver.NonlinearSolver = method;
            }

            // Two relief sources into a combining tee; the header splits into two parallel pipes that rejoin
            // before the tip line to the flare tip at atmospheric pressure.
            var thermo = new IdealGasPropertyPackage(2220.0, new Compound("Methane", 16.043));
            var network = new Network(thermo);
            var relief1 = network.Add(new PipeSegment("Relief 1", 40.0, 0.1));
            var relief2 = network.Add(new PipeSegment("Relief 2", 60.0, 0.1));
            var tee = network.Add(new T_Junction("Tee", 0.15, true));
            var header = network.Add(new PipeSegment("Header", 100.0, 0.15));
            var split = network.Add(new T_Junction("Split", 0.15, false));
            var loopA = network.Add(new PipeSegment("Loop A", 80.0, 0.15));
            var loopB = network.Add(new PipeSegment("Loop B", 200.0, 0.15));
            var rejoin = network.Add(new T_Junction("Rejoin", 0.15, true));
            var tipLine = network.Add(new PipeSegment("Tip line", 50.0, 0.15));
            // As wired here, pipes take flow in at port 0 and out at port 1; the combining tees
            // take inflows at ports 0 and 2 and send them out at 1, while the split takes flow in
            // at 0 and sends it out at 1 and 2.
            network.Connect(relief1, 1, tee, 0);
            network.Connect(relief2, 1, tee, 2);
            network.Connect(tee, 1, header, 0);
            network.Connect(header, 1, split, 0);
            network.Connect(split, 1, loopA, 0);
            network.Connect(split, 2, loopB, 0);
            network.Connect(loopA, 1, rejoin, 0);
            network.Connect(loopB, 1, rejoin, 2);
            network.Connect(rejoin, 1, tipLine, 0);
            // The two relief inlets carry the flow specifications (2.0 and 1.2), and each inlet's
            // phase 0 temperature is then set directly, so the two sources enter at 350 K and 310
            // K.
            network.SpecifyFlow(relief1.PortCollection.Item(0), 2.0, 1.0);
            relief1.PortCollection.Item(0).FlowStream.GetPhaseByID(0).Temperature.Value = 350.0;
            network.SpecifyFlow(relief2.PortCollection.Item(0), 1.2, 1.0);
            relief2.PortCollection.Item(0).FlowStream.GetPhaseByID(0).Temperature.Value = 310.0;
            network.SpecifyPressure(tipLine.PortCollection.Item(1), 101325.0, 1.0);

            solver.Network = network;
            solver.Thermo = thermo;
            solver.OuterPressureTolerance = 1e-6;
            solver.SetSolverUnitOpLocally("SSNetworkSolver");
            ISteadyStateSolverStatus last = null;
            // Each status update overwrites last, so after Solve only the final status is kept;
            // the cast assumes every status passed in is an ISteadyStateSolverStatus.
            solver.SolverStatusUpdate = (sender, status) => last = (ISteadyStateSolverStatus)status;

            string why = "";
            // Both checks append their reasons to why; because of the short-circuit, IsSolvable
            // runs only once IsValid passes.
            if (!solver.IsValid(ref why) || !solver.IsSolvable(ref why))
            {
                Console.WriteLine("The network cannot be solved:" + why);
                return 1;
            }
            // A failed solve sets the exit code to 1 but does not return, so the port table and
            // messages are still printed for diagnosis.
            int result = 0;
            try
            {
                solver.Solve();
            }
            catch (Exception failure)
            {
                foreach (Exception e in solver.ArrayListFromExceptions(failure))
                {
                    Console.WriteLine("Solve failed: " + e.Message);
                }
                result = 1;
            }

            Console.WriteLine("Method: " + solver.NonlinearSolver);
            Console.WriteLine("{0,-22}{1,16}{2,18}{3,18}", "Port", "Pressure (Pa)", "Temperature (K)", "Mass flow (kg/s)");
            // If the same port object appears in more than one unit op's collection, it is printed
            // once, under the first op in UnitOps order.
            var printed = new HashSet<IPort>();
            foreach (UnitOp op in network.UnitOps)
            {
                for (int i = 0; i < op.PortCollection.Count; i++)
                {
                    IPort port = op.PortCollection.Item(i);
                    if (printed.Add(port))
                    {
                        IPhase phase = port.FlowStream.GetPhaseByID(0);
                        // Each row shows pressure to 0.1 Pa, temperature to 0.01 K and mass flow
                        // to 0.0001 kg/s, read from phase 0 of the port's stream.
                        Console.WriteLine("{0,-22}{1,16:F1}{2,18:F2}{3,18:F4}", op.Name + " port " + i, phase.Pressure.Value,
                            phase.Temperature.Value, port.FlowStream.MassFlowrate.Value);
                    }
                }
            }

            // last stays null if the solver never raised a status update, so this line is skipped
            // in that case.
            if (last != null)
            {
                Console.WriteLine("Last status: inner iteration {0}, inner pressure error {1:E2}, outer iteration {2}, outer error {3:E2}",
                    last.InnerLoopIteration, last.InnerLoopPressureError, last.OuterLoopIteration, last.OuterLoopError);
            }
            Console.WriteLine("Messages: " + solver.IMessages.GetCount());
            for (int i = 0; i < solver.IMessages.GetCount(); i++)
            {
                string message = "";
                // Both ref arguments need initial values before the call; GetMessage fills them
                // for message i.
                MessageLogType type = MessageLogType.mltInformation;
                ((IMessageLogView)solver.IMessages).GetMessage(i, ref message, ref type);
                Console.WriteLine("  " + type + ": " + message);
            }
            return result;
        }
    }
}
