using System;
using System.Linq;
using BelneLia.Hydraulics.Framework;
using BelneLia.Hydraulics.PropertyUtilities;
namespace BelneLia.Hydraulics.SSNetworkSolver
{
    internal class CFixedDpOp : CBaseOp
    {
        //This class contains all of the code that is specific to the fixed pressure drop object
        //This is used by the network solver to properly erect the node equations
        #region Private Data

        double[] mDp;
        int mPortCount;

        #endregion

        #region Constructors
        //Constructors
        internal CFixedDpOp(UnitOp UnitOp, SSNetworkSolver Solver)
            : base(UnitOp, Solver)
        {
            try
            {

                // The default form is a two-port drop with one value, so only index 0 is valid for
                // GetDp and SetDp, and the drop starts at zero.
                mDp = new double[1];

                mDp[0] = 0;


                mPortCount = 2;
                mPorts = new CNetworkPort[mPortCount];//Fixed to 2 ports


            }
            catch (Exception exc)
            {

                throw exc;
            }
        }

        internal CFixedDpOp(UnitOp UnitOp, int MyPortCount, SSNetworkSolver Solver)
            : base(UnitOp, Solver)
        {
            int i = -32767;
            int upperBound = -32767;
            try
            {

                if (UnitOp == null)
                {

                    throw new ArgumentNullException();
                }

                // At least two ports are required. Every equation builder pairs ports, so fewer
                // than two ports cannot be modelled.
                if (MyPortCount < 2)
                {

                    throw new Exception(AHResources.Resources.InvalidNumPorts);
                }

                try
                {
                    mPortCount = MyPortCount;

                    // One drop entry is kept per port, and new double entries already start at
                    // zero.
                    mDp = new double[mPortCount];

                    upperBound = mPortCount - 1;
                    for (i = 0; i < upperBound; i++)
                    {

                        mDp[0] = 0;
                    }


                    mPorts = new CNetworkPort[mPortCount];

                }
                catch (Exception exc)
                {

                    throw exc;
                }
            }
            catch (Exception exc)
            {

                throw exc;
            }
        }

        #endregion

