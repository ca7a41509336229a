// Stand-in for the host's property utilities (BelneLia.Hydraulics.PropertyUtilities): values, streams, phases and an
// ideal-gas property package of named compounds with one constant cp.
using System;

namespace BelneLia.Hydraulics.PropertyUtilities
{
    public interface IRealValue
    {
        double Value { get; set; }
    }

    /// <summary>A double that may be unknown (FEMPTY).</summary>
    public class RealValue : IRealValue
    {
        public const double FEMPTY = -32767.0;

        public RealValue()
        {
            Value = FEMPTY;
        }

        public RealValue(double value)
        {
            Value = value;
        }

        public double Value { get; set; }

        public bool IsUnknown
        {
            get { return Value == FEMPTY; }
        }

        public void Erase()
        {
            Value = FEMPTY;
        }
    }

    public interface IRealValueWithCallBack : IRealValue
    {
        void DisableCallBack();
        void EnableCallBack();
    }

    /// <summary>A mass flow whose change callback the host can switch off while a solver runs.</summary>
    public class RealValueWithCallBack : RealValue, IRealValueWithCallBack
    {
        public bool IsCallBackEnabled { get; private set; } = true;

        public void DisableCallBack()
        {
            IsCallBackEnabled = false;
        }

        public void EnableCallBack()
        {
            IsCallBackEnabled = true;
        }
    }

    public enum PhaseType
    {
        Overall
    }

    public enum FlashType
    {
        Pressure_Temperature,
        Pressure_Enthalpy,
        Pressure_Entropy,
        Pressure_VapFraction
    }

    public enum FlashCalculationLevelEnum
    {
        Spec,
        Flash,
        FlashAtConstantEnthalpy,
        FlashAtFixedEnthalpyAndPressure
    }

    public class Compound
    {
        public Compound(string name, double molecularWeight)
        {
            Name = name;
            MolecularWeight = new RealValue(molecularWeight);
        }

        public string Name { get; }
        public RealValue MolecularWeight { get; }
    }

    public interface IPhase
    {
        RealValue Pressure { get; }
        RealValue Temperature { get; }
        RealValue Enthalpy { get; }
        RealValue StagnationEnthalpy { get; }
        RealValue Entropy { get; }
        RealValue MolarVapourFraction { get; }
        RealValue MolecularWeight { get; }
        RealValue[] ComponentMoleFractions { get; }
        RealValue[] ComponentMassFractions { get; }
        int NumberOfCompounds { get; }
        Compound GetComponent(int Index);
    }

    public interface IFlowStream
    {
        RealValue MassFlowrate { get; }
        IPhase GetPhaseByID(int ID);
        IPhase GetPhaseByType(PhaseType Type);
        void UpdateStreamByValue(IFlowStream Source);
    }

    public interface IBlackOilStream
    {
        bool IsBlackOil { get; set; }
        bool IsUsingLimitedComposition { get; set; }
        RealValue GasMassFlowrate { get; }
        RealValue OilMassFlowrate { get; }
        RealValue WaterMassFlowrate { get; }
        RealValue GasGravity { get; }
        RealValue OilGravity { get; }
        RealValue WaterGravity { get; }
        RealValue VolumeFlowrate { get; }
    }

    public interface IPhysicalPropertyPackage
    {
        FlashCalculationLevelEnum FlashLevel { get; set; }
        void FlashStream(IFlowStream Stream, FlashType Type, double Pressure, double Spec);
        void ReflashStreamWithSameComposition(IFlowStream Stream, FlashType Type, double Pressure, double Spec);
    }

    /// <summary>
    /// Ideal gas of named compounds with one constant cp (J/kg/K): H = cp (T - 298.15),
    /// S = cp ln(T/298.15) - (R/M) ln(P/101325), vapour fraction 1. A black-oil stream has M = 28.97 x gas gravity.
    /// </summary>
    public class IdealGasPropertyPackage : IPhysicalPropertyPackage
    {
        public const double R = 8314.46;
        public const double TRef = 298.15;
        public const double PRef = 101325.0;

        public IdealGasPropertyPackage(double cp, params Compound[] compounds)
        {
            Cp = cp;
            Compounds = compounds;
        }

        public double Cp { get; }
        public Compound[] Compounds { get; }
        public FlashCalculationLevelEnum FlashLevel { get; set; }

