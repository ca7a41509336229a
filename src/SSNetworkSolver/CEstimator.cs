/*
 * Estimates starting flows, pressures and molecular weights for a network of operations, then puts
 * the operations in flow order and picks tear ports. EstimateEngine nudges near-zero boundary
 * flows and seeds unknown port values. It then repeats a damped loop: UpdatePressureFlowCoeffs
 * relinearizes the pipe ops, and the equations from BuildPressureFlowEquations (and, unless a
 * black-oil stream is present, BuildMolarEquations) are solved over the shared mVariables array.
 * AnalyseEstimates walks outward from source operations to build a forward order and a tear list.
 * ReEstimateTears solves BuildPartialFlowEquations once from given tear flows and reports whether
 * the tear set changed. Both engines save boundary flows in each port's Kludge and restore them
 * before returning normally.
 */
using System;
using System.Collections;

using BelneLia.Hydraulics.Framework;
using BelneLia.Hydraulics.PropertyUtilities;

using SSNS = BelneLia.Hydraulics.SSNetworkSolver;

namespace BelneLia.Hydraulics.SSNetworkSolver
{
    /// <summary>
    /// The purpose of this object is to estimate a flowsheet that is based upon SSNSOps
    /// operations.  It does this by exploiting the abilities of each
    /// op.  It also makes attempts at detecting tears and ordering the flowsheet.
    /// </summary>
    internal class CEstimator
    {
        #region Local Variable Declarations...

            /// <summary>
            /// Network ports, each cast to CNetworkPort wherever it is read; the boundary loops
            /// read each one's port type, flow stream and Index. The second constructor rejects
            /// null.
            /// </summary>
            private ArrayList mPorts;
            /// <summary>
            /// CPortEstimate entries supplied as user flow estimates; may be null, and entries
            /// whose MassFlow equals M_EMPTY are skipped by every loop that reads them.
            /// </summary>
            private ArrayList mPortEstimates;
            /// <summary>
            /// Supplies VariableBlockSize, which turns a port Index into the first column of that
            /// port's block of variables, and VarFromPortAndType, which looks up the variable for a
            /// port.
            /// </summary>
            private SSNS.SSNetworkSolver mSolver;
            /// <summary>
            /// Multiplier applied to every CPQOp coefficient in UpdatePressureFlowCoeffs; while it
            /// equals M_EMPTY no scaling is applied.
            /// </summary>
            private double mTwoPhaseFactor;
            /// <summary>
            /// CBaseOp wrappers for the operations; each adds its own equations, and
            /// AnalyseEstimates overwrites their Analysed flags on every call.
            /// </summary>
            private ArrayList mUnitOps;
            /// <summary>
            /// The variable array handed to every CLinearEquationSet here; solved values are read
            /// back from it, and each equation addresses a column as slot plus port Index times
            /// VariableBlockSize.
            /// </summary>
            private CEstimateVariable[] mVariables;

            /// <summary>
            /// Tear list stored by ReEstimateTears and read by BuildPartialFlowEquations; while it
            /// is null that builder adds no tear equations.
            /// </summary>
            private ArrayList mEstimatedTears;

        #endregion

        #region The constructors...

        /// <summary>
        /// The constructor.
        /// </summary>
        public CEstimator()
        {
            // Leaves every reference null and the two-phase factor unset; the estimation methods
            // dereference mPorts, mUnitOps, mVariables and mSolver, so these must be filled before
            // any of them runs.
            try
            {
                mPorts = null;
                mPortEstimates = null;
                mSolver = null;
                mTwoPhaseFactor = SSConstants.M_EMPTY;
                mUnitOps = null;
                mVariables = null;

                mEstimatedTears = null;
            }
            catch (Exception Exc)
            {
                throw new Exception(AHResources.Resources.CEstConstructorFail, Exc);
            }
        }

        /// <summary>
        /// The constructor.
        /// </summary>
        internal CEstimator(ArrayList MyPorts, ArrayList MyPortEstimates,
                            ArrayList MyUnitOps, CEstimateVariable[] MyVariables,
                            SSNS.SSNetworkSolver MySolver, ArrayList MyTears)
        {
            // Only the port and unit-op lists are checked here; a null estimate list is accepted
            // because every reader tests for it.
            if ((MyPorts == null) || (MyUnitOps == null))
            {
                throw new ArgumentNullException();
            }

            try
            {
                mPorts = MyPorts;
                mPortEstimates = MyPortEstimates;
                mSolver = MySolver;
                // The two-phase factor starts unset, so pipe coefficients stay unscaled until
                // TwoPhaseFactor is assigned.
                mTwoPhaseFactor = SSConstants.M_EMPTY;
                mUnitOps = MyUnitOps;
                mVariables = MyVariables;
            }
            catch (Exception Exc)
            {
                throw new Exception(AHResources.Resources.CEstConstructorFail, Exc);
            }
        }

        #endregion

        #region Estimator related methods...

