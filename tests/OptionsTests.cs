/*
 * Solves small methane networks under the solver's options and checks the results against closed
 * forms for an ideal gas with constant Cp. The options covered are energy specifications at flow
 * and pressure boundaries, kinetic energy, choking, black-oil streams and flow estimates. Options
 * are set as solver properties or through Setting on the data property the host edits. Most tests
 * exclude kinetic energy so that the hand formulas can leave out the velocity term.
 */
using System;
using System.Collections;
using System.Linq;
using AHResources;
using BelneLia.Hydraulics.Data;
using BelneLia.Hydraulics.Framework;
using BelneLia.Hydraulics.InterfacesForSteadyStateUnitOp;
using BelneLia.Hydraulics.PropertyUtilities;
using BelneLia.Hydraulics.SSNetworkSolver;
using Xunit;
using static SSNetworkSolver.Tests.Networks;

namespace SSNetworkSolver.Tests
{
    /// <summary>The solver's options on networks it can solve: energy specifications, kinetic energy, choking, black oil, estimates.</summary>
    public class OptionsTests
    {
        [Theory]
        [InlineData("enthalpy")]
        [InlineData("stagnation enthalpy")]
        [InlineData("temperature")]
        [InlineData("entropy")]
        [InlineData("vapour fraction")]
        public void FlowBoundaryEnergySpecificationGivesThePackagesTemperature(string specification)
        {
            var thermo = Methane();
            var network = new Network(thermo);
            var pipe = Line(network, 100.0, 1.0);
            var solver = Solver(network, thermo);
            ExcludeKineticEnergy(solver);
            IPhase inlet = Phase(pipe, 0);
            double rm = IdealGasPropertyPackage.R / MethaneMW;
            // Enthalpy and stagnation enthalpy both specify the Enthalpy value; they differ only
            // in SpecifyEnthalpyAsStagnation below.
            RealValue specified = specification == "temperature" ? inlet.Temperature
                : specification == "entropy" ? inlet.Entropy
                : specification == "vapour fraction" ? inlet.MolarVapourFraction : inlet.Enthalpy;
            // Relative to 298.15 K, the enthalpy is Cp(320 - 298.15) = 2220 × 21.85 = 48507. The
            // entropy is that of 320 K at twice Atmospheric. A vapour fraction of 1 does not fix a
            // temperature for this package.
            double value = specification == "temperature" ? 320.0
                : specification == "entropy" ? Cp * Math.Log(320.0 / 298.15) - rm * Math.Log(2.0)
                : specification == "vapour fraction" ? 1.0 : Cp * (320.0 - 298.15);
            specified.Value = value;
            solver.SpecifyEnthalpyAsStagnation = specification == "stagnation enthalpy";
            solver.Solve();

            // Entropy fixes temperature only together with pressure. The test therefore solves s =
            // Cp ln(T/298.15) - (R/M) ln(p/Atmospheric) for T at the solved inlet pressure, and
            // that T is 320 K only when p is 2 atm.
            double expected = specification == "entropy"
                ? 298.15 * Math.Exp((value + rm * Math.Log(inlet.Pressure.Value / Atmospheric)) / Cp)
                : specification == "vapour fraction" ? 298.15 : 320.0;
            Assert.Equal(expected, inlet.Temperature.Value, 6);
            // The specified value itself must come back unchanged; only the other properties are
            // computed from it.
            Assert.Equal(value, specified.Value);
            // With kinetic energy excluded, the outlet is expected at the inlet temperature, since
            // this package's enthalpy depends on temperature alone.
            Assert.Equal(expected, Phase(pipe, 1).Temperature.Value, 6);
        }

