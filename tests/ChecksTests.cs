/*
 * Checks that the solver refuses a network with missing boundaries, missing flow or thermodynamic
 * specifications, bad diameters or a negative pipe length, each time with the matching resource
 * message. Each case starts from a fresh empty network or FlareTree and spoils one value. It then
 * builds a solver through Networks.Solver and asserts on the refusal text, or on the exceptions
 * that ArrayListFromExceptions returns for a failed Solve.
 */
using System.Linq;
using AHResources;
using BelneLia.Components.Utilities;
using BelneLia.Hydraulics.Framework;
using BelneLia.Hydraulics.PropertyUtilities;
using Xunit;
using static SSNetworkSolver.Tests.Networks;

namespace SSNetworkSolver.Tests
{
    /// <summary>IsSolvable and IsValid: the network is refused, with the solver's own message.</summary>
    public class ChecksTests
    {
        /// <summary>
        /// Builds a new solver for the tree and runs IsSolvable when solvable is true, IsValid
        /// otherwise. It asserts that the check fails and returns the reason the check wrote into
        /// the ref string, which starts empty.
        /// </summary>
        private static string Refusal(FlareTree tree, bool solvable)
        {
            var solver = Solver(tree.Network, tree.Thermo);
            string why = "";
            Assert.False(solvable ? solver.IsSolvable(ref why) : solver.IsValid(ref why));
            return why;
        }

        [Fact]
        public void IsSolvableRefusesIncompleteBoundaries()
        {
            var thermo = Methane();
            var empty = Solver(new Network(thermo), thermo);
            string why = "";
            Assert.False(empty.IsSolvable(ref why));
            Assert.Equal(Resources.NeedsOneUnitOp, why);
            string message = "";
            MessageLogType type = MessageLogType.mltInformation;
            ((IMessageLogView)empty.IMessages).GetMessage(0, ref message, ref type);
            Assert.Equal(Resources.NeedsOneUnitOp, message);
            Assert.Equal(MessageLogType.mltError, type);

            var noPressure = new FlareTree();
            // Making the tip line's outlet port internal leaves FlareTree without its only
            // pressure boundary, which was set on that port by SpecifyPressure.
            noPressure.TipLine.PortCollection.Item(1).PortType = PortDirectionEnum.Internal;
            Assert.Contains(Resources.NetworkNeedsPressureConstraint, Refusal(noPressure, true));

            var noFlow = new FlareTree();
            // Erasing the specified mass flow at Source 1's inlet leaves that flow boundary
            // without a flow specification; the message is formatted with the unit op's name.
            noFlow.Source1.PortCollection.Item(0).FlowStream.MassFlowrate.Erase();
            Assert.Contains(string.Format(Resources.FlowPortMissingFlowSpec, "Source 1"), Refusal(noFlow, true));

            var noSpec = new FlareTree();
            IPhase source2 = Phase(noSpec.Source2, 0);
            source2.Temperature.Erase();
            source2.ComponentMoleFractions[0].Erase();
            // Temperature and the first mole fraction are both erased, and both messages must
            // appear in one refusal, so the check reports more than one problem at a time; hence
            // Contains rather than Equal.
            string refusal = Refusal(noSpec, true);
            Assert.Contains(string.Format(Resources.FlowPortMissingThermoSpec, "Source 2"), refusal);
            Assert.Contains(string.Format(Resources.FlowPortMissingComposition, "Source 2"), refusal);
        }

        [Fact]
        public void IsValidRefusesBadDiameters()
        {
            var unknown = new FlareTree();
            unknown.Header.PortCollection.Item(1).Diameter.Erase();
            // Equal, not Contains: an erased outlet diameter on the header must be the only reason
            // IsValid gives.
            Assert.Equal(string.Format(Resources.UnknownPortDiameters, "Header"), Refusal(unknown, false));

            var unequal = new FlareTree();
            // The header's outlet becomes 0.2 m while its inlet stays at 0.1 m.
            unequal.Header.PortCollection.Item(1).Diameter.Value = 0.2;
            Assert.Equal(string.Format(Resources.UnequalPortDiameters, "Header"), Refusal(unequal, false));

            var throat = new FlareTree();
            // The valve was built with a 0.1 m port and a 0.06 m throat; 0.12 m makes the throat
            // wider than the port.
            throat.Valve.ThroatDiameter.Value = 0.12;
            Assert.Equal(string.Format(Resources.ThroatLargerThanPort, "Valve"), Refusal(throat, false));
        }

        [Fact]
        public void SolveRefusesANegativePipeLength()
        {
            var tree = new FlareTree();
            tree.Header.Length.Value = -100.0;
            var solver = Solver(tree.Network, tree.Thermo);
            // Solve throws a plain System.Exception, and the loss-coefficient message is expected
            // among the exceptions that ArrayListFromExceptions lists for it, not necessarily as
            // the top message.
            var failure = Assert.Throws<System.Exception>(() => solver.Solve());
            Assert.Contains(solver.ArrayListFromExceptions(failure).Cast<System.Exception>(), e => e.Message == Resources.InvalidLossCoeff);
        }
    }
}
