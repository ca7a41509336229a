// Stand-in for the hydraulics host's network model (BelneLia.Hydraulics.Framework): the unit operations, the ports
// that join them, their streams and point values, and the host's plain way of building a network.
using System;
using System.Collections.Generic;
using BelneLia.Hydraulics.InterfacesForSteadyStateUnitOp;
using BelneLia.Hydraulics.PropertyUtilities;

namespace BelneLia.Hydraulics.Framework
{
    /// <summary>A port's boundary type; Internal for a port that joins two unit operations.</summary>
    public enum PortDirectionEnum
    {
        Internal = 0,
        Inlet = 1, IN = 1, Input = 1,
        Outlet = 2, OUT = 2, Output = 2,
        Bidirectional = 3, BOTH = 3, Both = 3,
        Velpres = 4,
        Boundary = 5
    }

    /// <summary>A port's role on its unit operation.</summary>
    public enum PortInOutEnum
    {
        Unknown = -1,
        PortIn = 0, Inlet = 0,
        PortOut = 1, Outlet = 1
    }

    public enum FlowDirectionEnum
    {
        Unknown = -1, Undetermined = -1,
        In = 0,
        Out = 1
    }

    public interface IHydraulicPhase : IPhase
    {
        RealValue MassFlowRate { get; }
    }

    public interface IHydraulicFlowStream : IFlowStream
    {
        int NumberOfPhases { get; }
    }

    public class Phase : IHydraulicPhase
    {
        private readonly Compound[] mCompounds;

        public Phase(Compound[] compounds, RealValue massFlow)
        {
            mCompounds = compounds;
            MassFlowRate = massFlow;
            ComponentMoleFractions = new RealValue[compounds.Length];
            ComponentMassFractions = new RealValue[compounds.Length];
            for (int i = 0; i < compounds.Length; i++)
            {
                ComponentMoleFractions[i] = new RealValue();
                ComponentMassFractions[i] = new RealValue();
            }
        }

        public RealValue MassFlowRate { get; }
        public RealValue Pressure { get; } = new RealValue();
        public RealValue Temperature { get; } = new RealValue();
        public RealValue Enthalpy { get; } = new RealValue();
        public RealValue StagnationEnthalpy { get; } = new RealValue();
        public RealValue Entropy { get; } = new RealValue();
        public RealValue MolarVapourFraction { get; } = new RealValue();
        public RealValue MolecularWeight { get; } = new RealValue();
        public RealValue[] ComponentMoleFractions { get; }
        public RealValue[] ComponentMassFractions { get; }

        public int NumberOfCompounds
        {
            get { return mCompounds.Length; }
        }

        public Compound GetComponent(int Index)
        {
            return mCompounds[Index];
        }
    }

    /// <summary>A stream with one phase, the overall phase (ID 0), that may be a black-oil stream.</summary>
    public class FlowStream : IHydraulicFlowStream, IBlackOilStream
    {
        private readonly Phase mPhase;

        public FlowStream(Compound[] compounds)
        {
            MassFlowrate = new RealValueWithCallBack();
            mPhase = new Phase(compounds, MassFlowrate);
        }

        public RealValue MassFlowrate { get; }

        public int NumberOfPhases
        {
            get { return 0; }
        }

        public bool IsBlackOil { get; set; }
        public bool IsUsingLimitedComposition { get; set; }
        public RealValue GasMassFlowrate { get; } = new RealValue();
        public RealValue OilMassFlowrate { get; } = new RealValue();
        public RealValue WaterMassFlowrate { get; } = new RealValue();
        public RealValue GasGravity { get; } = new RealValue();
        public RealValue OilGravity { get; } = new RealValue();
        public RealValue WaterGravity { get; } = new RealValue();
        public RealValue VolumeFlowrate { get; } = new RealValue();