        [Fact]
        public void PressureBoundaryThatFlowEntersTakesItsOwnSpecification()
        {
            var net = new ReverseFlow(Methane(), false);
            var solver = Solver(net.Network, net.Thermo);
            ExcludeKineticEnergy(solver);
            solver.OuterPressureTolerance = 1e-6;
            solver.Solve();
            // Gas coming in from the 300 kPa boundary gives a negative flow at Back's port 1, so
            // its negation is the inflow.
            double entering = -Flow(net.Back, 1);
            Assert.True(entering > 0.0);
            Assert.Equal(350.0, Phase(net.Back, 1).Temperature.Value, 6);
            Assert.Equal(300000.0, Pressure(net.Back, 1), 3);
            // Out's inlet is the mass-weighted mix of 1 kg/s at 300 K and the inflow at 350 K. For
            // example, an inflow of 0.5 gives (300 + 175)/1.5 ≈ 316.7 K.
            Assert.Equal((300.0 * 1.0 + 350.0 * entering) / (1.0 + entering), Phase(net.Out, 0).Temperature.Value, 4);
        }

        [Fact]
        public void MoreThanOneOutletWithoutEnergySpecificationIsRefused()
        {
            var net = new ReverseFlow(Methane(), false);
            // Erasing both boundary temperatures leaves two outlets without an energy
            // specification, so Solve throws with UndefEnergyAtPPort among its exceptions.
            Phase(net.Out, 1).Temperature.Erase();
            Phase(net.Back, 1).Temperature.Erase();
            var solver = Solver(net.Network, net.Thermo);
            var failure = Assert.Throws<Exception>(() => solver.Solve());
            Assert.Contains(solver.ArrayListFromExceptions(failure).Cast<Exception>(), e => e.Message == Resources.UndefEnergyAtPPort);
        }

        [Theory]
        [InlineData(KineticEnergyMethod.IncludeAll)]
        [InlineData(KineticEnergyMethod.DoNotInclude)]
        public void KineticEnergyLowersTheStaticTemperatureOfAFastLine(KineticEnergyMethod method)
        {
            var thermo = Methane();
            var network = new Network(thermo);
            var pipe = Line(network, 100.0, 1.0);
            Phase(pipe, 0).Temperature.Value = 300.0;
            var solver = Solver(network, thermo);
            Setting<EnumProperty>(solver, Resources.EnergyBalKE).Value = (int)method;
            solver.Solve();

            double area = Math.PI * 0.1 * 0.1 / 4.0;
            // The velocity is the 1 kg/s mass flow divided by area times density p M / (R T), at
            // each port's solved state.
            Func<int, double> velocity = port => 1.0 / area * IdealGasPropertyPackage.R * Phase(pipe, port).Temperature.Value
                / (Pressure(pipe, port) * MethaneMW);
            double drop = method == KineticEnergyMethod.IncludeAll
                ? (Math.Pow(velocity(1), 2) - Math.Pow(velocity(0), 2)) / (2.0 * Cp) : 0.0;
            Assert.Equal(300.0, Phase(pipe, 0).Temperature.Value, 9);
            Assert.Equal(300.0 - drop, Phase(pipe, 1).Temperature.Value, 0.01);
            // The drop must exceed 5 K so that the IncludeAll case differs clearly from the one
            // that excludes kinetic energy.
            Assert.True(method == KineticEnergyMethod.DoNotInclude || drop > 5.0);
        }

