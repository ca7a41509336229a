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
            var pipe = network.Add(new PipeSegment("P1", 100.0, 0.1));
            network.SpecifyFlow(pipe.PortCollection.Item(0), 1.0, 1.0);
            Phase(pipe, 0).Temperature.Value = 300.0;
            network.SpecifyPressure(pipe.PortCollection.Item(1), Atmospheric, 1.0);
            var solver = Solver(network, thermo);
            solver.Solve();
            Assert.Equal(Atmospheric, Pressure(pipe, 1), 6);
            Assert.Equal(1.0, Flow(pipe, 0), 6);
            Assert.Equal(1.0, Flow(pipe, 1), 6);
            Assert.Equal(UpstreamPressure(Atmospheric, 18.0, 0.1, 1.0, 300.0), Pressure(pipe, 0), 0);
        }
    }
}