        /// <summary>Enters a composition by mole fractions and works out the molecular weight and mass fractions.</summary>
        public void SetComposition(IFlowStream Stream, double[] moleFractions)
        {
            IPhase phase = Stream.GetPhaseByID(0);
            for (int i = 0; i < moleFractions.Length; i++)
            {
                phase.ComponentMoleFractions[i].Value = moleFractions[i];
            }
            CompleteComposition(Stream);
        }

        /// <summary>Sets the mass fractions and the mole fractions and molecular weight that follow from them.</summary>
        public void SetMassFractions(IFlowStream Stream, double[] massFractions)
        {
            IPhase phase = Stream.GetPhaseByID(0);
            for (int i = 0; i < massFractions.Length; i++)
            {
                phase.ComponentMassFractions[i].Value = massFractions[i];
                phase.ComponentMoleFractions[i].Erase();
            }
            CompleteComposition(Stream);
        }

        /// <summary>Molecular weight and fractions from the mole fractions, or from the mass fractions when only they are known.</summary>
        public void CompleteComposition(IFlowStream Stream)
        {
            IPhase phase = Stream.GetPhaseByID(0);
            IBlackOilStream blackOil = Stream as IBlackOilStream;
            if (blackOil != null && blackOil.IsBlackOil)
            {
                phase.MolecularWeight.Value = 28.97 * blackOil.GasGravity.Value;
                return;
            }
            int n = phase.NumberOfCompounds;
            if (n == 0 || phase.ComponentMoleFractions[0].IsUnknown && phase.ComponentMassFractions[0].IsUnknown)
            {
                return;
            }
            double sum = 0.0;
            if (!phase.ComponentMoleFractions[0].IsUnknown)
            {
                for (int i = 0; i < n; i++)
                {
                    sum += phase.ComponentMoleFractions[i].Value * Compounds[i].MolecularWeight.Value;
                }
                for (int i = 0; i < n; i++)
                {
                    phase.ComponentMassFractions[i].Value = phase.ComponentMoleFractions[i].Value * Compounds[i].MolecularWeight.Value / sum;
                }
                phase.MolecularWeight.Value = sum;
            }
            else
            {
                for (int i = 0; i < n; i++)
                {
                    sum += phase.ComponentMassFractions[i].Value / Compounds[i].MolecularWeight.Value;
                }
                for (int i = 0; i < n; i++)
                {
                    phase.ComponentMoleFractions[i].Value = phase.ComponentMassFractions[i].Value / Compounds[i].MolecularWeight.Value / sum;
                }
                phase.MolecularWeight.Value = 1.0 / sum;
            }
        }

        public double Enthalpy(double temperature)
        {
            return Cp * (temperature - TRef);
        }

        public double Temperature(double enthalpy)
        {
            return TRef + enthalpy / Cp;
        }

        /// <summary>Sets the pressure and the given specification, and computes the rest; a vapour-fraction flash keeps T (298.15 K when it is unknown).</summary>
        public void FlashStream(IFlowStream Stream, FlashType Type, double Pressure, double Spec)
        {
            IPhase phase = Stream.GetPhaseByID(0);
            CompleteComposition(Stream);
            double rm = R / phase.MolecularWeight.Value;
            double t;
            switch (Type)
            {
                case FlashType.Pressure_Temperature:
                    t = Spec;
                    break;
                case FlashType.Pressure_Enthalpy:
                    t = Temperature(Spec);
                    break;
                case FlashType.Pressure_Entropy:
                    t = TRef * Math.Exp((Spec + rm * Math.Log(Pressure / PRef)) / Cp);
                    break;
                default:
                    t = phase.Temperature.IsUnknown ? TRef : phase.Temperature.Value;
                    break;
            }
            phase.Pressure.Value = Pressure;
            phase.Temperature.Value = t;
            phase.Enthalpy.Value = Enthalpy(t);
            phase.Entropy.Value = Cp * Math.Log(t / TRef) - rm * Math.Log(Pressure / PRef);
            phase.MolarVapourFraction.Value = Type == FlashType.Pressure_VapFraction ? Spec : 1.0;
        }

        public void ReflashStreamWithSameComposition(IFlowStream Stream, FlashType Type, double Pressure, double Spec)
        {
            FlashStream(Stream, Type, Pressure, Spec);
        }
    }
}
