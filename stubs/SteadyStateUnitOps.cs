// Stand-in for the host's steady-state unit-operation models (BelneLia.Hydraulics.InterfacesForSteadyStateUnitOp):
// adiabatic, isothermal ideal-gas pipes and valves, loss-free tees and separators, with kinetic energy and choking.
using System;
using BelneLia.Hydraulics.Framework;
using BelneLia.Hydraulics.PropertyUtilities;

namespace BelneLia.Hydraulics.InterfacesForSteadyStateUnitOp
{
    /// <summary>Names the port whose discharge may choke; the model says whether it did, at what pressure and enthalpy.</summary>
    public struct ChokeReport
    {
        public IPort Port;
        public bool IsChoked;
        public double Pressure;
        public double Enthalpy;
    }

    public interface ISSUnitOp
    {
        double Duty { get; }
        bool IncludeKineticEnergy { get; set; }
        bool CheckChoking { get; set; }
        void InitialiseUnitOp(UnitOp UnitOp);
        void SetRequiredAccuracy(double Accuracy);
        bool Balance(double[] Direction, bool ForceExcludeKE, bool IncludeSonicCorrectionToKE);
    }

    public interface ISSUnitOpTwoPort : ISSUnitOp
    {
        void OutletPressureCalc(ref ChokeReport Report);
        void InletPressureCalc(ref ChokeReport Report);
    }

    public interface ISSUnitOpMultiPort : ISSUnitOp
    {
        void OutletPressureCalc(int From, int To);
        void InletPressureCalc(int To, int From);
    }

    public interface ISeparatorSS : ISSUnitOpMultiPort
    {
    }

    public interface IMultiSegPipeSS : ISSUnitOpTwoPort
    {
        void SetMassFlowCallBackOnInternalPipes();
    }

    /// <summary>The balances every model shares: mass, composition and stagnation enthalpy (adiabatic, duty 0).</summary>
    public abstract class SteadyStateModel : ISSUnitOp
    {
        protected UnitOp mUnitOp;
        private double mAccuracy = 1e-6;

        public double Duty
        {
            get { return 0.0; }
        }

        public bool IncludeKineticEnergy { get; set; }
        public bool CheckChoking { get; set; }

        public void InitialiseUnitOp(UnitOp UnitOp)
        {
            mUnitOp = UnitOp;
        }

        public void SetRequiredAccuracy(double Accuracy)
        {
            mAccuracy = Accuracy;
        }

        protected IdealGasPropertyPackage Thermo
        {
            get { return (IdealGasPropertyPackage)mUnitOp.PropertyPackage; }
        }

        protected IPort Port(int Index)
        {
            return mUnitOp.PortCollection.Item(Index);
        }

        /// <summary>The flow area of a diameter, pi D^2 / 4.</summary>
        protected static double Area(double diameter)
        {
            return Math.PI * diameter * diameter / 4.0;
        }

        /// <summary>R T / M of a port's stream.</summary>
        protected static double SpecificGasConstantTimesT(IPort port)
        {
            IPhase phase = port.FlowStream.GetPhaseByID(0);
            return IdealGasPropertyPackage.R * phase.Temperature.Value / phase.MolecularWeight.Value;
        }

