/*
 * Follows a solve from the host's side: status events and the SolverStatus array, trace text, the
 * failure chain and error log, each callback, NotifyAbort from a status handler, and ClearResults.
 * Loop, FlareTree, Solver and Setting come from Networks through the static import. Messages reads
 * the solver's log back by type so that tests can look for a logged error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AHResources;
using BelneLia.Components.Utilities;
using BelneLia.Hydraulics.Data;
using BelneLia.Hydraulics.Framework;
using BelneLia.Hydraulics.SSNetworkSolver;
using Xunit;
using static SSNetworkSolver.Tests.Networks;

// The trace is one for the process: tests run one at a time, so that each reads its own.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SSNetworkSolver.Tests
{
    /// <summary>How the host follows a solve: status, messages, trace and callbacks, and how it stops one.</summary>
    public class StatusTests
    {
        /// <summary>
        /// Walks the log by index from zero to GetCount, keeping the messages of one type in log
        /// order. The cast to IMessageLogView gives indexed reads, and each message and its type
        /// come back through ref.
        /// </summary>
        private static List<string> Messages(BelneLia.Hydraulics.SSNetworkSolver.SSNetworkSolver solver, MessageLogType wanted)
        {
            var view = (IMessageLogView)solver.IMessages;
            var found = new List<string>();
            for (int i = 0; i < solver.IMessages.GetCount(); i++)
            {
                string message = "";
                MessageLogType type = MessageLogType.mltInformation;
                view.GetMessage(i, ref message, ref type);
                if (type == wanted)
                {
                    found.Add(message);
                }
            }
            return found;
        }

        [Fact]
        public void StatusHandlerFollowsALoopedSolve()
        {
            var loop = new Loop();
            var solver = Solver(loop.Network, loop.Thermo);
            var statuses = new List<SSStatusEventArgs>();
            // The handler receives the status as an interface, and the cast to SSStatusEventArgs
            // exposes the unit-op names and inner-loop fields.
            solver.SolverStatusUpdate = (sender, status) => statuses.Add((SSStatusEventArgs)status);
            solver.Solve();

            // At least one event must come while the unit op named Short is being solved within an
            // inner iteration. At least one must name the unit op with the largest inner error.
            Assert.Contains(statuses, s => s.CurrentUnitOp == "Short" && s.InnerLoopIteration >= 1);
            Assert.Contains(statuses, s => s.InnerLoopPressureError >= 0.0 && s.MaxInnerErrorUnitOp != "");
            // The last event matches the finished solve. Its outer error is below 0.01, and
            // SolverStatus indices 0, 1, 3 and 4 hold its inner iteration, inner pressure error,
            // outer iteration and outer error.
            ISteadyStateSolverStatus last = statuses.Last();
            Assert.True(last.OuterLoopIteration >= 1);
            Assert.True(last.OuterLoopError >= 0.0 && last.OuterLoopError < 0.01);
            Assert.Equal(last.InnerLoopIteration, ((IntegerProperty)solver.SolverStatus[0]).Value);
            Assert.Equal(last.InnerLoopPressureError, ((RealProperty)solver.SolverStatus[1]).Value);
            Assert.Equal(last.OuterLoopIteration, ((IntegerProperty)solver.SolverStatus[3]).Value);
            Assert.Equal(last.OuterLoopError, ((RealProperty)solver.SolverStatus[4]).Value);
            Assert.Equal(last.OuterLoopIteration, solver.OuterLastIter);
        }

        [Fact]
        public void TraceCarriesTheOuterIterations()
        {
            var loop = new Loop();
            var solver = Solver(loop.Network, loop.Thermo);
            var text = new StringWriter();
            var listener = new TextWriterTraceListener(text);
            Trace.Listeners.Add(listener);
            try
            {
                solver.Solve();
                listener.Flush();
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            // The trace line is the OuterIterEquals text formatted for iteration 1, with "Loop: "
            // in front.
            Assert.Contains("Loop: " + string.Format(Resources.OuterIterEquals, 1), text.ToString());
        }

        [Fact]
        public void OneInnerIterationFailsToConvergeWithTheErrorChainInTheMessages()
        {
            var tree = new FlareTree();
            var solver = Solver(tree.Network, tree.Thermo);
            // The flare tree cannot converge in one inner iteration, so Solve throws.
            Setting<IntegerProperty>(solver, Resources.MaxInnerIter).Value = 1;
            var failure = Assert.Throws<Exception>(() => solver.Solve());
            Assert.Equal(Resources.SolveFailed, failure.Message);
            // ArrayListFromExceptions flattens the exception chain starting with the thrown one,
            // giving four messages from SolveFailed down to FailedToConverge.
            Assert.Equal(new[] { Resources.SolveFailed, Resources.FailedToSolveConvNet, Resources.InnerLoopFail, Resources.FailedToConverge },
                solver.ArrayListFromExceptions(failure).Cast<Exception>().Select(e => e.Message));
            Assert.Contains(Resources.FailedToConverge, Messages(solver, MessageLogType.mltError));
        }

        [Fact]
        public void EachCallBackIsCalledAtItsPointWithTheSolver()
        {
            var loop = new Loop();
            var solver = Solver(loop.Network, loop.Thermo);
            solver.OuterPressureTolerance = 1e-6;
            var seen = new List<string>();
            var innerIterations = new List<int>();
            var outerIterations = new List<int>();
            // Each callback gets the solver itself. Counters read inside the callback already hold
            // the current iteration, so the inner callbacks see 1, 2, 3 in order.
            solver.InnerIterationCallBack = o => { Assert.Same(solver, o); innerIterations.Add(solver.InnerLastIter); };
            // SolverStatus index 5 holds the current unit op's name. The first six names show the
            // visiting order from Outlet back to Inlet.
            solver.InnerUnitOpCallBack = o => { Assert.Same(solver, o); seen.Add(((StringProperty)solver.SolverStatus[5]).Value); };
            solver.OuterIterationCallBack = o => { Assert.Same(solver, o); outerIterations.Add(solver.OuterLastIter); };
            solver.Solve();
            Assert.Equal(new[] { 1, 2, 3 }, innerIterations.Take(3));
            Assert.Equal(new[] { "Outlet", "Combiner", "Long", "Short", "Divider", "Inlet" }, seen.Take(6).ToArray());
            Assert.NotEmpty(outerIterations);

            var tree = new FlareTree();
            var failing = Solver(tree.Network, tree.Thermo);
            // InnerIterMax set directly has the same effect as the MaxInnerIter setting used in
            // the earlier failure test.
            failing.InnerIterMax = 1;
            int innerErrors = 0;
            // The inner error callback fires exactly once, at the first and only iteration, before
            // Solve throws.
            failing.InnerErrorCallBack = o => { Assert.Same(failing, o); Assert.Equal(1, failing.InnerLastIter); innerErrors++; };
            Assert.Throws<Exception>(() => failing.Solve());
            Assert.Equal(1, innerErrors);

            // A tolerance of 1e-300 is not met within two outer iterations, so the outer error
            // callback fires once and Solve throws.
            var diverging = Solver(new Loop().Network, loop.Thermo);
            diverging.OuterPressureTolerance = 1e-300;
            diverging.OuterIterMax = 2;
            int outerErrors = 0;
            diverging.OuterErrorCallBack = o => { Assert.Same(diverging, o); outerErrors++; };
            Assert.Throws<Exception>(() => diverging.Solve());
            Assert.Equal(1, outerErrors);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void NotifyAbortFromAStatusHandlerStopsTheSolve(bool throwOnError)
        {
            var tree = new FlareTree();
            var solver = Solver(tree.Network, tree.Thermo);
            solver.ThrowOnError = throwOnError;
            // The sender is the solver, cast to its interface to request the abort during the
            // solve.
            solver.SolverStatusUpdate = (sender, status) => ((ISSNetworkSolver)sender).NotifyAbort();
            // The abort on the first status event stops the solve at inner iteration 1 either way.
            // With ThrowOnError the chain carries "aborted by user". Without it Solve returns
            // normally, and only NotifyAbortStatus records the abort.
            if (throwOnError)
            {
                var failure = Assert.Throws<Exception>(() => solver.Solve());
                Assert.Contains(solver.ArrayListFromExceptions(failure).Cast<Exception>(), e => e.Message.Contains("aborted by user"));
            }
            else
            {
                solver.Solve();
            }
            Assert.True(solver.NotifyAbortStatus);
            Assert.Equal(1, solver.InnerLastIter);
        }

        [Fact]
        public void ClearResultsKeepsTheBoundarySpecificationsAndEveryUnitOpHasTheSolversPackage()
        {
            var tree = new FlareTree();
            var solver = Solver(tree.Network, tree.Thermo);
            Assert.All(tree.Network.UnitOps, op => Assert.Same(tree.Thermo, op.PropertyPackage));
            solver.Solve();
            // ClearResults(true) keeps the 0.5 flow at Source1's inlet and atmospheric pressure at
            // the tip line's outlet. The solved pressures and flows checked below become unknown
            // again, at ports and at the header's points.
            solver.ClearResults(true);
            Assert.Equal(0.5, Flow(tree.Source1, 0), 6);
            Assert.Equal(Atmospheric, Pressure(tree.TipLine, 1));
            Assert.True(Phase(tree.Source1, 0).Pressure.IsUnknown);
            Assert.True(Phase(tree.Header, 0).Pressure.IsUnknown);
            Assert.True(tree.Header.PortCollection.Item(1).FlowStream.MassFlowrate.IsUnknown);
            Assert.True(tree.TipLine.PortCollection.Item(1).FlowStream.MassFlowrate.IsUnknown);
            Assert.True(tree.Header.PointValues[0].FlowStream.MassFlowrate.IsUnknown);
        }
    }
}