        #region Internal Methods
        //Internal Methods
        internal override void BuildMolarEquations(CLinearEquationSet Les)
        {
            //This function builds the molar equations that are based on the flow rate and composition of the inlet streams
            CLinearEquationCoefficient coef = null;//Used to add coefficients to the newly created linear Equation

            double[] multipliers = null;//Used to track whether a flow rate is in or out relative to the control volume surrounding the unit op
            CLinearEquation LinearEquation = null;//Used to create and store the newly created Linear Equation
            CNetworkPort port = null;//Used to index and pull the relavent information from port data

            int i = -32767;// Used in unrolled loops

            int numberOfNonZeroMolarFlows = -32767;//Used to count the number of streams whose mass flow estimate is not zero, this used to determine if there are redunancies in the molar balance equation
            int firstNonZeroIndex = -32767;//Used to track the port with the first non-zero mass flow estimate
            int lastNonZeroIndex = -32767;//Used to track the port with the last non-zero mass flow estimate

            int numPorts = -32767;//Used to cache the number of ports on the unit operation to save time

            IPhase[] phases = null;
            IPort[] ports = null;
            IFlowStream[] flowStreams = null;

            double directionMultiplier = 0;

            try
            {

                // The array length is mPortCount as set by the constructor, so it is 2 for the
                // default constructor.
                numPorts = mPorts.GetUpperBound(0) + 1;

                multipliers = new double[numPorts];

                phases = new IPhase[numPorts];
                ports = new IPort[numPorts];
                flowStreams = new IFlowStream[numPorts];

                // This reads each port's stream and phase 0 up front, so a port without a stream
                // fails here. The failure is then rewrapped by the catch below with the class
                // name.
                for (i = 0; i < numPorts; i++)
                {

                    port = mPorts[i];
                    ports[i] = port.Port;
                    flowStreams[i] = ports[i].FlowStream;
                    phases[i] = flowStreams[i].GetPhaseByID(0);
                }


                if (numPorts == 2)
                {

                    LinearEquation = new CLinearEquation(AHResources.Resources.MoleBalFor + this.mUnitOp.Name);
                    coef = new CLinearEquationCoefficient();
                    port = mPorts[0];
                    // The coefficient is the current mass flow estimate times the port direction.
                    // The molar balance is therefore linear in the offset-4 variables, with the
                    // flow estimates held fixed for this pass.
                    coef.Value = port.Port.FlowStream.MassFlowrate.Value * this.PortDirectionMultiplier(0);
                    // Each port owns a block of mSolver.VariableBlockSize variables starting at
                    // port.Index times that size. Offset 4 is the variable used by the molar
                    // balances. For example, Index 3 with a block size of 10 gives variable 34.
                    coef.VarIndex = 4 + (port.Index * mSolver.VariableBlockSize);
                    LinearEquation.Coeffs.Add(coef);
                    coef = new CLinearEquationCoefficient();
                    port = mPorts[1];
                    coef.Value = port.Port.FlowStream.MassFlowrate.Value * this.PortDirectionMultiplier(1);
                    coef.VarIndex = 4 + (port.Index * mSolver.VariableBlockSize);
                    LinearEquation.Coeffs.Add(coef);
                    LinearEquation.RHS = 0;
                    Les.Equations.Add(LinearEquation);

                }
                else
                {

                    numberOfNonZeroMolarFlows = 0;
                    firstNonZeroIndex = -1;
                    for (i = 0; i < numPorts; i++)
                    {

                        port = mPorts[i];
                        directionMultiplier = this.PortDirectionMultiplier(i);

                        // Only ports whose signed flow, direction times the current mass flow
                        // estimate, is below zero are counted; zero or positive signed flow is not
                        // counted. Both branches store the same direction multiplier.
                        if (directionMultiplier * ports[i].FlowStream.MassFlowrate.Value >= 0.0)
                        {

                            multipliers[i] = directionMultiplier;
                        }
                        else
                        {

                            multipliers[i] = directionMultiplier;
                            numberOfNonZeroMolarFlows = numberOfNonZeroMolarFlows + 1;
                            if (numberOfNonZeroMolarFlows == 1)
                            {

                                firstNonZeroIndex = i;
                            }

                            // The second counted port is kept as lastNonZeroIndex; counted ports
                            // after the second do not change it.
                            if (numberOfNonZeroMolarFlows == 2)
                            {

                                lastNonZeroIndex = i;
                            }
                        }
                    }

                    LinearEquation = new CLinearEquation(AHResources.Resources.MoleBalFor + this.mUnitOp.Name);
                    //This for loop builds the Molar equation for this unit operation
                    for (i = 0; i < numPorts; i++)
                    {

                        coef = new CLinearEquationCoefficient();
                        port = mPorts[i];
                        coef.Value = multipliers[i] * port.Port.FlowStream.MassFlowrate.Value;
                        coef.VarIndex = 4 + (port.Index * mSolver.VariableBlockSize);
                        LinearEquation.Coeffs.Add(coef);
                    }

                    LinearEquation.RHS = 0;
                    Les.Equations.Add(LinearEquation);


                    //If the molar flow rate on the current stream arent zero on mutiple ports, then add an equality equation
                    if (numberOfNonZeroMolarFlows > 1)
                    {

                        //In this case, all of the flow rates are equal
                        LinearEquation = new CLinearEquation(AHResources.Resources.SplitterMWMatchFor + this.mUnitOp.Name);
                        coef = new CLinearEquationCoefficient();
                        port = mPorts[firstNonZeroIndex];
                        coef.Value = 1;
                        coef.VarIndex = 4 + (port.Index * mSolver.VariableBlockSize);
                        LinearEquation.Coeffs.Add(coef);

                        coef = new CLinearEquationCoefficient();
                        port = mPorts[lastNonZeroIndex];
                        coef.Value = -1;
                        coef.VarIndex = 4 + (port.Index * mSolver.VariableBlockSize);
                        LinearEquation.Coeffs.Add(coef);
                        LinearEquation.RHS = 0;
                        Les.Equations.Add(LinearEquation);
                    }
                }


            }
            catch (Exception exc)
            {

                // The original exception is kept as the inner exception, so the cause survives the
                // rewrap.
                throw new Exception(String.Format(AHResources.Resources.ErrorBuildingMoleBalEqns, "CFixedDpOp"), exc);
            }
        }

