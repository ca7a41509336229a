/*
 * Solves the Loop network and single pipes from Networks and compares the results with hand
 * calculations. The checks cover the split between the parallel pipes with each nonlinear method,
 * port errors and the smaller tear flow, pipe flow between two pressures, and failure when
 * convergence cannot be reached. Each test builds a fresh network and solver and sets tolerances
 * before Solve.
 */
using System;
using System.Linq;
using AHResources;
using BelneLia.Hydraulics.Framework;
using BelneLia.Hydraulics.PropertyUtilities;
using BelneLia.Hydraulics.SSNetworkSolver;
using Xunit;
using static SSNetworkSolver.Tests.Networks;

namespace SSNetworkSolver.Tests
{
    public class LoopTests
    {
        /// <summary>
        /// Both branches have the same diameter and end pressures, and the squared-pressure drop
        /// grows with length times flow squared, so each branch's flow goes as 1/sqrt(L). With 100
        /// m and 300 m the short share is (1/10)/(1/10 + 1/sqrt(300)) = sqrt(3)/(1 + sqrt(3)) ≈
        /// 0.634 of 1 kg/s.
        /// </summary>
        private static double ShortShare
        {
            get { return Math.Sqrt(3.0) / (1.0 + Math.Sqrt(3.0)); }
        }

        [Theory]
        [InlineData(NonLinearSolverMethod.LevenbergMarquardt_CPR)]
        [InlineData(NonLinearSolverMethod.LevenbergMarquardt)]
        [InlineData(NonLinearSolverMethod.Newton)]
        [InlineData(NonLinearSolverMethod.NewtonHybrid)]
        [InlineData(NonLinearSolverMethod.FastNewton)]
        [InlineData(NonLinearSolverMethod.NewtonLineSearch)]
        public void LoopSplitsAsTheSquareRootOfTheLengthsWithEveryMethod(NonLinearSolverMethod method)
        {
            var loop = new Loop();
            var solver = Solver(loop.Network, loop.Thermo);
            solver.OuterPressureTolerance = 1e-6;
            solver.NonlinearSolver = method;
            solver.Solve();
            // A 0.5 % relative tolerance applies to the flows. Both branches meet at the same
            // divider and combiner, so their end pressures must agree to within 0.5 Pa.
            Assert.Equal(ShortShare, Flow(loop.Short, 0), 0.005 * ShortShare);
            Assert.Equal(1.0 - ShortShare, Flow(loop.Long, 0), 0.005 * (1.0 - ShortShare));
            Assert.Equal(Pressure(loop.Short, 0), Pressure(loop.Long, 0), 0.5);
            Assert.Equal(Pressure(loop.Short, 1), Pressure(loop.Long, 1), 0.5);
        }

        [Fact]
        public void SolvedLoopHasSmallPortErrorsAndItsSmallerTearFlow()
        {
            var loop = new Loop();
            var solver = Solver(loop.Network, loop.Thermo);
            solver.OuterPressureTolerance = 1e-6;
            solver.Solve();
            for (int i = 0; i < solver.Ports.Count; i++)
            {
                // Every port index below solver.Ports.Count must have an absolute error under 1
                // and a relative error under 1e-5.
                Assert.True(Math.Abs(solver.GetPortErrorAbsolute(i)) < 1.0, "absolute error at port " + i);
                Assert.True(Math.Abs(solver.GetPortErrorRelative(i)) < 1e-5, "relative error at port " + i);
            }
            // The long branch carries the smaller share, about 0.366 kg/s, so it is the tear flow
            // that GetMinimumTearFlow must report.
            Assert.Equal(Flow(loop.Long, 0), solver.GetMinimumTearFlow(), 9);
        }

        [Theory]
        [InlineData(300000.0, 100.0)]
        [InlineData(2000000.0, 1000.0)]
        public void PipeBetweenTwoPressureBoundariesCarriesTheFlowOfTheFormula(double inlet, double length)
        {
            var thermo = Methane();
            var network = new Network(thermo);
            var pipe = network.Add(new PipeSegment("P1", length, 0.1));
            network.SpecifyPressure(pipe.PortCollection.Item(0), inlet, 1.0);
            network.SpecifyPressure(pipe.PortCollection.Item(1), Atmospheric, 1.0);
            Phase(pipe, 0).Temperature.Value = 300.0;
            Phase(pipe, 1).Temperature.Value = 300.0;
            var solver = Solver(network, thermo);
            solver.OuterPressureTolerance = 1e-6;
            string why = "";
            // The refusal reason becomes the assertion message if the check fails.
            Assert.True(solver.IsSolvable(ref why), why);
            solver.Solve();
            double area = Math.PI * 0.1 * 0.1 / 4.0;
            // This inverts Networks.UpstreamPressure: G = sqrt((p_in^2 - p_out^2) M / (K R T))
            // with K = 0.18 L. That is 0.018 times L over the 0.1 m diameter, the same factor
            // OptionsTests uses.
            double expected = area * Math.Sqrt((inlet * inlet - Atmospheric * Atmospheric) * MethaneMW
                / (0.18 * length * IdealGasPropertyPackage.R * 300.0));
            Assert.Equal(expected, Flow(pipe, 0), 0.005 * expected);
            Assert.Equal(Atmospheric, Pressure(pipe, 1), 3);
        }

        [Theory]
        [InlineData(NonLinearSolverMethod.LevenbergMarquardt_CPR, Resources.MaxIter)]
        [InlineData(NonLinearSolverMethod.Newton, Resources.FailedToConverge)]
        [InlineData(NonLinearSolverMethod.NewtonLineSearch, Resources.FailedToConverge)]
        public void LoopThatCannotConvergeInOuterIterMaxFails(NonLinearSolverMethod method, string why)
        {
            var loop = new Loop();
            var solver = Solver(loop.Network, loop.Thermo);
            solver.NonlinearSolver = method;
            // Tolerances of 1e-300 cannot be met within two outer iterations. Solve must therefore
            // throw SolveFailed, with the method's own reason among the listed exceptions: MaxIter
            // for LevenbergMarquardt_CPR, and FailedToConverge for both Newton methods.
            solver.OuterPressureTolerance = 1e-300;
            solver.OuterMassTolerance = 1e-300;
            solver.OuterIterMax = 2;
            var failure = Assert.Throws<Exception>(() => solver.Solve());
            Assert.Equal(Resources.SolveFailed, failure.Message);
            Assert.Contains(solver.ArrayListFromExceptions(failure).Cast<Exception>(), e => e.Message == why);
        }
    }
}