        /// <summary>
        /// Determines the order of the operations for the flowsheet by starting at source 
        /// operations and then proceeding to perform a logical trace.
        /// Returns false if not all of the operations could be ordered.
        /// </summary>
        private bool AnalyseEstimates(ArrayList MyOrdered, ArrayList MyTears,
                                      bool DoTears, bool DoOrder)
        {
            // Stays true unless some operation is never accepted into the forward order.
            bool Result = true;
            // Marks the second phase of the walk; once set it stays set, and only then are ops
            // with one inlet and two outlets accepted and torn.
            bool Recycle = false;
            int BranchCnt = -32767;
            FlowDirectionEnum MyFlowDirection = FlowDirectionEnum.Undetermined;
            int OpCnt = -32767;
            int i = -32767; 
            int j = -32767;    
            int k = -32767;
            int OpAnalysedCnt = -32767;
            int InCnt = -32767;
            double MinFlow = SSConstants.M_EMPTY;
            CNetworkPort MinPort = null;
            int MinSign = -32767;
            double MaxFlow = SSConstants.M_EMPTY;
            CNetworkPort MaxPort = null;
            int MaxSign = -32767;
            int OutCnt = -32767;
            int PortCnt = -32767;
            int ShortestBranch = -32767;
            ArrayList MyForward = null;
            IPort MyPort = null;
            CTear MyTear = null;
            ArrayList MyTears1 = null;
            CBaseOp MyUnitOp = null;
            CBaseOp MyUnitOp1 = null;
            UnitOp MyUpOp = null;
            UnitOp MyUpOp1 = null;

            try
            {
                //Cache operationCnt;
                OpCnt = mUnitOps.Count;

                // Flags live on the shared CBaseOp objects, so they are cleared first; otherwise
                // results from an earlier call would leak into this ordering.
                j = 0;
                for(; j < OpCnt; j++)
                { 
                    MyUnitOp = (CBaseOp)mUnitOps[j];
                    MyUnitOp.Analysed = false;
                }

                // MyForward gathers ops in the order they are accepted; MyTears1 is a local tear
                // list, copied to the caller only when DoTears is set, so the caller's list is
                // otherwise left untouched.
                MyForward = new ArrayList();
                MyTears1 = new ArrayList();
               
                // Each pass sweeps mUnitOps in list order. An op accepted earlier in a pass
                // already counts as an analysed upstream neighbour for ops later in the same pass,
                // so a chain listed in flow order can be accepted in a single pass.
                while(true)
                {   
                    OpAnalysedCnt = 0;
                    j = 0;
                    for(; j < OpCnt; j++)
                    {
                        MyUnitOp = (CBaseOp)mUnitOps[j];
                        if (!MyUnitOp.Analysed)
                        {
                            // Source operations need no upstream and are accepted in the first
                            // pass that reaches them.
                            if (MyUnitOp.IsSource)
                            {
                                MyUnitOp.Analysed = true;
                                MyForward.Add(MyUnitOp);
                                OpAnalysedCnt++;

                                int ConnectedPort = -32767;
                                int PCnt = -32767;
                                IPortCollection MyPortCollection = null;
                                IPort MyPort1 = null;
                                int ConnUnitOps = 0;
                                IUnitOp ConUnitOp = null;

                                // Counts the ports that have a neighbouring operation, filled in
                                // by reference through GetConnectedUnitOp.
                                ConnectedPort=0;
                                for (; ConnectedPort < MyUnitOp.UnitOp.PortCollection.Count; ConnectedPort++)
                                { 
                                    MyUnitOp.UnitOp.GetConnectedUnitOp(ConnectedPort, ref ConUnitOp);
                                
                                    if(ConUnitOp != null)
                                    {
                                        ConnUnitOps++;
                                    }
                                }
                            
                                // A connected source gets one tear, on the first OUT port in
                                // collection order, carrying that stream's current mass flow. The
                                // same index is used into Ports and PortCollection, so the two
                                // must list ports in the same order.
                                if(ConnUnitOps > 0)
                                {
                                    MyPortCollection = MyUnitOp.UnitOp.PortCollection;
                                    PCnt = MyPortCollection.Count;

                                    ConnectedPort=0;
                                    for (; ConnectedPort < PCnt;ConnectedPort++)
                                    {
                                       MyPort1 = MyPortCollection.Item(ConnectedPort);

                                       if (MyPort1.PortType == PortDirectionEnum.OUT)
                                       {
                                           MyTear = new CTear(MyUnitOp.Ports[ConnectedPort]);

                                           MyTear.MassFlow.Value = MyPort1.FlowStream.MassFlowrate.Value;
                                           MyTears1.Add(MyTear);
                                           break;
                                       }
                                    }
                                }
                                else if (ConnUnitOps == 0)
                                {
                                    // An isolated source is torn only when it has exactly two
                                    // ports and both are OUT; the tear goes on port 0 and other
                                    // isolated sources get no tear.
                                    MyPortCollection = MyUnitOp.UnitOp.PortCollection;
                                    PCnt = MyPortCollection.Count;

                                   if ((PCnt == 2) &&
                                       (MyPortCollection.Item(0).PortType == PortDirectionEnum.OUT) &&
                                       (MyPortCollection.Item(1).PortType == PortDirectionEnum.OUT))
                                   {
                                       MyTear = new CTear(MyUnitOp.Ports[0]);
                                       MyTear.MassFlow.Value = MyPortCollection.Item(0).FlowStream.MassFlowrate.Value;
                                       MyTears1.Add(MyTear);
                                   }
                                }
                            }
                            else //ALL OTHER OPERATIONS
                            {
                                // Any other operation is accepted only once its inlets trace back
                                // to already analysed operations.
                                MyUpOp = MyUnitOp.UnitOp;

                                PortCnt = MyUnitOp.Ports.Length;
                                // More than three ports aborts the whole walk; the catch below
                                // wraps the message with this method's name.
                                if (PortCnt > 3) throw new Exception(AHResources.Resources.FittingWithInvalidNumberOfPorts);
                                InCnt = 0;
                                OutCnt = 0;
                                // Sentinels of 1e+20 and -1e+20 make the first outgoing port set
                                // both MinPort and MaxPort. Comparisons use magnitudes, so MinSign
                                // and MaxSign keep each port's direction.
                                MinFlow = 1e+20;
                                MinPort = null;
                                MaxFlow = -1e+20;
                                MaxPort = null;
                                ShortestBranch = PortCnt;

                                i = 0;

                                for (; i < PortCnt; i++)
                                {

                                    MyPort = MyUnitOp.Ports[i].Port;
                                    // FlowDirectionAtPort returns the direction and, by reference,
                                    // the neighbouring operation; the loop below maps that
                                    // neighbour to its CBaseOp wrapper by reference, leaving
                                    // MyUnitOp1 null when no wrapper matches.
                                    MyFlowDirection = MyUpOp.FlowDirectionAtPort(MyPort, ref MyUpOp1);
                                    MyUnitOp1 = null;
                                    BranchCnt = mUnitOps.Count;

                                    k = 0;
                                    for (; k < BranchCnt; k++)
                                    {
                                        if (MyUpOp1 == ((CBaseOp)mUnitOps[k]).UnitOp)
                                        {
                                            MyUnitOp1 = ((CBaseOp)mUnitOps[k]);
                                            break;
                                        }
                                    }

                                    // An inlet counts only when its upstream wrapper is known and
                                    // already analysed; this gate is what makes the forward order
                                    // follow the flow.
                                    if (MyFlowDirection == FlowDirectionEnum.In)
                                    {
                                        if ((MyUnitOp1 != null) && (MyUnitOp1.Analysed))
                                        {
                                            InCnt ++;
                                        }
                                    }

                                    else if (MyFlowDirection == FlowDirectionEnum.Out)
                                    {
                                         // Outlets count whatever state the neighbour is in. With
                                         // outlet flows -3 and 2, MinPort is the port with flow 2
                                         // (MinFlow 2, MinSign 1) and MaxPort the port with flow
                                         // -3 (MaxFlow 3, MaxSign -1).
                                         OutCnt ++;
                                    
                                        if (Math.Abs(MyPort.FlowStream.MassFlowrate.Value) < MinFlow)
                                        {
                                            MinPort = MyUnitOp.Ports[i];
                                            MinFlow = Math.Abs(MyPort.FlowStream.MassFlowrate.Value);
                                            MinSign = Math.Sign(MyPort.FlowStream.MassFlowrate.Value);
                                        }

                                        if (Math.Abs(MyPort.FlowStream.MassFlowrate.Value) > MaxFlow)
                                        {
                                            MaxPort = MyUnitOp.Ports[i];
                                            MaxFlow = Math.Abs(MyPort.FlowStream.MassFlowrate.Value);
                                            MaxSign = Math.Sign(MyPort.FlowStream.MassFlowrate.Value);
                                        }
                                    }

                                    else if (MyFlowDirection == FlowDirectionEnum.Undetermined)
                                    {
                                            // A port whose direction cannot be decided aborts the
                                            // walk.
                                            throw new Exception(AHResources.Resources.UndeterminedFlowDirection);
                                    }
                                }

                                // A two-port op is accepted only with one analysed inlet and one
                                // outlet; one with two outlets or two inlets is never accepted,
                                // which leaves Result false.
                                if (PortCnt == 2)
                                {
                                    if ((InCnt == 1) && (OutCnt == 1))
                                    {
                                        MyUnitOp.Analysed = true;
                                        MyForward.Add(MyUnitOp);
                                        OpAnalysedCnt++;
                                    }

                                }
                                else //PortCnt 3 then
                                {
                                    // Two analysed inlets feeding one outlet are accepted in any
                                    // pass.
                                    if ((InCnt == 2) && (OutCnt == 1))
                                    {
                                        MyUnitOp.Analysed = true;
                                        MyForward.Add(MyUnitOp);
                                        OpAnalysedCnt++;

                                    }
                                    else if ((InCnt == 1) && (OutCnt == 2))
                                    {
                                        // One inlet and two outlets wait for the recycle phase, so
                                        // the first phase can finish everything reachable without
                                        // tearing.
                                        if (Recycle)
                                        {
                                            MyUnitOp.Analysed = true;
                                            MyForward.Add(MyUnitOp);
                                            OpAnalysedCnt++;
 
                                            //We wait until recyle otherwise we might tear on a bad port of a combiner
                                            if(MaxPort.HasMassEstimate)
                                            {
                                                // Tear choice in order: MaxPort if it carries a user
                                                // mass estimate, else MinPort if it does, else
                                                // MaxPort when its flow is positive, else MinPort.
                                                // Multiplying magnitude by sign stores the signed
                                                // stream flow.
                                                MyTear = new CTear(MaxPort);
                                                MyTear.MassFlow.Value = MaxFlow * MaxSign;
                                            }
                                            else if(MinPort.HasMassEstimate)
                                            {
                                                MyTear = new CTear(MinPort);
                                                MyTear.MassFlow.Value = MinFlow * MinSign;
                                            }
                                            else if (MaxSign > 0)
                                            {
                                                MyTear = new CTear(MaxPort);
                                                MyTear.MassFlow.Value = MaxFlow * MaxSign;
                                            }
                                            else
                                            {
                                                // Continuing the example above with no estimates:
                                                // MaxSign is -1, so the tear goes on MinPort with
                                                // flow 2 * 1 = 2.
                                                MyTear = new CTear(MinPort);
                                                MyTear.MassFlow.Value = MinFlow * MinSign;
                                            }

                                            MyTears1.Add(MyTear);
                                        }
                                    }
                                }
                            } //Else
                        }//If the Unit op is not analysed
                    }

                    //repeat until we are unable to find another op to analyse
                    if (OpAnalysedCnt <= 0)
                    { //may not be able to do a full flow path order because of a combiner
                        // When a pass accepts nothing and some ops remain, recycle mode is
                        // switched on once and the count is forced to -1, so the walk runs another
                        // pass instead of stopping.
                        if ((MyForward.Count != mUnitOps.Count) && !Recycle) 
                        {
                            Recycle = true;
                            OpAnalysedCnt = -1;
                        }

                        // Reached when a pass accepts nothing and either every op is ordered or
                        // recycle mode was already on, so a second stall ends the walk.
                        if (OpAnalysedCnt == 0)
                            break;
                    }
                }

                // An op that was never accepted, such as a two-port op with both ports flowing
                // out, makes the ordering incomplete.
                if (MyForward.Count != mUnitOps.Count)
                {
                    Result = false;
                }

                // The caller's list is cleared and refilled in acceptance order; OpAnalysedCnt is
                // reused as the index.
                if (DoOrder)
                {
                    MyOrdered.Clear();
                    for(OpAnalysedCnt = 0; OpAnalysedCnt < MyForward.Count; OpAnalysedCnt++)
                    {
                        MyOrdered.Add(MyForward[OpAnalysedCnt]);
                    }
                }
                // Same clear-and-refill for tears, so with DoTears false the caller keeps the
                // tears it passed in.
                if (DoTears)
                {
                    MyTears.Clear();
                    for (OpAnalysedCnt = 0; OpAnalysedCnt < MyTears1.Count; OpAnalysedCnt++)
                    {
                        MyTears.Add(MyTears1[OpAnalysedCnt]);
                    }
                }

                return Result;
            }
            catch (Exception ex)
            {
                // Every failure inside, including a bad port count or undetermined direction, is
                // wrapped with this method's name.
                throw new Exception(String.Format(AHResources.Resources.MethodFailure, "AnalyseEstimates"), ex);
            }
        }