        public IPhase GetPhaseByID(int ID)
        {
            if (ID != 0)
            {
                throw new ArgumentOutOfRangeException(nameof(ID));
            }
            return mPhase;
        }

        public IPhase GetPhaseByType(PhaseType Type)
        {
            return mPhase;
        }

        /// <summary>Copies every value of another stream of the same compounds.</summary>
        public void UpdateStreamByValue(IFlowStream Source)
        {
            FlowStream source = (FlowStream)Source;
            IsBlackOil = source.IsBlackOil;
            IsUsingLimitedComposition = source.IsUsingLimitedComposition;
            RealValue[] to = Values(), from = source.Values();
            for (int i = 0; i < to.Length; i++)
            {
                to[i].Value = from[i].Value;
            }
        }

        private RealValue[] Values()
        {
            List<RealValue> values = new List<RealValue>
            {
                MassFlowrate, mPhase.Pressure, mPhase.Temperature, mPhase.Enthalpy, mPhase.StagnationEnthalpy, mPhase.Entropy,
                mPhase.MolarVapourFraction, mPhase.MolecularWeight, GasMassFlowrate, OilMassFlowrate, WaterMassFlowrate,
                GasGravity, OilGravity, WaterGravity, VolumeFlowrate
            };
            values.AddRange(mPhase.ComponentMoleFractions);
            values.AddRange(mPhase.ComponentMassFractions);
            return values.ToArray();
        }
    }

    public interface IPointValue
    {
        IHydraulicFlowStream FlowStream { get; }
    }

    /// <summary>The stream at a point along a unit operation (the two ends of a pipe).</summary>
    public class PointValue : IPointValue
    {
        public PointValue(Compound[] compounds)
        {
            FlowStream = new FlowStream(compounds);
        }

        public IHydraulicFlowStream FlowStream { get; }
    }

    public interface IPort
    {
        IFlowStream FlowStream { get; }
        PortDirectionEnum PortType { get; set; }
        RealValue Diameter { get; }
        bool IsPortChoked { get; set; }
        RealValue ChokePressure { get; }
        void GetUnitOpConnected(int Index, ref IUnitOp UnitOp);
    }

    /// <summary>
    /// A connection, held by both unit operations it joins: (0) the one whose outlet it is, (1) the one whose inlet it is.
    /// Its mass flow is positive from (0) to (1); at a boundary, positive inwards on an inlet and outwards on an outlet.
    /// </summary>
    public class Port : IPort
    {
        internal readonly UnitOp[] mUnitOps = new UnitOp[2];

        public Port(Compound[] compounds, double diameter)
        {
            FlowStream = new FlowStream(compounds);
            Diameter = new RealValue(diameter);
        }

        public IFlowStream FlowStream { get; }
        public PortDirectionEnum PortType { get; set; }
        public RealValue Diameter { get; }
        public bool IsPortChoked { get; set; }
        public RealValue ChokePressure { get; } = new RealValue();

        public void GetUnitOpConnected(int Index, ref IUnitOp UnitOp)
        {
            UnitOp = mUnitOps[Index];
        }
    }

    public interface IPortCollection : IEnumerable<IPort>
    {
        int Count { get; }
        IPort Item(int Index);
    }

    public class PortCollection : List<IPort>, IPortCollection
    {
        public IPort Item(int Index)
        {
            return this[Index];
        }
    }

    public interface IUnitOp
    {
        string Name { get; }
        IPortCollection PortCollection { get; }
        bool Ignore { get; set; }
        IPhysicalPropertyPackage PropertyPackage { get; set; }
        object SolverUnitOp { get; set; }
        IPointValue[] PointValues { get; }
        void GetConnectedUnitOp(int Index, ref IUnitOp UnitOp);
        void WhatTypeUnitOp(ref string TypeName);
    }

    public abstract class UnitOp : IUnitOp
    {
        private readonly PortInOutEnum[] mRoles;
        private readonly double mPortDiameter;
        private readonly int mPointCount;
        private readonly PortCollection mPorts = new PortCollection();