        /// <summary>
        /// Direction[i] is +1 for an inlet, -1 for an outlet, 0 for an inactive port. The one active port of unknown flow
        /// closes the mass balance; the entering streams are mixed by mass and carried to the leaving ports.
        /// </summary>
        public bool Balance(double[] Direction, bool ForceExcludeKE, bool IncludeSonicCorrectionToKE)
        {
            bool ke = IncludeKineticEnergy && !ForceExcludeKE;
            int unknown = -1;
            double net = 0.0;
            for (int i = 0; i < Direction.Length; i++)
            {
                RealValue flow = Port(i).FlowStream.MassFlowrate;
                if (Direction[i] == 0.0)
                {
                    continue;
                }
                if (flow.IsUnknown)
                {
                    if (unknown >= 0)
                    {
                        return false;
                    }
                    unknown = i;
                }
                else
                {
                    net += Direction[i] * flow.Value;
                }
            }
            if (unknown >= 0)
            {
                Port(unknown).FlowStream.MassFlowrate.Value = -net / Direction[unknown];
            }

            int nc = Thermo.Compounds.Length;
            double massIn = 0.0, h0 = 0.0, gas = 0.0, oil = 0.0, water = 0.0, gasGravity = 0.0, oilGravity = 0.0, waterGravity = 0.0;
            double[] massFractions = new double[nc];
            bool blackOil = false;
            for (int i = 0; i < Direction.Length; i++)
            {
                double m = Direction[i] * Port(i).FlowStream.MassFlowrate.Value;
                if (m <= 0.0)
                {
                    continue;
                }
                FlowStream stream = (FlowStream)Port(i).FlowStream;
                IPhase phase = stream.GetPhaseByID(0);
                h0 += m * EnteringStagnationEnthalpy(i, ke);
                massIn += m;
                if (stream.IsBlackOil)
                {
                    blackOil = true;
                    gas += stream.GasMassFlowrate.Value;
                    oil += stream.OilMassFlowrate.Value;
                    water += stream.WaterMassFlowrate.Value;
                    gasGravity += m * stream.GasGravity.Value;
                    oilGravity += m * stream.OilGravity.Value;
                    waterGravity += m * stream.WaterGravity.Value;
                }
                else
                {
                    for (int k = 0; k < nc; k++)
                    {
                        massFractions[k] += m * phase.ComponentMassFractions[k].Value;
                    }
                }
            }

            for (int j = 0; j < Direction.Length; j++)
            {
                double m = -Direction[j] * Port(j).FlowStream.MassFlowrate.Value;
                if (m <= 0.0)
                {
                    continue;
                }
                FlowStream stream = (FlowStream)Port(j).FlowStream;
                IPhase phase = stream.GetPhaseByID(0);
                double share = m / massIn;
                stream.IsBlackOil = blackOil;
                if (blackOil)
                {
                    stream.GasMassFlowrate.Value = gas * share;
                    stream.OilMassFlowrate.Value = oil * share;
                    stream.WaterMassFlowrate.Value = water * share;
                    stream.GasGravity.Value = gasGravity / massIn;
                    stream.OilGravity.Value = oilGravity / massIn;
                    stream.WaterGravity.Value = waterGravity / massIn;
                    Thermo.CompleteComposition(stream);
                }
                else
                {
                    double[] w = new double[nc];
                    for (int k = 0; k < nc; k++)
                    {
                        w[k] = massFractions[k] / massIn;
                    }
                    Thermo.SetMassFractions(stream, w);
                }
                phase.StagnationEnthalpy.Value = h0 / massIn;
                Thermo.FlashStream(stream, FlashType.Pressure_Temperature, phase.Pressure.Value, StaticTemperature(Port(j), h0 / massIn, ke));
            }
            return true;
        }

        /// <summary>
        /// The stagnation enthalpy of an entering stream: as the unit operation upstream left it; at a boundary, its
        /// enthalpy plus kinetic energy, or, when only its stagnation enthalpy is given, that (with the temperature it means).
        /// </summary>
        private double EnteringStagnationEnthalpy(int Index, bool ke)
        {
            IPort port = Port(Index);
            IPhase phase = port.FlowStream.GetPhaseByID(0);
            IUnitOp other = null;
            mUnitOp.GetConnectedUnitOp(Index, ref other);
            Thermo.CompleteComposition(port.FlowStream);
            if (other != null)
            {
                return phase.StagnationEnthalpy.Value;
            }
            if (phase.Enthalpy.IsUnknown)
            {
                if (phase.StagnationEnthalpy.IsUnknown)
                {
                    throw new InvalidOperationException(mUnitOp.Name + ": a stream enters with no enthalpy");
                }
                phase.Temperature.Value = StaticTemperature(port, phase.StagnationEnthalpy.Value, ke);
                return phase.StagnationEnthalpy.Value;
            }
            if (phase.Temperature.IsUnknown)
            {
                Thermo.FlashStream(port.FlowStream, FlashType.Pressure_Enthalpy, phase.Pressure.Value, phase.Enthalpy.Value);
            }
            return phase.Enthalpy.Value + KineticEnergy(port, phase.Temperature.Value, ke);
        }

        /// <summary>v^2/2 at a port, v = G / rho, rho = P M / (R T); 0 without kinetic energy.</summary>
        private double KineticEnergy(IPort port, double temperature, bool ke)
        {
            if (!ke)
            {
                return 0.0;
            }
            IPhase phase = port.FlowStream.GetPhaseByID(0);
            double v = Math.Abs(port.FlowStream.MassFlowrate.Value) / Area(port.Diameter.Value)
                * IdealGasPropertyPackage.R * temperature / (phase.Pressure.Value * phase.MolecularWeight.Value);
            return v * v / 2.0;
        }

        /// <summary>The static temperature of a port's stream of stagnation enthalpy h0: h = h0 - v^2/2 (to the required accuracy).</summary>
        private double StaticTemperature(IPort port, double h0, bool ke)
        {
            double t = Thermo.Temperature(h0);
            for (int iter = 0; ke && iter < 100; iter++)
            {
                double next = Thermo.Temperature(h0 - KineticEnergy(port, t, ke));
                bool done = Math.Abs(next - t) <= mAccuracy * t;
                t = next;
                if (done)
                {
                    break;
                }
            }
            return t;
        }
    }