        /// <summary>
        /// The top level routine for estimating the flow in a network.
        /// 
        /// Output: MyConv returns true if the flow estimate converged.
        /// </summary>
        internal SSNS.SSNetworkSolver.ModelType Estimate(ref bool MyConv, ArrayList MyForward, ArrayList Tears, Random rng)
        {
            CNetworkPort MyPort = null;
            int i = -32767;
            int j = -32767;
            double MinPress = SSConstants.M_EMPTY;
            double MyPress = SSConstants.M_EMPTY;
            IPort pPort = null;
            ArrayList PressureSpecs = null;

            SSNS.SSNetworkSolver.ModelType Result = SSNS.SSNetworkSolver.ModelType.Unknown;

            try
            {
                // Gathers the OUT and BOTH ports, the ones BuildPressureFlowEquations pins by
                // pressure.
                PressureSpecs = new ArrayList();

                j = mPorts.Count;
                i = 0;
                for(; i < j; i++)
                {
                    MyPort = (CNetworkPort)mPorts[i];
                    pPort = MyPort.Port;
                    if ((pPort.PortType == PortDirectionEnum.OUT) || (pPort.PortType == PortDirectionEnum.BOTH))
                    {
                        PressureSpecs.Add(mPorts[i]);
                    }
                }

                // Starts from the first pressure port, so at least one OUT or BOTH port must
                // exist; an empty list makes the index throw, and the catch wraps that as
                // EstimatorFail. The loop then keeps the lowest phase-0 pressure.
                MinPress = ((CNetworkPort)PressureSpecs[0]).Port.FlowStream.GetPhaseByID(0).Pressure.Value;
                j = PressureSpecs.Count;
                for (i = 1; i < j; i++)
                {
                    MyPort = (CNetworkPort)PressureSpecs[i];
                    MyPress = MyPort.Port.FlowStream.GetPhaseByID(0).Pressure.Value;
                    if(MyPort.Port.FlowStream.GetPhaseByID(0).Pressure.Value < MinPress)
                    {
                        MinPress = MyPort.Pressure;
                    }
                }

                // Both flags are true, so the caller's order and tear lists are cleared and
                // refilled by the analysis.
                Result = EstimateEngine(ref MyConv, MyForward, Tears, true, true, rng);

                return Result;

            }
            catch(Exception ex)
            {
                throw new Exception(AHResources.Resources.EstimatorFail, ex);
            }
        }