        internal override void BuildPressureFlowEquations(CLinearEquationSet Les)
        {
            //This function builds the pressure flow relation for the particular unit operation
            CLinearEquationCoefficient coef = null;//Used to add coefficients to the newly created linear Equation

            CLinearEquation LinearEquation = null;//Used to create and store the newly created Linear Equation
            Boolean[] portHasFixedRatio = null;//Used to indicate if a port has a fixed ratio, true indicates the port has a fixed dP, false means that the port does not have a fixed ratio
            CNetworkPort port = null;//Used to index and pull the relavent information from port data

            int i = -32767;// Used in unrolled loops
            int bestPortIndex = -32767;//Used to indicate the port to base the pressure drop on
            int numPorts = -32767;//Used to cache the number of ports on the unit operation to save time


            IPhase[] phases = null;
            IPort[] ports = null;
            IFlowStream[] flowStreams = null;



            try
            {

                numPorts = mPorts.GetUpperBound(0) + 1;
                portHasFixedRatio = new Boolean[numPorts];


                phases = new IPhase[numPorts];
                ports = new IPort[numPorts];
                flowStreams = new IFlowStream[numPorts];

                for (i = 0; i < numPorts; i++)
                {

                    port = mPorts[i];
                    ports[i] = port.Port;
                    flowStreams[i] = ports[i].FlowStream;
                    phases[i] = flowStreams[i].GetPhaseByID(0);
                }

                //If there are only two ports, test for treatment as a normal dp connection
                if (numPorts == 2)
                {

                    LinearEquation = new CLinearEquation(AHResources.Resources.MassBalFor + this.mUnitOp.Name);

                    coef = new CLinearEquationCoefficient();
                    port = mPorts[0];
                    coef.Value = 1 * this.PortDirectionMultiplier(0);
                    // Offset 0 of a port's block is the variable used by the mass balance. The
                    // direction multipliers make flow into and out of the unit op cancel to RHS 0.
                    coef.VarIndex = port.Index * mSolver.VariableBlockSize;
                    LinearEquation.Coeffs.Add(coef);
                    coef = new CLinearEquationCoefficient();
                    port = mPorts[1];
                    coef.Value = 1 * this.PortDirectionMultiplier(1);
                    coef.VarIndex = port.Index * mSolver.VariableBlockSize;
                    LinearEquation.Coeffs.Add(coef);
                    LinearEquation.RHS = 0;
                    Les.Equations.Add(LinearEquation);

                    LinearEquation = new CLinearEquation(AHResources.Resources.PDropFor + this.mUnitOp.Name);
                    coef = new CLinearEquationCoefficient();
                    port = mPorts[0];
                    coef.Value = 1;
                    coef.VarIndex = 1 + (port.Index * mSolver.VariableBlockSize);
                    LinearEquation.Coeffs.Add(coef);

                    coef = new CLinearEquationCoefficient();
                    port = mPorts[1];
                    coef.Value = -1;
                    coef.VarIndex = 1 + (port.Index * mSolver.VariableBlockSize);
                    LinearEquation.Coeffs.Add(coef);
                    // Offset 1 of a port's block is the variable that takes the drop: P(port 0) -
                    // P(port 1) = mDp[0]. For example, mDp[0] = 50 and P(port 1) = 1000 give
                    // P(port 0) = 1050. Only mDp[0] is used here, even when the array is longer.
                    LinearEquation.RHS = mDp[0];
                    Les.Equations.Add(LinearEquation);


                }
                else
                {

                    //This section of code builds a mass balance relationship
                    LinearEquation = new CLinearEquation(AHResources.Resources.MassBalFor + this.mUnitOp.Name);


                    for (i = 0; i < numPorts; i++)
                    {

                        coef = new CLinearEquationCoefficient();
                        port = mPorts[i];
                        coef.Value = this.PortDirectionMultiplier(i);
                        coef.VarIndex = port.Index * mSolver.VariableBlockSize;
                        LinearEquation.Coeffs.Add(coef);
                    }

                    LinearEquation.RHS = 0;
                    Les.Equations.Add(LinearEquation);



                    // The reference port is the last port without a mass estimate; ports with an
                    // estimate are marked so that they get no pressure-drop equation.
                    for (i = 0; i < numPorts; i++)
                    {

                        port = mPorts[i];
                        if (port.HasMassEstimate == true)
                        {

                            portHasFixedRatio[i] = true;
                        }
                        else
                        {

                            bestPortIndex = i;
                        }
                    }


                    // Only ports other than the reference and without a mass estimate get a
                    // pressure-drop equation, P(i) - P(ref) = mDp[i]. If every port has a mass
                    // estimate, bestPortIndex keeps its start value and no pressure-drop equation
                    // is written at all.
                    for (i = 0; i < numPorts; i++)
                    {

                        if (i != bestPortIndex)
                        {

                            if (portHasFixedRatio[i] == false)
                            {

                                LinearEquation = new CLinearEquation(AHResources.Resources.PDropFor + this.mUnitOp.Name);
                                coef = new CLinearEquationCoefficient();
                                port = mPorts[i];
                                coef.Value = 1;
                                coef.VarIndex = 1 + (port.Index * mSolver.VariableBlockSize);
                                LinearEquation.Coeffs.Add(coef);

                                coef = new CLinearEquationCoefficient();
                                port = mPorts[bestPortIndex];
                                coef.Value = -1;
                                coef.VarIndex = 1 + (port.Index * mSolver.VariableBlockSize);
                                LinearEquation.Coeffs.Add(coef);
                                // mDp is indexed by port position, so mDp[bestPortIndex] is never
                                // read; the drop of each port is measured against the reference
                                // port.
                                LinearEquation.RHS = mDp[i];
                                Les.Equations.Add(LinearEquation);
                            }
                        }
                    }
                }



            }
            catch (Exception exc)
            {

                throw new Exception(String.Format(AHResources.Resources.ErrorBuildingEqnFor, "CFixedDpOp"), exc);
            }
        }