    /// <summary>
    /// Isothermal ideal gas from the upstream end u to the downstream end d (by the sign of the flow):
    /// p_u^2 - p_d^2 = K G^2 R T / M, G = |m| / A, with T and M of the upstream stream.
    /// </summary>
    public abstract class TwoPortModel : SteadyStateModel, ISSUnitOpTwoPort
    {
        protected abstract double LossCoefficient { get; }
        protected abstract double FlowArea { get; }

        /// <summary>Forward march: p_d from p_u.</summary>
        public void OutletPressureCalc(ref ChokeReport Report)
        {
            March(true, ref Report);
        }

        /// <summary>Backward march: p_u from p_d, or from the choke pressure when the named discharge port chokes.</summary>
        public void InletPressureCalc(ref ChokeReport Report)
        {
            March(false, ref Report);
        }

        private void March(bool forward, ref ChokeReport report)
        {
            bool reverse = Port(0).FlowStream.MassFlowrate.Value < 0.0;
            IPort u = Port(reverse ? 1 : 0), d = Port(reverse ? 0 : 1);
            RealValue pu = u.FlowStream.GetPhaseByID(0).Pressure, pd = d.FlowStream.GetPhaseByID(0).Pressure;
            double g = Math.Abs(u.FlowStream.MassFlowrate.Value) / FlowArea;
            double drop = LossCoefficient * g * g * SpecificGasConstantTimesT(u);
            if (forward)
            {
                if (drop >= pu.Value * pu.Value)
                {
                    throw new InvalidOperationException(mUnitOp.Name + ": the pressure drop is larger than the upstream pressure");
                }
                pd.Value = Math.Sqrt(pu.Value * pu.Value - drop);
            }
            // Choked when the discharge pressure is below p* = G sqrt(R T / M).
            double pstar = g * Math.Sqrt(SpecificGasConstantTimesT(d));
            bool choked = CheckChoking && report.Port == d && pstar > pd.Value;
            if (choked)
            {
                report.IsChoked = true;
                report.Pressure = pstar;
                report.Enthalpy = d.FlowStream.GetPhaseByID(0).Enthalpy.Value;
            }
            if (!forward)
            {
                double start = choked ? pstar : pd.Value;
                pu.Value = Math.Sqrt(start * start + drop);
            }
        }
    }

    /// <summary>K = 0.018 L / D.</summary>
    public class PipeSegmentSS : TwoPortModel
    {
        protected override double LossCoefficient
        {
            get { PipeSegment pipe = (PipeSegment)mUnitOp; return 0.018 * pipe.Length.Value / pipe.InternalDiameter.Value; }
        }

        protected override double FlowArea
        {
            get { return Area(((PipeSegment)mUnitOp).InternalDiameter.Value); }
        }
    }

    /// <summary>K = 0.018 TotalLength / D.</summary>
    public class MultiSegPipeSS : TwoPortModel, IMultiSegPipeSS
    {
        protected override double LossCoefficient
        {
            get { MultiSegPipe pipe = (MultiSegPipe)mUnitOp; return 0.018 * pipe.TotalLength / pipe.InternalDiameter.Value; }
        }

        protected override double FlowArea
        {
            get { return Area(((MultiSegPipe)mUnitOp).InternalDiameter.Value); }
        }

        /// <summary>The stand-in pipe is one segment: it has no internal pipes whose mass flows to follow.</summary>
        public void SetMassFlowCallBackOnInternalPipes()
        {
        }
    }

    /// <summary>K = (A / A_throat)^2, A the port's area.</summary>
    public class ValveSS : TwoPortModel
    {
        protected override double LossCoefficient
        {
            get { double ratio = Port(0).Diameter.Value / ((Valve)mUnitOp).ThroatDiameter.Value; return Math.Pow(ratio, 4); }
        }

        protected override double FlowArea
        {
            get { return Area(Port(0).Diameter.Value); }
        }
    }

    /// <summary>No pressure loss: OutletPressureCalc(a, b) sets p_b from p_a, InletPressureCalc(a, b) p_a from p_b.</summary>
    public class TeeSS : SteadyStateModel, ISSUnitOpMultiPort
    {
        public void OutletPressureCalc(int From, int To)
        {
            Port(To).FlowStream.GetPhaseByID(0).Pressure.Value = Port(From).FlowStream.GetPhaseByID(0).Pressure.Value;
        }

        public void InletPressureCalc(int To, int From)
        {
            Port(To).FlowStream.GetPhaseByID(0).Pressure.Value = Port(From).FlowStream.GetPhaseByID(0).Pressure.Value;
        }
    }

    /// <summary>A two-port vessel, loss-free like a tee.</summary>
    public class SeparatorSS : TeeSS, ISeparatorSS
    {
    }
}
