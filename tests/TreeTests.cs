/*
 * Compares solves of small networks against hand-calculated pressures: one methane pipe, and the
 * flare tree worked from the atmospheric tip back to each source. A separate test covers the
 * mass-balance flows that AnalyseOnly gives without a full solve. UpstreamPressure from Networks
 * rebuilds each stage from the downstream pressure. Its second argument is 0.018 times length over
 * 0.1, and its fourth and fifth are mass flow and temperature.
 */
using System;
using BelneLia.Hydraulics.Framework;
using Xunit;
using static SSNetworkSolver.Tests.Networks;

namespace SSNetworkSolver.Tests
{
    public class TreeTests
    {
        [Fact]
        public void OnePipeFromFlowToPressureBoundary()
        {
            var thermo = Methane();
            var network = new Network(thermo);
            var pipe = Line(network, 100.0, 1.0);
            Phase(pipe, 0).Temperature.Value = 300.0;
            var solver = Solver(network, thermo);
            solver.Solve();
            Assert.Equal(Atmospheric, Pressure(pipe, 1), 6);
            Assert.Equal(1.0, Flow(pipe, 0), 6);
            Assert.Equal(1.0, Flow(pipe, 1), 6);
            // 0.018 * 100 / 0.1 = 18 for the 100-long pipe, checked to zero decimal places only.
            Assert.Equal(UpstreamPressure(Atmospheric, 18.0, 0.1, 1.0, 300.0), Pressure(pipe, 0), 0);
        }

        [Fact]
        public void FlareTreeMatchesTheStageByStageHandCalculation()
        {
            var tree = new FlareTree();
            var solver = Solver(tree.Network, tree.Thermo);
            ExcludeKineticEnergy(solver);
            string why = "";
            Assert.True(solver.IsValid(ref why), why);
            Assert.True(solver.IsSolvable(ref why), why);
            solver.Solve();

            // Flow-weighted mixing: (0.5 * 320 + 0.8 * 300) / 1.3 = 400 / 1.3, about 307.69.
            double mixed = (0.5 * 320.0 + 0.8 * 300.0) / 1.3;
            // Tip line of length 30: 0.018 * 30 / 0.1 = 5.4.
            double tipIn = UpstreamPressure(Atmospheric, 0.018 * 30.0 / 0.1, 0.1, 1.3, mixed);
            // The drum takes no pressure drop in the hand calculation, so the valve outlet equals
            // the tip line inlet.
            double valveOut = tipIn;
            // The valve term is the diameter ratio to the fourth power, (0.1 / 0.06)^4, about
            // 7.72.
            double valveIn = UpstreamPressure(valveOut, Math.Pow(0.1 / 0.06, 4), 0.1, 1.3, mixed);
            // Header of length 100: 0.018 * 100 / 0.1 = 18.
            double tee = UpstreamPressure(valveIn, 0.018 * 100.0 / 0.1, 0.1, 1.3, mixed);
            Assert.Equal(Atmospheric, Pressure(tree.TipLine, 1), 3);
            Assert.Equal(tipIn, Pressure(tree.TipLine, 0), 2);
            Assert.Equal(valveOut, Pressure(tree.Drum, 0), 2);
            Assert.Equal(valveIn, Pressure(tree.Valve, 0), 2);
            // All three tee ports share one pressure, so the tee adds no drop.
            Assert.Equal(tee, Pressure(tree.Tee, 1), 2);
            Assert.Equal(tee, Pressure(tree.Tee, 0), 2);
            Assert.Equal(tee, Pressure(tree.Tee, 2), 2);
            // The branches use 9 and 14.4 for lengths 50 and 80, each with its own flow and
            // temperature.
            Assert.Equal(UpstreamPressure(tee, 0.018 * 50.0 / 0.1, 0.1, 0.5, 320.0), Pressure(tree.Source1, 0), 2);
            Assert.Equal(UpstreamPressure(tee, 0.018 * 80.0 / 0.1, 0.1, 0.8, 300.0), Pressure(tree.Source2, 0), 2);
            Assert.Equal(mixed, Phase(tree.TipLine, 1).Temperature.Value, 6);
            Assert.Equal(1.3, Flow(tree.TipLine, 1), 6);
            // The header inlet carries the sum of both source outlets to nine places.
            Assert.Equal(Flow(tree.Source1, 1) + Flow(tree.Source2, 1), Flow(tree.Header, 0), 9);
        }

        [Fact]
        public void AnalyseOnlyEstimatesFlowsAtTheMassBalance()
        {
            var tree = new FlareTree();
            // AnalyseOnly sets flows from the mass balance alone. 0.5 + 0.8 = 1.3 passes through
            // the header, valve, drum and tip line.
            Solver(tree.Network, tree.Thermo).AnalyseOnly();
            Assert.Equal(0.5, Flow(tree.Source1, 1), 4);
            Assert.Equal(0.8, Flow(tree.Source2, 1), 4);
            foreach (UnitOp op in new UnitOp[] { tree.Header, tree.Valve, tree.Drum, tree.TipLine })
            {
                Assert.Equal(1.3, Flow(op, 0), 4);
                Assert.Equal(1.3, Flow(op, 1), 4);
            }
        }
    }
}