        /// <summary>
        /// This routine attempts to estimate the flows in a network using the respective
        /// op calibration methods and a localized matrix inversion to produce a n estimate
        /// of the pressures at all of the junctions based upon operational pressure drop or 
        /// pressure rise.
        /// </summary>
        internal SSNS.SSNetworkSolver.ModelType EstimateEngine(ref bool MyConv, ArrayList MyForward, ArrayList Tears,
                                                 bool DoTears, bool DoOrder, Random rng)
        {
            IFlowStream MyFlow = null;
            CNetworkPort MyPort = null;
            int i = -32767;
            int k = -32767;
            int j = -32767;
            int lj = -32767;
            double MinPressure = SSConstants.M_EMPTY;
            double PriorMyError = SSConstants.M_EMPTY;
            double MyError1 = SSConstants.M_EMPTY;
            int NumSpecPort = -32767;
            CLinearEquationSet MyC = null;
            double[] PriorValues = null;
            CPortEstimate PortEst = null;
            IPhase ProcessingPhase = null;
            CLinearEquationSet MyL = null;
            IPort pPort = null;
            SSNS.SSNetworkSolver.ModelType Result = SSNS.SSNetworkSolver.ModelType.Unknown;
            double tmp = SSConstants.M_EMPTY;
            BelneLia.Hydraulics.SSNetworkSolver.CEstimateVariable Value = null;


            try
            {
                // For each IN or BOTH port, the boundary flow is saved in Kludge before it is
                // nudged; the restore loop near the end copies it back.
                j = mPorts.Count;
                i = 0;
                for(; i < j; i++)
                {
                    MyPort = (CNetworkPort)mPorts[i];
                    pPort = MyPort.Port;
                    if ((pPort.PortType == PortDirectionEnum.IN) || (pPort.PortType == PortDirectionEnum.BOTH))
                    {
                        MyFlow = MyPort.Port.FlowStream;
                        MyPort.Kludge = MyFlow.MassFlowrate.Value;
                        // Draws until the value is at least 0.01, so each nudge 0.0001 * tmp lies
                        // between 1e-06 and 1e-04. The generator comes from the caller, so a
                        // seeded generator repeats the same nudges.
                        do
                        {
                            tmp = rng.NextDouble();
                        } while (tmp < 0.01);

                        // Zero flow becomes a small positive flow, and flows under 1e-06 are
                        // pushed further out in their own direction. With tmp 0.5, a flow of 0
                        // becomes 5e-05 and -2e-07 becomes about -5.02e-05; larger flows are left
                        // alone.
                        if (Math.Abs(MyFlow.MassFlowrate.Value) == 0)
                        {
                            MyFlow.MassFlowrate.Value = MyFlow.MassFlowrate.Value + 0.0001 * tmp;
                        }
                        else if (Math.Abs(MyFlow.MassFlowrate.Value) < 1E-06)
                        {
                            MyFlow.MassFlowrate.Value = MyFlow.MassFlowrate.Value +
                                                        0.0001 * tmp * (Math.Sign(MyFlow.MassFlowrate.Value));
                        }
                    }
                }

                // Lowest known phase-0 pressure over all ports; if none is known the 1e+10
                // sentinel remains and is used as the seed below.
                MinPressure = 1e+10;
                i = mPorts.Count;
                j = 0;
                for (; j < i; j++)
                {
                    pPort = ((CNetworkPort)mPorts[j]).Port;
                    MyFlow = pPort.FlowStream;
                    ProcessingPhase = MyFlow.GetPhaseByID(0);

                    if (!ProcessingPhase.Pressure.IsUnknown)
                    {
                        if (ProcessingPhase.Pressure.Value < MinPressure) MinPressure = ProcessingPhase.Pressure.Value;
                    }

                }

                // HasMassEstimate is recomputed on each port from the user estimates;
                // AnalyseEstimates reads it when choosing a tear port. With no estimate list the
                // flags keep whatever values they had.
                if (mPortEstimates != null)
                {
                    NumSpecPort = mPortEstimates.Count;
                    i = mPorts.Count;
                    j = 0;
                    for (; j < i; j++)
                    {
                        MyPort = (CNetworkPort)mPorts[j];
                        MyPort.HasMassEstimate = false;
                        k = 0;
                        for (; k < NumSpecPort; k++)
                        {
                            PortEst = (CPortEstimate)mPortEstimates[k];
                            if ((PortEst.MassFlow != SSConstants.M_EMPTY) && (PortEst.Port == MyPort.Port))
                            {
                                MyPort.HasMassEstimate = true;
                                break;
                            }
                        }
                    }
                }

                // One black-oil stream anywhere switches on whole-system mode. Every stream is
                // cast directly to IBlackOilStream, so a stream without that interface throws
                // here.
                bool DoAllSystem = false;
                i = mPorts.Count;
                j = 0;
                for (; j < i; j++)
                {
                    pPort = ((CNetworkPort)mPorts[j]).Port;
                    MyFlow = pPort.FlowStream;
                    if (((IBlackOilStream)MyFlow).IsBlackOil)
                    {
                        DoAllSystem = true;
                        break;
                    }
                }

                // Seeds starting values: ports that are neither IN nor BOTH get flow 1.0.
                // Molecular weight becomes 50.0 on every port in whole-system mode, otherwise 25.0
                // on those same non-inlet ports. Ports that are neither OUT nor BOTH get
                // MinPressure. BOTH ports keep their own flow and pressure.
                j = 0;
                for (; j < i; j++)
                {
                    pPort = ((CNetworkPort)mPorts[j]).Port;
                    MyFlow = pPort.FlowStream;
                    if ((pPort.PortType != PortDirectionEnum.IN) && (pPort.PortType != PortDirectionEnum.BOTH))
                    {
                        MyFlow.MassFlowrate.Value = 1.0;
                    }

                    ProcessingPhase = MyFlow.GetPhaseByID(0);
                    if (DoAllSystem)
                    {
                        ProcessingPhase.MolecularWeight.Value = 50.0;
                    }
                    else if ((pPort.PortType != PortDirectionEnum.IN) && (pPort.PortType != PortDirectionEnum.BOTH))
                    {
                        ProcessingPhase.MolecularWeight.Value = 25.0;
                    }

                    if ((pPort.PortType != PortDirectionEnum.OUT) && (pPort.PortType != PortDirectionEnum.BOTH))
                    {
                        ProcessingPhase.Pressure.Value = MinPressure;
                    }
                }

                // One history slot per variable, starting at M_EMPTY to mean no earlier value.
                j = mVariables.GetUpperBound(0) + 1;
                PriorValues = new double[j];
                for (lj = 0; lj < j; lj++)
                {
                    PriorValues[lj] = SSConstants.M_EMPTY;
                }

                // Both equation sets share mVariables and the solver's message sink; the Solver
                // property must hold a CSolver for this cast, and using disposes both sets on
                // exit.
                using(MyL = new CLinearEquationSet(AHResources.Resources.EstimatorPF, mVariables, ((CSolver)Solver).IMessages))
                {
                    using(MyC = new CLinearEquationSet(AHResources.Resources.EstimatorMoleBal, mVariables, ((CSolver)Solver).IMessages))
                    {

                        // Each Build hands the equation list to the callback, which clears it and
                        // adds fresh equations from the current stream and op state.
                        MyL.BuildCallback = new BuildCallBackType(BuildPressureFlowEquations);

                        //allow black oil streams to come through in MFP Mode
                        if (!DoAllSystem)
                        {
                            // The molar set is built and solved only without black oil, and only
                            // this set is marked Inverse.
                            MyC.BuildCallback = new BuildCallBackType(BuildMolarEquations);
                            MyC.Inverse = true;
                        }

                        MyConv = false;
                        i = 0;
                        // At most 100 damped passes; if the cap is hit MyConv stays false, but the
                        // last values are still used by the analysis below.
                        for (;i < 100;i++)
                        {
                            // Pipe coefficients depend on the current average flow, pressure and
                            // molecular weight, so they are refreshed before every pressure-flow
                            // build.
                            UpdatePressureFlowCoeffs();
                            MyL.Build();
                            MyL.Solve();
                            j = mVariables.GetUpperBound(0) + 1;
                            // Mass-flow results under 1e-06 in magnitude are pushed to 1e-06 with
                            // their sign, and an exact zero to +1e-06; for example -3e-07 becomes
                            // -1e-06. This keeps flows off zero before the relative change is
                            // taken.
                            for (lj = 0; lj < j; lj++)
                            {
                                Value=mVariables[lj];
                                if ((Value.Type == BelneLia.Hydraulics.SSNetworkSolver.CEstimateVariable.VarType.MassFlow) && (Math.Abs(Value.Value) < 1E-06))
                                {
                                    if (Math.Sign(Value.Value) == 0)
                                    {
                                        Value.Value = 1E-06;
                                    }
                                    else
                                    {
                                        Value.Value = 1E-06 * Math.Sign(Value.Value);
                                    }
                                }
                            }

                            // Molar equations are solved after the pressure-flow step, on the same
                            // variables.
                            if (!DoAllSystem)
                            {
                                MyC.Build();
                                MyC.Solve();
                            }

                            // Sentinels of -1e+10 have a large magnitude, so the first pass (i
                            // equal to 0), which skips the comparison, can never count as
                            // converged.
                            MyError1 = -1e+10;
                            PriorMyError = -1e+10;
                            j = mVariables.GetUpperBound(0) + 1;
                            if(i > 0)
                            {
                                // PriorMyError keeps the largest relative change and MyError1 the
                                // largest absolute change, both over mass-flow variables only.
                                for (lj = 0; lj < j; lj++)
                                {
                                    Value = mVariables[lj];
                                    if (Value.Type == BelneLia.Hydraulics.SSNetworkSolver.CEstimateVariable.VarType.MassFlow)
                                    {

                                        tmp = Math.Abs((Value.Value - PriorValues[lj]) / PriorValues[lj]);
                                        if (tmp > PriorMyError) PriorMyError = tmp;

                                        tmp = Math.Abs((Value.Value - PriorValues[lj]));
                                        if (tmp > MyError1) MyError1 = tmp;
                                    }
                                }
                            }

                            // Either test ends the loop. A prior of 10.0 and new value 10.0005
                            // give a relative change of 5e-05, below 1e-04, so the loop stops
                            // although the absolute change of 5e-04 is above 1e-05.
                            if(Math.Abs(PriorMyError) < 0.0001 || Math.Abs(MyError1) < 1E-05)
                            {
                                MyConv = true;
                                break;
                            }
                            // Damping step: where a history value exists, a mass flow is replaced
                            // by the mean of old and new, and that result becomes the history.
                            // Prior 2 and new 4 store 3. A mean under 1e-06 in magnitude becomes
                            // 1e-06 with the sign of the sum. Other variable types are not damped
                            // but their history is updated; variables without history record their
                            // value unless it is M_EMPTY.
                            j = mVariables.GetUpperBound(0) + 1;
                            for (lj = 0; lj < j; lj++)
                            {
                                Value = mVariables[lj];
                                if (PriorValues[lj] != SSConstants.M_EMPTY)
                                {
                                    if (Value.Type == BelneLia.Hydraulics.SSNetworkSolver.CEstimateVariable.VarType.MassFlow)
                                    {
                                        if (Math.Abs(0.5 * (PriorValues[lj] + Value.Value)) > 1E-06)
                                        {
                                            Value.Value = 0.5 * (PriorValues[lj] + Value.Value);
                                        }
                                        else
                                        {
                                            Value.Value = (PriorValues[lj] + Value.Value < 0.0) ? -1E-06 : 1E-06;
                                        }
                                    }
                                    PriorValues[lj] = Value.Value;
                                }
                                else
                                {
                                    if (Value.Value != SSConstants.M_EMPTY)
                                        PriorValues[lj] = Value.Value;
                                }
                            }
                        }
                    }
                }

                // Runs after the loop and before boundary flows are restored, so it sees the
                // nudged boundary values; its success flag is not used here.
                AnalyseEstimates(MyForward, Tears, DoTears, DoOrder);

                // When tears are not recomputed, each existing tear takes the current flow of the
                // port it refers to, matched by reference; a tear whose port is not in mPorts
                // keeps its old flow.
                if(!DoTears)
                {
                    j = mPorts.Count;
                    k = Tears.Count;
                    i = 0;
                    for(;i < k; i++)
                    {
                        int u = 0;
                        for(;u < j; u++)
                        {
                            if(((CTear)Tears[i]).Port == (CNetworkPort)mPorts[u])
                            {   
                                ((CTear)Tears[i]).MassFlow.Value = (((CNetworkPort)mPorts[u]).Port.FlowStream.MassFlowrate.Value);
                                break;
                            }
                        }
                    }
                }

                // Puts back the boundary flows saved in Kludge; this happens only when no
                // exception is thrown.
                j = mPorts.Count;
                i = 0;
                for(;i < j; i++)
                {
                    MyPort = (CNetworkPort)mPorts[i];
                    pPort = MyPort.Port;
                    if ((pPort.PortType == PortDirectionEnum.IN) || (pPort.PortType == PortDirectionEnum.BOTH))
                    {
                        MyFlow = MyPort.Port.FlowStream;
                        MyFlow.MassFlowrate.Value = MyPort.Kludge;
                    }
                }

                // No tears means SingleBranch, any tear means Network; with DoTears false this
                // reflects the caller's own list.
                if (Tears.Count == 0)
                {
                    Result = SSNS.SSNetworkSolver.ModelType.SingleBranch;
                }
                else
                {
                    Result = SSNS.SSNetworkSolver.ModelType.Network;
                }

                return Result;
            }
            catch (Exception ex)
            {
                // All failures are wrapped as EstimatorEngFail.
                throw new Exception(AHResources.Resources.EstimatorEngFail, ex);
            }
        }