        /// <summary>
        /// Only the mass balance is written here; no pressure-drop or molar equations are added.
        /// </summary>
        internal override void BuildPartialFlowEquations(CLinearEquationSet Les)
        {
            //This function builds the mass balance relation for the particular unit operation
            CLinearEquationCoefficient coef = null;//Used to add coefficients to the newly created linear Equation

            CLinearEquation LinearEquation = null;//Used to create and store the newly created Linear Equation
            CNetworkPort port = null;//Used to index and pull the relavent information from port data

            int i = -32767;// Used in unrolled loops
            int numPorts = -32767;//Used to cache the number of ports on the unit operation to save time


            IPhase[] phases = null;
            IPort[] ports = null;
            IFlowStream[] flowStreams = null;



            try
            {

                numPorts = mPorts.GetUpperBound(0) + 1;


                phases = new IPhase[numPorts];
                ports = new IPort[numPorts];
                flowStreams = new IFlowStream[numPorts];

                for (i = 0; i < numPorts; i++)
                {

                    port = mPorts[i];
                    ports[i] = port.Port;
                    flowStreams[i] = ports[i].FlowStream;
                    phases[i] = flowStreams[i].GetPhaseByID(0);
                }

                //If there are only two ports, test for treatment as a normal dp connection
                if (numPorts == 2)
                {

                    LinearEquation = new CLinearEquation(AHResources.Resources.MassBalFor + this.mUnitOp.Name);

                    coef = new CLinearEquationCoefficient();
                    port = mPorts[0];
                    coef.Value = 1 * this.PortDirectionMultiplier(0);
                    coef.VarIndex = port.Index * mSolver.VariableBlockSize;
                    LinearEquation.Coeffs.Add(coef);
                    coef = new CLinearEquationCoefficient();
                    port = mPorts[1];
                    coef.Value = 1 * this.PortDirectionMultiplier(1);
                    coef.VarIndex = port.Index * mSolver.VariableBlockSize;
                    LinearEquation.Coeffs.Add(coef);
                    LinearEquation.RHS = 0;
                    Les.Equations.Add(LinearEquation);

                }
                else
                {

                    //This section of code builds a mass balance relationship
                    LinearEquation = new CLinearEquation(AHResources.Resources.MassBalFor + this.mUnitOp.Name);


                    for (i = 0; i < numPorts; i++)
                    {

                        coef = new CLinearEquationCoefficient();
                        port = mPorts[i];
                        coef.Value = this.PortDirectionMultiplier(i);
                        coef.VarIndex = port.Index * mSolver.VariableBlockSize;
                        LinearEquation.Coeffs.Add(coef);
                    }

                    LinearEquation.RHS = 0;
                    Les.Equations.Add(LinearEquation);


                }
            }
            catch (Exception exc)
            {

                throw new Exception(String.Format(AHResources.Resources.ErrorBuildingEqnFor, "CFixedDpOp"), exc);
            }
        }

        /// <summary>
        /// Index must lie in 0..length of mDp - 1. With the default constructor, only 0 is valid.
        /// Out-of-range indices throw from the array access.
        /// </summary>
        internal double GetDp(int Index)
        {

            try
            {

                return mDp[Index];
            }
            catch (Exception exc)
            {

                throw exc;
            }
        }

        /// <summary>
        /// The value is stored as given with no range check. It is read as the RHS of the next
        /// pressure-drop equations that get built.
        /// </summary>
        internal void SetDp(double Dp, int Index)
        {
            try
            {

                mDp[Index] = Dp;
            }
            catch(Exception exc)
            {

                throw exc;
            }
        }   
        #endregion

        #region Internal Properties

        internal int PortCount
        {
            get
            {
                try
                {

                    return mPortCount;
                }
                catch (Exception exc)
                {

                    throw exc;
                }
            }
        }
        #endregion
    }
}
