/*
 * Checks the solver's settings, identity and console message log as a host sees them. Values
 * written through the setting properties show up at once on the solver's own properties. The
 * solver reports its name and one inlet and one outlet direction. The console log counts messages
 * by type and indents trace lines written between Begin and End.
 */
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

namespace SSNetworkSolver.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void HostEditsTheSettingsThroughTheDataProperties()
        {
            var solver = new BelneLia.Hydraulics.SSNetworkSolver.SSNetworkSolver();

            // Writing Value must reach InnerIterMax with no separate apply step, since the assert
            // follows straight after.
            Setting<IntegerProperty>(solver, Resources.MaxInnerIter).Value = 7;
            Assert.Equal(7, solver.InnerIterMax);

            // The enum setting lists its choices as integer keys in Values, so the method is first
            // checked to be on offer and then chosen by its integer cast.
            var method = Setting<EnumProperty>(solver, Resources.NonlinearMethod);
            Assert.Contains((int)NonLinearSolverMethod.NewtonLineSearch, method.Values.Keys);
            method.Value = (int)NonLinearSolverMethod.NewtonLineSearch;
            Assert.Equal(NonLinearSolverMethod.NewtonLineSearch, solver.NonlinearSolver);

            // A third setting, looked up under the description resource as it stands, shows that
            // integer writes also reach DelayKEIterations.
            Setting<IntegerProperty>(solver, Resources.DelayKEIterationsDescription).Value = 3;
            Assert.Equal(3, solver.DelayKEIterations);
        }

        [Fact]
        public void SolverSaysWhatItSupports()
        {
            var solver = new BelneLia.Hydraulics.SSNetworkSolver.SSNetworkSolver();
            // Both arrays start null and are filled through ref, and each must hold exactly one
            // direction.
            PortDirectionEnum[] inlets = null, outlets = null;
            solver.InletOptions(ref inlets);
            solver.OutletOptions(ref outlets);
            Assert.Equal("Steady State Solver", solver.SolverName);
            Assert.Equal(new[] { PortDirectionEnum.Inlet }, inlets);
            Assert.Equal(new[] { PortDirectionEnum.Outlet }, outlets);
        }

        [Fact]
        public void ConsoleMessageLogCountsByTypeAndNestsThroughBeginEnd()
        {
            var log = new ConsoleMessageLog();
            var text = new StringWriter();
            var listener = new TextWriterTraceListener(text);
            // The log writes through Trace, so a listener on a StringWriter captures its lines.
            // Removing it in finally stops it from catching output from later tests.
            Trace.Listeners.Add(listener);
            try
            {
                log.Begin("block@log");
                log.Add(MessageLogType.mltWarning, "inner@log");
                log.End();
                log.Add(MessageLogType.mltWarning, "outer@log");
                listener.Flush();
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            // Begin is stored as a message of its own type and End adds none, so the total of
            // three is one begin plus two warnings.
            Assert.Equal(3, log.GetCount());
            Assert.Equal(2, log.GetCount(MessageLogType.mltWarning));
            Assert.Equal(1, log.GetCount(MessageLogType.mltBegin));
            // Trimming carriage returns after splitting on newlines lets the checks work whichever
            // line ending the listener writes.
            var lines = text.ToString().Split('\n').Select(l => l.TrimEnd('\r')).ToList();
            // Inside the Begin/End block the warning carries three more spaces than the same kind
            // of line outside it.
            Assert.Contains("(W)    inner@log", lines);
            Assert.Contains("(W) outer@log", lines);
        }
    }
}