        /// <summary>
        /// Re-estimates the flows from the current tears with a partial flow solution,
        /// re-analyses the network and reports whether the tears have moved.
        /// </summary>
        internal SSNS.SSNetworkSolver.InnerStatus ReEstimateTears(ref ArrayList MyForward, ref ArrayList Tears,
                                                                    bool DoTears, bool DoOrder)
        {
            IFlowStream MyFlow = null;
            CNetworkPort MyPort = null;
            int i = -32767;
            int k = -32767;
            int j = -32767;
            int NumSpecPort = -32767;
            CLinearEquationSet Les = null;
            IPort pPort = null;
            Random rng = null;
            double tmp = SSConstants.M_EMPTY;
            BelneLia.Hydraulics.SSNetworkSolver.CEstimateVariable Value = null;

            ArrayList NewTears = new ArrayList();
            ArrayList NewForward = new ArrayList();
            SSNS.SSNetworkSolver.InnerStatus Result = SSNS.SSNetworkSolver.InnerStatus.OK;
            
 
            try
            {
                //Keep the estimated tears so that BuildPartialFlowEquations can use them.
                mEstimatedTears = Tears;
                // A fresh default-seeded generator, unlike EstimateEngine, so the nudges differ
                // from call to call.
                rng = new Random();
                
                // Same save-and-nudge of boundary flows as in EstimateEngine, undone by the
                // restore loop after the analysis.
                j = mPorts.Count;
                k = 0;
                for (; k < j; k++)
                {
                    MyPort = (CNetworkPort)mPorts[k];
                    pPort = MyPort.Port;
                
                    if((pPort.PortType == PortDirectionEnum.IN) || (pPort.PortType == PortDirectionEnum.BOTH))
                    {
                        MyFlow = MyPort.Port.FlowStream;
                        MyPort.Kludge = MyFlow.MassFlowrate.Value;
                
                        do
                        {
                            tmp = rng.NextDouble();
                        } while (tmp < 0.01);
                
                        if (Math.Abs(MyFlow.MassFlowrate.Value) == 0)
                        {
                            MyFlow.MassFlowrate.Value = MyFlow.MassFlowrate.Value + 0.0001 * tmp;
                        }


                        else if (Math.Abs(MyFlow.MassFlowrate.Value) < 1E-06)
                        {
                            MyFlow.MassFlowrate.Value = MyFlow.MassFlowrate.Value +
                                                        0.0001 * tmp * (Math.Sign(MyFlow.MassFlowrate.Value));
                        }
                    }
                }
                // A single build and solve, with no coefficient refresh or damping loop; the tear
                // flows are pinned as equations by BuildPartialFlowEquations.
                using(Les = new CLinearEquationSet(AHResources.Resources.ReEstimateTears, mVariables, ((CSolver)Solver).IMessages))
                {
                    Les.BuildCallback = new BuildCallBackType(BuildPartialFlowEquations);
                    Les.Build();
                    Les.Solve();

                    // Near-zero mass flows are pushed to 1e-06 in magnitude; an exact zero goes
                    // positive because the test is for a value below zero.
                    j = mVariables.GetUpperBound(0) + 1;
                    k = 0;
                    for (; k < j; k++)
                    {
                        Value=mVariables[k];
                        if ((Value.Type == BelneLia.Hydraulics.SSNetworkSolver.CEstimateVariable.VarType.MassFlow) && (Math.Abs(Value.Value) < 1E-06))
                        {
                            Value.Value = (Value.Value < 0.0) ? -1E-06 : 1E-06;
                        }
                    }
                }

                // Tears are always recomputed into fresh lists so they can be compared with the
                // old ones; if some op cannot be ordered the status is Recycle.
                if(!AnalyseEstimates(NewForward, NewTears, true, DoOrder))
                {
                    Result = SSNS.SSNetworkSolver.InnerStatus.Recycle;
                }

                // Restores the saved boundary flows before any comparison.
                j = mPorts.Count;
                for(k = 0; k < j; k++)
                {
                    MyPort = (CNetworkPort)mPorts[k];
                    pPort = MyPort.Port;
                    if ((pPort.PortType == PortDirectionEnum.IN) || (pPort.PortType == PortDirectionEnum.BOTH))
                    {
                        MyFlow = MyPort.Port.FlowStream;
                        MyFlow.MassFlowrate.Value = MyPort.Kludge;
                    }
                }

                // Tears are compared only when ordering succeeded; on Recycle the caller's lists
                // are left as they were.
                if (Result != SSNS.SSNetworkSolver.InnerStatus.Recycle)
                {
                    // NumSpecPort is reused to hold the old tear count.
                    NumSpecPort = Tears.Count;      //To Use NumSpecPort here as a variable....
                    j = NewTears.Count;

                    // A different number of tears counts as moved without further checks.
                    if (NumSpecPort != j)
                    {
                        Result = SSNS.SSNetworkSolver.InnerStatus.TearsMoved;
                    }
                    else
                    {
                        // With equal counts, each old tear's port name must appear among the new
                        // tears. Old tears on ports A and B against new ones on A and C fail at B,
                        // giving TearsMoved.
                        for (k = 0; k < NumSpecPort; k ++)
			            {
            				bool MyChange = true;
                            for (i = 0; i < j; i++)
                            {
                                if (((CTear)Tears[k]).Port.Name.Equals(((CTear)NewTears[i]).Port.Name))
                                {
                                    MyChange = false;
                                }
                            }

                            if (MyChange)
                            {
                                Result = SSNS.SSNetworkSolver.InnerStatus.TearsMoved;
                                break;
                            }
                        }

                    }
                    // Both lists are ref parameters, so only on TearsMoved are the caller's
                    // references swapped for the new lists, each only when its flag is set.
                    if(Result == SSNS.SSNetworkSolver.InnerStatus.TearsMoved)
                    {
                        if(DoTears)
                        {
                            Tears = NewTears;
                        }
                        if(DoOrder)
                        {
                            MyForward = NewForward;
                        }
                    }
                }



                return Result;
            }
            catch (Exception ex)
            {
                throw new Exception(AHResources.Resources.EstimatorEngFail, ex);
            }
        }