        protected UnitOp(string name, double portDiameter, int pointCount, params PortInOutEnum[] roles)
        {
            Name = name;
            mPortDiameter = portDiameter;
            mPointCount = pointCount;
            mRoles = roles;
        }

        public string Name { get; }
        public bool Ignore { get; set; }
        public bool ExcludedBySolver { get; set; }
        public IPhysicalPropertyPackage PropertyPackage { get; set; }
        public object SolverUnitOp { get; set; }
        public IPointValue[] PointValues { get; private set; }

        public IPortCollection PortCollection
        {
            get { return mPorts; }
        }

        /// <summary>Creates the unit operation's steady-state model.</summary>
        internal abstract ISSUnitOp CreateModel();

        internal void Build(Compound[] compounds)
        {
            for (int i = 0; i < mRoles.Length; i++)
            {
                Port port = new Port(compounds, mPortDiameter);
                port.mUnitOps[mRoles[i] == PortInOutEnum.Outlet ? 0 : 1] = this;
                mPorts.Add(port);
            }
            PointValues = new IPointValue[mPointCount];
            for (int i = 0; i < mPointCount; i++)
            {
                PointValues[i] = new PointValue(compounds);
            }
        }

        internal void Join(int Index, Port port)
        {
            mPorts[Index] = port;
        }

        public void GetConnectedUnitOp(int Index, ref IUnitOp UnitOp)
        {
            UnitOp = ((Port)mPorts[Index]).mUnitOps[mRoles[Index] == PortInOutEnum.Outlet ? 1 : 0];
        }

        public void WhatTypeUnitOp(ref string TypeName)
        {
            TypeName = GetType().Name;
        }

        /// <summary>The port joins another unit operation or has a boundary type.</summary>
        public bool IsPortActive(int Index)
        {
            IUnitOp other = null;
            GetConnectedUnitOp(Index, ref other);
            return other != null || mPorts[Index].PortType != PortDirectionEnum.Internal;
        }

        public PortInOutEnum PortConnectionDirection(int Index)
        {
            return mRoles[Index];
        }

        public PortInOutEnum PortConnectionDirection(IPort Port)
        {
            int index = mPorts.IndexOf(Port);
            return index < 0 ? PortInOutEnum.Unknown : mRoles[index];
        }

        /// <summary>In when flow enters this unit operation through the port; Other is the unit operation on the far side.</summary>
        public FlowDirectionEnum FlowDirectionAtPort(IPort Port, ref UnitOp Other)
        {
            int index = mPorts.IndexOf(Port);
            IUnitOp other = null;
            GetConnectedUnitOp(index, ref other);
            Other = (UnitOp)other;
            RealValue flow = Port.FlowStream.MassFlowrate;
            if (flow.IsUnknown || flow.Value == 0.0)
            {
                return FlowDirectionEnum.Unknown;
            }
            return (flow.Value > 0.0) == (mRoles[index] == PortInOutEnum.Inlet) ? FlowDirectionEnum.In : FlowDirectionEnum.Out;
        }
    }

    public class PipeSegment : UnitOp
    {
        public PipeSegment(string name, double length, double internalDiameter)
            : base(name, internalDiameter, 2, PortInOutEnum.Inlet, PortInOutEnum.Outlet)
        {
            Length = new RealValue(length);
            InternalDiameter = new RealValue(internalDiameter);
        }

        public RealValue Length { get; }
        public RealValue InternalDiameter { get; }

        internal override ISSUnitOp CreateModel()
        {
            return new PipeSegmentSS();
        }
    }

    public class MultiSegPipe : UnitOp
    {
        public MultiSegPipe(string name, double totalLength, double internalDiameter)
            : base(name, internalDiameter, 2, PortInOutEnum.Inlet, PortInOutEnum.Outlet)
        {
            TotalLength = totalLength;
            InternalDiameter = new RealValue(internalDiameter);
        }