        [Fact]
        public void KineticEnergyCanLeaveSeparatorsOut()
        {
            var tree = new FlareTree();
            var solver = Solver(tree.Network, tree.Thermo);
            Setting<EnumProperty>(solver, Resources.EnergyBalKE).Value = (int)KineticEnergyMethod.IncludeAllNotSeparators;
            solver.Solve();
            // After Solve, the option has reached each unit op's solver model: off for the
            // separator and on for the pipe and the tee.
            Assert.False(((ISSUnitOp)tree.Drum.SolverUnitOp).IncludeKineticEnergy);
            Assert.True(((ISSUnitOp)tree.Header.SolverUnitOp).IncludeKineticEnergy);
            Assert.True(((ISSUnitOp)tree.Tee.SolverUnitOp).IncludeKineticEnergy);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DischargeFasterThanSonicChokes(bool checkChoking)
        {
            var thermo = Methane();
            var network = new Network(thermo);
            var pipe = Line(network, 10.0, 3.0);
            Phase(pipe, 0).Temperature.Value = 300.0;
            var solver = Solver(network, thermo);
            ExcludeKineticEnergy(solver);
            Setting<BooleanProperty>(solver, Resources.CheckChokedFlow).Value = checkChoking;
            solver.Solve();

            IPort outlet = pipe.PortCollection.Item(1);
            double g = 3.0 / (Math.PI * 0.1 * 0.1 / 4.0);
            // The isothermal choke pressure is p* = G sqrt(RT/M), the pressure at which the
            // velocity reaches sqrt(RT/M). It must exceed Atmospheric for this 3 kg/s case to
            // choke at all.
            double choke = g * Math.Sqrt(IdealGasPropertyPackage.R * 300.0 / MethaneMW);
            Assert.True(choke > Atmospheric);
            Assert.Equal(checkChoking, outlet.IsPortChoked);
            // The boundary still reports atmospheric pressure; when choking is checked, the choke
            // pressure is stored separately on the port.
            Assert.Equal(Atmospheric, Pressure(pipe, 1), 3);
            if (checkChoking)
            {
                Assert.Equal(choke, outlet.ChokePressure.Value, 3);
            }
            // The inlet pressure follows from the choke pressure when choking is checked and from
            // Atmospheric otherwise, with K = 0.018 × 10 / 0.1 = 1.8.
            Assert.Equal(UpstreamPressure(checkChoking ? choke : Atmospheric, 0.018 * 10.0 / 0.1, 0.1, 3.0, 300.0), Pressure(pipe, 0), 2);
        }

        [Fact]
        public void BlackOilSolvesAndRescalesAReverseFlow()
        {
            // The package is built with no compounds, and ReverseFlow passes an empty composition
            // in black-oil mode.
            var net = new ReverseFlow(new IdealGasPropertyPackage(Cp), true);
            var solver = Solver(net.Network, net.Thermo);
            ExcludeKineticEnergy(solver);
            solver.OuterPressureTolerance = 1e-6;
            string why = "";
            Assert.True(solver.IsSolvable(ref why), why);
            solver.Solve();

            var back = (IBlackOilStream)net.Back.PortCollection.Item(1).FlowStream;
            double entering = -Flow(net.Back, 1);
            Assert.True(entering > 0.0);
            // The inflow is split into phases that add up to the solved total, rescaled from the
            // 0.2 : 0.1 : 0.1 phase flows set in ReverseFlow while keeping gas to oil at 2.
            Assert.Equal(entering, back.GasMassFlowrate.Value + back.OilMassFlowrate.Value + back.WaterMassFlowrate.Value, 9);
            Assert.Equal(2.0, back.GasMassFlowrate.Value / back.OilMassFlowrate.Value, 9);
            // The volume flow must equal each phase's mass divided by its gravity times the
            // reference density used here.
            Assert.Equal(back.GasMassFlowrate.Value / (0.7 * 1.23031271157076) + back.OilMassFlowrate.Value / (0.8 * 998.94)
                + back.WaterMassFlowrate.Value / (1.0 * 998.94), back.VolumeFlowrate.Value, 9);
            // The gas molecular weight is 28.97 × 0.7 = 20.279.
            Assert.Equal(28.97 * 0.7, Phase(net.Back, 0).MolecularWeight.Value, 9);
        }

        [Fact]
        public void FlowEstimateIsUsedByTheEstimator()
        {
            var loop = new Loop();
            var solver = Solver(loop.Network, loop.Thermo);
            // The estimate puts 0.7 kg/s on Short's inlet. AnalyseOnly applies it without solving,
            // so Long takes the remaining 0.3 of the 1 kg/s.
            solver.Initialise(new ArrayList { new CPortEstimate(loop.Short.PortCollection.Item(0), 0.7) });
            solver.AnalyseOnly();
            Assert.Equal(0.7, Flow(loop.Short, 0), 6);
            Assert.Equal(0.3, Flow(loop.Long, 0), 6);

            solver.OuterPressureTolerance = 1e-6;
            // Solving from the estimate must still reach the square-root split of LoopTests, about
            // 0.634 through the short branch.
            solver.Solve();
            double share = Math.Sqrt(3.0) / (1.0 + Math.Sqrt(3.0));
            Assert.Equal(share, Flow(loop.Short, 0), 0.005 * share);
        }
    }
}