        /// <summary>
        /// Builds the molar balance equations for the boundaries and the unit operations.
        /// </summary>
        internal void BuildMolarEquations(CLinearEquationSet Les)
        {
            double CompMolWt = SSConstants.M_EMPTY;
            int j = -32767;
            int k = -32767;
            int MxCol = -32767;
            IPhase MyPhase = null;

            CLinearEquationCoefficient MyCoeff = null;
            CLinearEquation MyEqn = null;
            IFlowStream MyFlowStream = null;
            IPort MyPort2 = null;
            int t = -32767;
            CEstimateVariable Value2 = null;

            IUnitOp MyUpOp = null;

            try
            {
                // Equations are cleared so each rebuild starts empty.
                Les.Equations.Clear();
                // Walks variables rather than ports, and only variables of type MolWt produce
                // boundary equations here.
                MxCol = mVariables.GetUpperBound(0) + 1;
                for(j = 0; j < MxCol; j++)
                {
                    Value2 = mVariables[j];
                    MyPort2 = Value2.Port.Port;
                    MyFlowStream = MyPort2.FlowStream;
                    MyPhase = MyFlowStream.GetPhaseByID(0);
                    // Column 4 + k * VariableBlockSize is slot 4 of port k's block, the slot that
                    // these equations set to the reciprocal of molecular weight.
                    k = Value2.Port.Index;
                    // A known inlet molecular weight is pinned as 1 / MW; an unknown one aborts
                    // the build.
                    if (MyPort2.PortType == PortDirectionEnum.IN || MyPort2.PortType == PortDirectionEnum.BOTH)
                    {
                        if (Value2.Type == CEstimateVariable.VarType.MolWt)
                        {
                            if (!MyPhase.MolecularWeight.IsUnknown)
                            {
                                MyEqn = new CLinearEquation(AHResources.Resources.BoundaryMW);

                                MyCoeff = new CLinearEquationCoefficient();
                                MyCoeff.Value = 1.0;
                                MyCoeff.VarIndex = 4 + k * mSolver.VariableBlockSize;
                                MyEqn.Coeffs.Add(MyCoeff);
                                MyEqn.RHS = 1 / MyPhase.MolecularWeight.Value;
                                Les.Equations.Add(MyEqn);
                            }
                            else
                            {
                                throw new Exception(AHResources.Resources.UndefMWAtFlowBoundary);
                            }
                        }
                    }
                    else
                    {
                        // At an OUT port with a known flow, molecular weight is pinned only when
                        // the flow sign fits the port's place on its neighbour: positive on the
                        // neighbour's port 0, negative on its port 1.
                        if ((MyPort2.PortType == PortDirectionEnum.OUT) && (Value2.Type == CEstimateVariable.VarType.MolWt))
                        {
                            if (!MyFlowStream.MassFlowrate.IsUnknown)
                            {
                                bool flag = false;
                                MyUpOp = null;
                                // The neighbour is looked up through connection 0 and then
                                // connection 1; with no neighbour, no equation is added.
                                MyPort2.GetUnitOpConnected(0, ref MyUpOp);

                                if (MyUpOp == null) MyPort2.GetUnitOpConnected(1, ref MyUpOp);
                                if (MyUpOp != null)
                                {
                                    IPortCollection MyPorts = MyUpOp.PortCollection;
                                    if (MyPorts.Item(0) == MyPort2)
                                    {
                                        if (MyFlowStream.MassFlowrate.Value > 0)
                                        {
                                            flag = true;
                                        }
                                    }
                                    else if ((MyPorts.Item(1) == MyPort2) && (MyFlowStream.MassFlowrate.Value < 0))
                                    {
                                        flag = true;
                                    }
                                }

                                if (flag)
                                {
                                    MyEqn = new CLinearEquation(AHResources.Resources.PBoundaryMW);

                                    MyCoeff = new CLinearEquationCoefficient();
                                    MyCoeff.Value = 1.0;
                                    MyCoeff.VarIndex = 4 + k * mSolver.VariableBlockSize;
                                    MyEqn.Coeffs.Add(MyCoeff);
                                    // Molecular weight is rebuilt from phase 0's composition as
                                    // the sum of compound weight times mole fraction; two
                                    // compounds of 16 and 44 at 0.5 each give 30, so the RHS is
                                    // 1/30.
                                    CompMolWt = 0;
                                    t = MyPhase.NumberOfCompounds;
                                    for (int jj = 0; jj < t; jj++)
                                    {

                                        CompMolWt = CompMolWt + MyPhase.GetComponent(jj).MolecularWeight.Value *
                                            ((IRealValue)MyPhase.ComponentMoleFractions[jj]).Value;
                                    }
                                    MyEqn.RHS = 1 / CompMolWt;
                                    Les.Equations.Add(MyEqn);
                                }
                            }
                        }
                    }
                }

                // Each operation then adds its own molar equations after the boundary ones.
                t = mUnitOps.Count;
                for (j = 0; j < t; j++)
                {
                    ((CBaseOp) mUnitOps[j]).BuildMolarEquations(Les); 
                }
            }
            catch (Exception ex)
            {
                // All failures are wrapped as BuildMoleBalEqnFail.
                throw new Exception(AHResources.Resources.BuildMoleBalEqnFail, ex);
            }
        }