        public double TotalLength { get; }
        public RealValue InternalDiameter { get; }

        internal override ISSUnitOp CreateModel()
        {
            return new MultiSegPipeSS();
        }
    }

    /// <summary>A tee: inlet, outlet and a branch that is an inlet of a combining tee and an outlet of a dividing one.</summary>
    public class T_Junction : UnitOp
    {
        public T_Junction(string name, double diameter, bool combining)
            : base(name, diameter, 0, PortInOutEnum.Inlet, PortInOutEnum.Outlet, combining ? PortInOutEnum.Inlet : PortInOutEnum.Outlet)
        {
        }

        internal override ISSUnitOp CreateModel()
        {
            return new TeeSS();
        }
    }

    public class Valve : UnitOp
    {
        public Valve(string name, double portDiameter, double throatDiameter)
            : base(name, portDiameter, 0, PortInOutEnum.Inlet, PortInOutEnum.Outlet)
        {
            ThroatDiameter = new RealValue(throatDiameter);
        }

        public RealValue ThroatDiameter { get; }

        internal override ISSUnitOp CreateModel()
        {
            return new ValveSS();
        }
    }

    /// <summary>A two-port vessel.</summary>
    public class Separator : UnitOp
    {
        public Separator(string name, double portDiameter)
            : base(name, portDiameter, 0, PortInOutEnum.Inlet, PortInOutEnum.Outlet)
        {
        }

        internal override ISSUnitOp CreateModel()
        {
            return new SeparatorSS();
        }
    }

    public interface IUnitOpCollection : IReadOnlyList<UnitOp>
    {
    }

    public class UnitOpCollection : List<UnitOp>, IUnitOpCollection
    {
    }

    /// <summary>The host's network: unit operations of one fluid, joined outlet to inlet, with boundary ports.</summary>
    public class Network
    {
        private readonly IdealGasPropertyPackage mThermo;
        private readonly UnitOpCollection mUnitOps = new UnitOpCollection();

        public Network(IdealGasPropertyPackage thermo)
        {
            mThermo = thermo;
        }

        public IUnitOpCollection UnitOps
        {
            get { return mUnitOps; }
        }

        public T Add<T>(T unitOp) where T : UnitOp
        {
            unitOp.Build(mThermo.Compounds);
            mUnitOps.Add(unitOp);
            return unitOp;
        }

        /// <summary>Joins an outlet port of one unit operation to an inlet port of another: both then hold one port.</summary>
        public void Connect(UnitOp from, int outletIndex, UnitOp to, int inletIndex)
        {
            if (from.PortConnectionDirection(outletIndex) != PortInOutEnum.Outlet || to.PortConnectionDirection(inletIndex) != PortInOutEnum.Inlet)
            {
                throw new ArgumentException("A connection joins an outlet port to an inlet port");
            }
            Port port = (Port)from.PortCollection.Item(outletIndex);
            port.mUnitOps[1] = to;
            port.PortType = PortDirectionEnum.Internal;
            to.Join(inletIndex, port);
        }

        /// <summary>Makes a port a flow boundary with its mass flow and composition (mole fractions).</summary>
        public void SpecifyFlow(IPort port, double massFlow, params double[] moleFractions)
        {
            port.PortType = PortDirectionEnum.Inlet;
            port.FlowStream.MassFlowrate.Value = massFlow;
            mThermo.SetComposition(port.FlowStream, moleFractions);
        }

        /// <summary>Makes a port a pressure boundary with its pressure and composition (mole fractions).</summary>
        public void SpecifyPressure(IPort port, double pressure, params double[] moleFractions)
        {
            port.PortType = PortDirectionEnum.Outlet;
            port.FlowStream.GetPhaseByID(0).Pressure.Value = pressure;
            mThermo.SetComposition(port.FlowStream, moleFractions);
        }
    }
}