        /// <summary>
        /// Builds the pressure-flow equations for the boundaries, the user flow estimates
        /// and the unit operations.
        /// </summary>
        internal void BuildPressureFlowEquations(CLinearEquationSet Les)
        {
            CLinearEquationCoefficient MyCoeff = null;
            CLinearEquation MyEqn = null;
            int j = -32767;
            int MxCol = -32767;
            CNetworkPort MyPort2 = null;
            IPhase MyPhase = null;
            CPortEstimate PortEst = null;
            IPort pPort = null;
            CEstimateVariable Value2 = null;

            try
            {
                // Rebuilt from scratch on every iteration of EstimateEngine.
                Les.Equations.Clear();

                MxCol = mPorts.Count;
                for (j = 0; j < MxCol; j++)
                {
                    MyPort2 = (CNetworkPort)mPorts[j];
                    pPort = MyPort2.Port;

                    // An inlet pins slot 0, the mass flow, to the stream's current value, which is
                    // the nudged value while EstimateEngine runs; an unknown flow aborts the
                    // build.
                    if(pPort.PortType == PortDirectionEnum.IN || pPort.PortType == PortDirectionEnum.BOTH)
                    {
                        if(!pPort.FlowStream.MassFlowrate.IsUnknown)
                        {
                            MyEqn = new CLinearEquation(AHResources.Resources.BoundaryMassFlow);

                            MyCoeff = new CLinearEquationCoefficient();
                            MyCoeff.Value = 1.0;
                            MyCoeff.VarIndex = MyPort2.Index * mSolver.VariableBlockSize;
                            MyEqn.Coeffs.Add(MyCoeff);
                            MyEqn.RHS = pPort.FlowStream.MassFlowrate.Value;
                            Les.Equations.Add(MyEqn);
                        }
                        else
                        {
                            throw new Exception(AHResources.Resources.UndefFlowAtFlowBoundary);
                        }
                    }

                    // An outlet pins slot 1 to the phase-0 pressure; a BOTH port gets both a flow
                    // and a pressure equation.
                    if (pPort.PortType == PortDirectionEnum.OUT || pPort.PortType == PortDirectionEnum.BOTH)
                    {
                        MyPhase = pPort.FlowStream.GetPhaseByID(0);
                        if(!MyPhase.Pressure.IsUnknown)
                        {
                            MyEqn = new CLinearEquation(AHResources.Resources.BoundaryPressure);

                            MyCoeff = new CLinearEquationCoefficient();
                            MyCoeff.Value = 1.0;
                            MyCoeff.VarIndex = 1 + MyPort2.Index * mSolver.VariableBlockSize;
                            MyEqn.Coeffs.Add(MyCoeff);
                            MyEqn.RHS = MyPhase.Pressure.Value;
                            Les.Equations.Add(MyEqn);
                        }
                        else
                        {
                            throw new Exception(AHResources.Resources.UndefPressAtPressBoundary);
                        }
                    }
                }

                // Each user estimate with a MassFlow other than M_EMPTY adds one more flow
                // equation; the variable found for that port supplies the port Index for the
                // column.
                if (mPortEstimates != null)
                {
                    MxCol = mPortEstimates.Count;
                    for (j = 0; j < MxCol; j++)
                    {
                        PortEst = (CPortEstimate) mPortEstimates[j];
                        if (PortEst.MassFlow != SSConstants.M_EMPTY)
                        {
                            Value2 = mSolver.VarFromPortAndType(PortEst.Port, CEstimateVariable.VarType.MassFlow);
                            MyEqn = new CLinearEquation(AHResources.Resources.UserFlowEstimate);

                            MyCoeff = new CLinearEquationCoefficient();
                            MyCoeff.Value = 1.0;
                            MyCoeff.VarIndex = Value2.Port.Index * mSolver.VariableBlockSize;
                            MyEqn.Coeffs.Add(MyCoeff);
                            MyEqn.RHS = PortEst.MassFlow;
                            Les.Equations.Add(MyEqn);
                        }
                    }
                }

                // Operations add their pressure-flow equations last.
                MxCol = mUnitOps.Count;
                for (j = 0; j < MxCol; j++)
                {
                    ((CBaseOp) mUnitOps[j]).BuildPressureFlowEquations(Les);
                }
            }
            catch (Exception ex)
            {
                // All failures are wrapped as BuildPFEqnFail.
                throw new Exception(AHResources.Resources.BuildPFEqnFail, ex);
            }            
        }


        /// <summary>
        /// Builds the one-shot set used by ReEstimateTears: inlet flows, each estimated tear's
        /// flow, and each operation's partial-flow equations, with no pressure equations.
        /// </summary>
        internal void BuildPartialFlowEquations(CLinearEquationSet Les)
        {
            CLinearEquationCoefficient MyCoeff = null;
            CLinearEquation MyEqn = null;
            int j = -32767;
            CNetworkPort MyPort2 = null;
            IPort pPort = null;
            CEstimateVariable Value2 = null;

            try
            {
                Les.Equations.Clear();

                // Same inlet flow equations as BuildPressureFlowEquations; an unknown inlet flow
                // aborts the build.
                int MxCol = mPorts.Count;
                for (j = 0; j < MxCol; j++)
                {
                    MyPort2 = (CNetworkPort)mPorts[j];
                    pPort = MyPort2.Port;

                    if (pPort.PortType == PortDirectionEnum.IN || pPort.PortType == PortDirectionEnum.BOTH)
                    {
                        if (!pPort.FlowStream.MassFlowrate.IsUnknown)
                        {
                            MyEqn = new CLinearEquation(AHResources.Resources.BoundaryMassFlow);

                            MyCoeff = new CLinearEquationCoefficient();
                            MyCoeff.Value = 1.0;
                            MyCoeff.VarIndex = MyPort2.Index * mSolver.VariableBlockSize;
                            MyEqn.Coeffs.Add(MyCoeff);
                            MyEqn.RHS = pPort.FlowStream.MassFlowrate.Value;
                            Les.Equations.Add(MyEqn);
                        }
                        else
                        {
                            throw new Exception(AHResources.Resources.UndefFlowAtFlowBoundary);
                        }
                    }
                }

                // Each stored tear pins its port's mass-flow slot to the tear's flow; a tear with
                // an unknown flow aborts, and a null list adds nothing.
                if (mEstimatedTears != null)
                {
                    MxCol = mEstimatedTears.Count;
                    for (j = 0; j < MxCol; j++)
                    {
                        CTear Tear = (CTear) mEstimatedTears[j];
                        if (!Tear.MassFlow.IsUnknown)
                        {

                            Value2 = mSolver.VarFromPortAndType(Tear.Port.Port, CEstimateVariable.VarType.MassFlow);

                            MyEqn = new CLinearEquation(AHResources.Resources.FlowEstByNLSolver);

                            MyCoeff = new CLinearEquationCoefficient();
                            MyCoeff.Value = 1.0;
                            MyCoeff.VarIndex = Value2.Port.Index * mSolver.VariableBlockSize;
                            MyEqn.Coeffs.Add(MyCoeff);
                            MyEqn.RHS = Tear.MassFlow.Value;
                            Les.Equations.Add(MyEqn);
                        }
                        else
                        {
                            throw new Exception(AHResources.Resources.UnknownFlowAtTear);
                        }

                    }
                }

                // Operations add their partial-flow equations last.
                MxCol = mUnitOps.Count;
                for (j = 0; j < MxCol; j++)
                {
                    ((CBaseOp) mUnitOps[j]).BuildPartialFlowEquations(Les);
                }
            }
            catch (Exception ex)
            {
                // All failures are wrapped as BuildPartialFlowEqnFail.
                throw new Exception(AHResources.Resources.BuildPartialFlowEqnFail, ex);
            }

        }


        //This routine aims only at updating the pressure flow coefficients prior to inversion after
        //assumming that there are flows in place.
        private void UpdatePressureFlowCoeffs()
        {
            double Diam = SSConstants.M_EMPTY;
            int j = -32767; 
            IPort MyPort1 = null;
            IPhase MyPhase = null;
            IFlowStream MyFlowStream = null;
            double MyFlow = SSConstants.M_EMPTY;
            double MW = SSConstants.M_EMPTY;
            int NumOps = -32767;
            CBaseOp MyUnitOp = null;
            CPQOp MyCompEst = null;
            double PressTmp = SSConstants.M_EMPTY;
            UnitOp pOp = null;
            IPhase pPhase = null;
            IFlowStream pFlowStream = null;

            try
            {
                // Only CPQOp operations get a coefficient; every other op is left unchanged.
                NumOps = mUnitOps.Count;
                for (j = 0; j < NumOps; j++)
                {
                    MyUnitOp = (CBaseOp) mUnitOps[j];
                    if (MyUnitOp is CPQOp)
                    {
                        MyCompEst = (CPQOp) MyUnitOp;
                        pOp = MyUnitOp.UnitOp;
                        IPortCollection PortColl = MyUnitOp.UnitOp.PortCollection;
                        // Ports 0 and 1 of the op's collection are taken as its two ends, so every
                        // CPQOp is expected to have at least two ports.
                        MyPort1 = PortColl.Item(0);
                        IPort pPort2 = PortColl.Item(1);
                
                        MyFlowStream = MyPort1.FlowStream;
                        MyPhase = MyFlowStream.GetPhaseByID(0);
                        pFlowStream = pPort2.FlowStream;
                        pPhase = pFlowStream.GetPhaseByID(0);
                        // The diameter comes from a MultiSegPipe, otherwise from a direct cast to
                        // PipeSegment; any other type throws there and is wrapped below.
                        if (pOp is BelneLia.Hydraulics.Framework.MultiSegPipe)
                        {
                            Diam = ((BelneLia.Hydraulics.Framework.MultiSegPipe) pOp).InternalDiameter.Value;

                        }
                        else
                        {
                            Diam = ((BelneLia.Hydraulics.Framework.PipeSegment) pOp).InternalDiameter.Value;
                        }
                        // Pressure, molecular weight and mass flow are each averaged over the two
                        // ends; end flows of 3 and 5 give 4.
                        PressTmp = 0.5 * (MyPhase.Pressure.Value + pPhase.Pressure.Value);
                        MW = (MyPhase.MolecularWeight.Value + pPhase.MolecularWeight.Value) * 0.5;
                        MyFlow = 0.5 * (MyFlowStream.MassFlowrate.Value + pFlowStream.MassFlowrate.Value);
                        // A zero average molecular weight is rejected before it is used as a
                        // divisor.
                        if (MW == 0)
                        {
                            throw new Exception(AHResources.Resources.ZeroMW);
                        }
                        // A grows with K and with the absolute average flow, and falls with the
                        // diameter to the fourth power, the average pressure and the average
                        // molecular weight. Doubling the flow doubles A, and halving the diameter
                        // multiplies A by 16.
                        MyCompEst.A = 8 * MyCompEst.K * 8314.2 * 288.15 /
                                      (Math.PI * Math.PI * Math.Pow(Diam, 4) * PressTmp * MW) * Math.Abs(MyFlow);

                        // The two-phase factor scales A only after it has been assigned a value
                        // other than M_EMPTY.
                        if (mTwoPhaseFactor != SSConstants.M_EMPTY)
                        {
                            MyCompEst.A *= mTwoPhaseFactor;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // All failures are wrapped with this method's name.
                throw new Exception(String.Format(AHResources.Resources.MethodFailure, "UpdatePressureFlowCoeffs"), ex);
            }
        }

        #endregion

        #region Simple Properties...

        /// <summary>
        /// Reads and replaces the port list directly; unlike the second constructor, the setter
        /// accepts null.
        /// </summary>
        public ArrayList Ports
        {
            get
            { 
                try
                {
                    return mPorts;
                }
                catch(Exception ex)
                {
                    throw ex;
                }
            }

            set
            {
                try
                {
                    mPorts = value;
                }
                catch(Exception ex)
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// The user estimate list; null is allowed and simply skipped by its readers.
        /// </summary>
        public ArrayList PortEstimates
        {
            get
            {
                try
                {
                    return mPortEstimates;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }

            set
            {
                try
                {
                    mPortEstimates = value;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// The engines cast this to CSolver for its message sink, and the builders use it for
        /// VariableBlockSize and VarFromPortAndType.
        /// </summary>
        public SSNS.SSNetworkSolver Solver
        {
            get
            {
                try
                {
                    return mSolver;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }

            set
            {
                try
                {
                    mSolver = value;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Read by UpdatePressureFlowCoeffs on every iteration, so it must be set before Estimate
        /// to take effect.
        /// </summary>
        public double TwoPhaseFactor
        {
            get
            {
                try
                {
                    return mTwoPhaseFactor;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }

            set
            {
                try
                {
                    mTwoPhaseFactor = value;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// The operation list walked by AnalyseEstimates and by every equation builder.
        /// </summary>
        public ArrayList UnitOps
        {
            get
            {
                try
                {
                    return mUnitOps;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }

            set
            {
                try
                {
                    mUnitOps = value;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Read-only; the array is supplied only through the second constructor.
        /// </summary>
        internal CEstimateVariable[] Variables
        {
            get
            {
                try
                {
                    return mVariables;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
        #endregion

    }
}
