/*
 * Solves a network of pressure-aware unit operations for boundary and internal pressures, mass
 * flows and energy. Solve resets status and builds a seeded Random. InitCalcs then wraps each
 * qualifying unit op as a CPQOp or CFixedDpOp, creates one CNetworkPort per distinct port and
 * fills the flat variable array. Analyse runs CEstimator to set starting flows, tears and a
 * forward order, and GetPressureCalcSequence decides whether pressures are evaluated from the
 * outlets or the inlets. A single branch is solved by one SolverFunction call; a looped network
 * hands tear flows to CNonLinearEquationSet, which calls SolverFunction as its residual function.
 * Inside SolverFunction, Balance and the pressure calculations alternate until pressures and
 * duties settle. IsSolvable and IsValid check connectivity, boundary specs and diameters before
 * any solve.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;


using SSEO = BelneLia.Hydraulics.InterfacesForSteadyStateUnitOp;
using SS = BelneLia.Hydraulics.Framework;
using PU = BelneLia.Hydraulics.PropertyUtilities;
using Data = BelneLia.Hydraulics.Data;
using rstr = AHResources.Resources;
using Microsoft.Win32;
using BelneLia.Hydraulics.Framework;

namespace BelneLia.Hydraulics.SSNetworkSolver
{
    /// <summary>
    /// Steady state network solver: a network of unit ops will be solved for pressures and mass flow rates.
    /// </summary>
    [System.Runtime.InteropServices.Guid("A02BEA96-E8A4-4E76-B6E7-37BF0C1D52E1")]
    [System.Runtime.InteropServices.ProgId("BelneLia.Hydraulics.SSNetworkSolver")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public class SSNetworkSolver : SS.CSolverSS, ISSNetworkSolver
    {
        #region Member variables

        /// <summary>
        /// Read and written only through the AdjustTol property; SolveLooped passes a literal true
        /// to the equation set instead of this field.
        /// </summary>
        private bool mAdjustTol;
        /// <summary>
        /// InitCalcs clears and refills this list on every solve. It gets one CPQOp for each pipe
        /// segment or multi-segment pipe and one CFixedDpOp for every other qualifying op.
        /// GetCalcUnitOp and Resequence search it by framework unit op reference.
        /// </summary>
        private ArrayList mAllUnitOps; //This list always contains calculation unitops, not the unit ops in UnitOps
        /// <summary>
        /// Shallow clone of the list given to Initialise, passed to every CEstimator; it stays null
        /// if Initialise was never called with a list.
        /// </summary>
        private ArrayList mEstimates;

        /// <summary>
        /// Balance rebuilds this list in the order the ops actually balance, and both Analyse and
        /// Balance then rebuild mReverseUnitOps as its exact reverse.
        /// </summary>
        private ArrayList mForwardUnitOps; //Unit ops added to this from inlets to outlets during iteration
        /// <summary>
        /// Incremented on every SolverFunction call, including Jacobian evaluations; Solve resets
        /// it to zero through FunctionCallCount.
        /// </summary>
        private int mFunctionCallCount = 0;
        InfoCallBackType mInnerUnitOpCallBack = null;
        /// <summary>
        /// Fraction of each inner-iteration pressure change that is kept. With 0.5, a port snapshot
        /// of 100 and a recalculated 110 becomes 105; 1.0 keeps the new value unchanged.
        /// </summary>
        private double mInnerDamper = 1.0;
        /// <summary>
        /// Passed to CNonLinearEquationSet as LoopDamper when a looped network is solved.
        /// </summary>
        private double mOuterDamper = 1.0;
        InfoCallBackType mInnerErrorCallBack = null;
        InfoCallBackType mInnerIterationCallBack = null;
        /// <summary>
        /// FEMPTY marks an error value not yet computed; Solve puts all of these sentinels back
        /// before each run.
        /// </summary>
        private double mInnerLastError = PU.RealValue.FEMPTY;
        private double mInnerLastDutyError = PU.RealValue.FEMPTY;
        /// <summary>
        /// -32767 is used throughout this class as the "not set" marker for integers and loop
        /// indices.
        /// </summary>
        private int mInnerLastIter = -32767;
        /// <summary>
        /// mInnerTol bounds the relative pressure change per port and mInnerDutyTol the relative
        /// duty change per op; the Jacobian step limits only travel to the equation set.
        /// </summary>
        private double mInnerTol = 0.0001, mInnerDutyTol = 0.01, mJacobianMaxStep = 1.0, mJacobianMinStep = 0.0001;
        private double mOuterLastError = PU.RealValue.FEMPTY;
        InfoCallBackType mOuterErrorCallBack = null;
        InfoCallBackType mOuterIterationCallBack = null;
        private int mOuterLastIter = -32767;
        /// <summary>
        /// These become the equation set's residual and variable tolerances; EchoTearErrors also
        /// stars any tee tear whose error exceeds mOuterPressTol.
        /// </summary>
        private double mOuterPressTol = 0.01, mOuterMassTol = 0.0001;
        private int mInnerIterMax = 100, mOuterIterMax = 100;
        /// <summary>
        /// One CNetworkPort per distinct framework port touched by a qualifying op, in discovery
        /// order; InitCalcs sets each port's Index to its position here.
        /// </summary>
        private ArrayList mPorts; // Network ports
        /// <summary>
        /// Returned by PartialAnalyse from CEstimator.ReEstimateTears; only TearsMoved and Recycle
        /// change what Balance does next.
        /// </summary>
        internal enum InnerStatus { OK = 0, TearsMoved = 1, Recycle = 2 };
        private int mPrintLevel = 0;
        internal enum FlowDir { Unknown = -1, In = 0, Out = 1 };
        /// <summary>
        /// Analyse returns one of these and Solve dispatches on it; Unknown, either from
        /// GetPressureCalcSequence failing or left over, makes Solve throw.
        /// </summary>
        internal enum ModelType { Unknown = 0, SingleBranch = 1, Network = 2, NoOperations = 3 };
        private ArrayList mReverseUnitOps;
        //This list holds final calculation sequence for 
        //all connected unitops from outlet to inlet. i.e the first unit
        //op in the list will have an outlet to the network boudary port  
        //and the last item will have an inlet from the network boundary
        //port.
        private ArrayList mTears; // internal unit op ports at tear locations
        /// <summary>
        /// Number of leading inner iterations in which Balance is told to exclude kinetic energy.
        /// With 2, iterations 1 and 2 pass true (1 &lt; 3, 2 &lt; 3) and iteration 3 passes false;
        /// the sonic correction flag is passed as true only while this is zero or less.
        /// </summary>
        public int DelayKEIterations { get; set; }
        /// <summary>
        /// When set, each op in the inlet sequence has its upstream stream reflashed at the
        /// downstream pressure plus the drop seen at the last snapshot, and its point pressures
        /// blanked, before its pressure calculation.
        /// </summary>
        public bool PreserveDPOnIteration { get; set; }
        /// <summary>
        /// When set, an op attached to a port whose pressure error grew since that port's previous
        /// error gets one more InletPressureCalc pass in every later inner iteration.
        /// </summary>
        public bool IterateUnitOpsOnIncreasingError { get; set; }
        /// <summary>
        /// When set, an enthalpy spec at a flow boundary is written into StagnationEnthalpy instead
        /// of driving a pressure-enthalpy flash.
        /// </summary>
        public bool SpecifyEnthalpyAsStagnation { get; set; }
        /// <summary>
        /// Cleared at the start of each Balance and filled through AddTearTee. When its count
        /// equals mTears.Count, SolverFunction takes the outer residuals from these ops' ports.
        /// </summary>
        private ArrayList mTearTees; // tee unitops that are also tears
        // Hold the operations on the pressure calc sequence.
        private CBaseOp[] mInletPUnitOps = null;
        private CBaseOp[] mOutletPUnitOps = null;
        private string mCurrentUnitOp;
        private string mMaxErrorUnitOp;
        /// <summary>
        /// When true, Solve rethrows failures wrapped as SolveFailed. When false, it returns
        /// normally after a failure, with the finally block still restoring callbacks.
        /// </summary>
        private bool mThrowOnError = true;
        /// <summary>
        /// Flat array of every port's estimate variables, laid out port after port, where each
        /// variable's VarIndex equals its position.
        /// </summary>
        private CEstimateVariable[] mVariables;

        /// <summary>
        /// Bound to OuterStatus and given to CNonLinearEquationSet so each outer iteration updates
        /// the status entries and logs a message.
        /// </summary>
        StatusCallBackType mOuterStatus;

        /// <summary>
        /// Set by NotifyAbort and cleared at the start of Solve; SolverFunction checks it before
        /// each op's pressure calculation and throws AbortedByUser.
        /// </summary>
        private bool mMustAbort = false;

        #endregion


        #region Data and Status

        protected bool mDisposed;
        /// <summary>
        /// Set by CheckBlackOil; when true, Balance rescales reverse-flowing black oil outlet
        /// streams before sweeping the ops.
        /// </summary>
        private bool mIsBlackOil = false;
        /// <summary>
        /// Set by CheckBlackOil when any port stream reports limited composition.
        /// </summary>
        private bool mIsLimited = false;
        /// <summary>
        /// Applied to every op's IncludeKineticEnergy flag at the start of each SolverFunction
        /// call.
        /// </summary>
        private KineticEnergyMethod mIncludeKE = KineticEnergyMethod.IncludeAll;
        private bool mCheckChoking = true;

        /// <summary>
        /// Zero gives a time-seeded generator; any other value makes the random flow offsets in
        /// Balance repeat from run to run.
        /// </summary>
        public int RandomSeed { get; set; }

        private SS.SolverStatusHandler mSolverStatusUpdate;
        private ModelType mModelType = ModelType.Unknown;
        private NonLinearSolverMethod mNonLinearMethod =  NonLinearSolverMethod.LevenbergMarquardt_CPR;
        #endregion
        #region Windows imports
        /// <summary>
        /// Used by SetAOSPath to change the PATH of this process only.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("Kernel32.dll", SetLastError = true)]
        public static extern bool SetEnvironmentVariable([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string lpMyName, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string lpMyValue);


        [System.Runtime.InteropServices.DllImport("User32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern int MessageBox(int h, String m, String c, int type);

        #endregion
        /// <summary>
        /// Creates the solver with its default settings.
        /// </summary>
        public SSNetworkSolver()
        {
            // Runs before any other set-up, so the PATH change from the registry is in place when
            // the rest of construction happens.
            SetAOSPath();
            mFunctionCallCount = 0;
            mThrowOnError = true;
            mPrintLevel = 0;
            mInnerUnitOpCallBack = null;
            mInnerIterationCallBack = null;
            mInnerErrorCallBack = null;
            mInnerDamper = 1.0;
            mOuterDamper = 1.0;
            mInnerIterMax = 100;
            mOuterIterMax = 100;
            mInnerTol = 0.0001;
            mInnerDutyTol = 0.01;
            mOuterPressTol = 0.01;
            mOuterMassTol = 0.0001;
            mJacobianMaxStep = 1.0;
            mJacobianMinStep = 0.0001;
            mIncludeKE = KineticEnergyMethod.IncludeAll;
            mCheckChoking = true;
            mNonLinearMethod = NonLinearSolverMethod.LevenbergMarquardt_CPR;

            // Initialize done and todo unitop lists
            mAllUnitOps = new ArrayList();
            mForwardUnitOps = new ArrayList();
            mPorts = new ArrayList();
            mReverseUnitOps = new ArrayList();
            mTears = new ArrayList();
            mTearTees = new ArrayList();
            mInletPUnitOps = null;
            mOutletPUnitOps = null;

            // Clear callback methods:
            mOuterErrorCallBack = null;
            mOuterIterationCallBack = null;

            //Initialize data and status
            BuildDataProperties();
            // BuildStatusProperties must run before the writes below, which rely on its order: 0
            // inner iteration, 1 inner pressure error, 2 inner energy error, 3 outer iteration, 4
            // outer error, 5 current op, 6 largest-error op.
            BuildStatusProperties();

            // Bound once here and reused by every looped solve.
            mOuterStatus = new StatusCallBackType(this.OuterStatus);

            mInnerLastError = PU.RealValue.FEMPTY;
            mInnerLastDutyError = PU.RealValue.FEMPTY;
            mInnerLastIter = -32767;
            mOuterLastError = PU.RealValue.FEMPTY;
            mOuterLastIter = -32767;

            ((solverStatus[0]) as Data.IntegerProperty).Value = mInnerLastIter;
            ((solverStatus[1]) as Data.RealProperty).Value = mInnerLastError;
            ((solverStatus[2]) as Data.RealProperty).Value = mInnerLastDutyError;
            ((solverStatus[3]) as Data.IntegerProperty).Value = mOuterLastIter;
            ((solverStatus[4]) as Data.RealProperty).Value = mOuterLastError;
            ((solverStatus[5]) as Data.StringProperty).Value = mCurrentUnitOp;
            ((solverStatus[6]) as Data.StringProperty).Value = mMaxErrorUnitOp;

            // Message log that DiagnosticMessage writes to and that IsSolvable clears.
            mIMessages = new SS.HYSYSMessageLog(this);

            // Initialize base class
            mIsBlackOilSupported = true;
            mIsCompositionalSupported = true;
            mPhasesSupported = 3;
            mIsPVTTableSupported = false;
        }

        /// <summary>
        /// Object destructor
        /// </summary>
        ~SSNetworkSolver()
        {
            // The finalizer path passes false.
            Dispose(false);
        }

        /// <summary>
        /// Cleans the object up.
        /// </summary>
        /// <param name="Disposing">Is the garbage collector running?</param>
        protected virtual void Dispose(bool Disposing)
        {
            if (!mDisposed)
            {
            }
            mDisposed = true;
        }

        /// <summary>
        /// Calls SuppressFinalize after disposing so that the finalizer does not run Dispose(false)
        /// a second time.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Builds the fifteen user-editable entries in a fixed order, each wired to a setter so
        /// that an edit updates the matching field. Each handler is attached before Value is
        /// assigned, so the initial assignment runs the setter and writes the default straight
        /// back. Any failure is wrapped as DataPropBuildFail.
        /// </summary>
        private void BuildDataProperties()
        {
            try
            {
                Data.IntegerProperty iprop = null;
                Data.RealProperty rprop = null;
                Data.EnumProperty eprop = null;
                Data.BooleanProperty bprop = null;

                propertyCollection = new Data.Properties();

                iprop = new Data.IntegerProperty();
                iprop.Description = rstr.MaxInnerIter;
                iprop.VarType = "Count";
                iprop.AfterValueChanged += new
                    Data.ValueChangeHandler(SetInnerIter);
                iprop.Value = mInnerIterMax;
                propertyCollection.Add(iprop);

                rprop = new Data.RealProperty();
                rprop.Description = rstr.InnerPTol;
                rprop.VarType = "Error";
                rprop.AfterValueChanged += new
                    Data.ValueChangeHandler(SetInnerTol);
                rprop.Value = mInnerTol;
                propertyCollection.Add(rprop);

                rprop = new Data.RealProperty();
                rprop.Description = rstr.InnerDampingFactor;
                rprop.VarType = "Fraction";
                rprop.AfterValueChanged += new
                    Data.ValueChangeHandler(SetInnerDamper);
                rprop.Value = mInnerDamper;
                propertyCollection.Add(rprop);

                iprop = new Data.IntegerProperty();
                iprop.Description = rstr.MaxOuterIter;
                iprop.VarType = "Count";
                iprop.AfterValueChanged += new
                    Data.ValueChangeHandler(SetOuterIter);
                iprop.Value = mOuterIterMax;
                propertyCollection.Add(iprop);

                rprop = new Data.RealProperty(); 
                rprop.Description = rstr.OuterTol;
                rprop.VarType = "Error";
                rprop.AfterValueChanged += new
                    Data.ValueChangeHandler(SetOuterPressTol);
                rprop.Value = mOuterPressTol;
                propertyCollection.Add(rprop);

                rprop = new Data.RealProperty();
                rprop.Description = rstr.MinJacStep;
                rprop.VarType = "MassFlow";
                rprop.AfterValueChanged += new
                    Data.ValueChangeHandler(SetJacobianMinStep);
                rprop.Value = mJacobianMinStep;
                propertyCollection.Add(rprop);

                rprop = new Data.RealProperty();
                rprop.Description = rstr.MaxJacStep;
                rprop.VarType = "MassFlow";
                rprop.AfterValueChanged += new
                    Data.ValueChangeHandler(SetJacobianMaxStep);
                rprop.Value = mJacobianMaxStep;
                propertyCollection.Add(rprop);

                // The integer keys are the KineticEnergyMethod values, so SetKineticEnergyMethod
                // can cast the stored value back directly.
                Data.EnumValues enumValKE = new Data.EnumValues();
                enumValKE.Add(((int)(KineticEnergyMethod.IncludeAll)), rstr.IncludeForAll);
                enumValKE.Add(((int)(KineticEnergyMethod.IncludeAllNotSeparators)), rstr.IncludeForAllExceptSep);
                enumValKE.Add(((int)(KineticEnergyMethod.DoNotInclude)), rstr.DoNotInclude);
                eprop = new Data.EnumProperty(enumValKE, (int)mIncludeKE);
                eprop.Description = rstr.EnergyBalKE;
                eprop.AfterValueChanged += new Data.ValueChangeHandler(SetKineticEnergyMethod);
                propertyCollection.Add(eprop);

                bprop = new Data.BooleanProperty(mCheckChoking);
                bprop.Description = rstr.CheckChokedFlow;
                bprop.AfterValueChanged += new
                    Data.ValueChangeHandler(SetChokingCheck);
                propertyCollection.Add(bprop);

                rprop = new Data.RealProperty();
                rprop.Description = rstr.InnerDutyTol;
                rprop.VarType = "Error";
                rprop.AfterValueChanged += new
                    Data.ValueChangeHandler(SetInnerDutyTol);
                rprop.Value = mInnerDutyTol;
                propertyCollection.Add(rprop);

                Data.EnumValues enumVal = new Data.EnumValues();
                enumVal.Add(((int)(NonLinearSolverMethod.NewtonLineSearch)), rstr.NewtonLine);
                enumVal.Add(((int)(NonLinearSolverMethod.NewtonHybrid)), rstr.NewtonHybrid);
                enumVal.Add(((int)(NonLinearSolverMethod.FastNewton)), rstr.FastNewton);
                enumVal.Add(((int)(NonLinearSolverMethod.LevenbergMarquardt)), rstr.LevenbergMarquardt);
                enumVal.Add(((int)(NonLinearSolverMethod.LevenbergMarquardt_CPR)), rstr.LevenbergMarquardtCPR);
                eprop = new Data.EnumProperty(enumVal, (int)mNonLinearMethod);
                eprop.Description = rstr.NonlinearMethod;
                eprop.AfterValueChanged += new
                    Data.ValueChangeHandler(SetNonlinearMethod);
                propertyCollection.Add(eprop);
                // add the delayke property
                Data.IntegerProperty delayKEProp = new Data.IntegerProperty(0, 0);
                delayKEProp.Description = rstr.DelayKEIterationsDescription;
                delayKEProp.AfterValueChanged += (object o, double i) => { DelayKEIterations = ((Data.IntegerProperty)o).Value; };
                propertyCollection.Add(delayKEProp);
                // add preserve dp property
                Data.BooleanProperty preDPIterProp = new Data.BooleanProperty(false);
                preDPIterProp.Description = rstr.PreserveDPDescription;
                preDPIterProp.AfterValueChanged += (object o, double i) => { PreserveDPOnIteration = ((Data.BooleanProperty)o).Value; };
                propertyCollection.Add(preDPIterProp);
                // add iterate up/down stream unitops property
                Data.BooleanProperty iterateUpDownStreamProp = new Data.BooleanProperty(false);
                iterateUpDownStreamProp.Description = rstr.IterateUnitOpsOnIncreasingErrorDescription;
                iterateUpDownStreamProp.AfterValueChanged += (object o, double i) => { IterateUnitOpsOnIncreasingError = ((Data.BooleanProperty)o).Value; };
                propertyCollection.Add(iterateUpDownStreamProp);
                // add enthalpy is stagnation property
                Data.BooleanProperty useStagnationEnthalpyProp = new Data.BooleanProperty(false);
                useStagnationEnthalpyProp.Description = rstr.SpecifyEnthalpyAsStagnationDescription;
                useStagnationEnthalpyProp.AfterValueChanged += (object o, double i) => { SpecifyEnthalpyAsStagnation = ((Data.BooleanProperty)o).Value; };
                propertyCollection.Add(useStagnationEnthalpyProp);
            }
            catch (Exception Ex)
            {
                throw new Exception(rstr.DataPropBuildFail, Ex);
            }

        }

        /// <summary>
        /// Entry positions here are the indices used by every solverStatus[n] access in this class.
        /// The handlers copy values back into the fields, so writing an entry also updates its
        /// field.
        /// </summary>
        private void BuildStatusProperties()
        {
            try
            {
                Data.IntegerProperty iprop = null;
                Data.RealProperty rprop = null;
                Data.StringProperty sprop = null;

                solverStatus = new Data.Properties();

                iprop = new Data.IntegerProperty();
                iprop.Description = rstr.InnerIter;
                iprop.VarType = "Count";
                iprop.AfterValueChanged += new
                    Data.ValueChangeHandler(SetInnerLastIter);
                iprop.Value = mInnerLastIter;
                solverStatus.Add(iprop);

                rprop = new Data.RealProperty();
                rprop.Description = rstr.InnerPError;
                rprop.VarType = "Error";
                rprop.AfterValueChanged += new
                    Data.ValueChangeHandler(SetInnerLastError);
                rprop.Value = mInnerLastError;
                solverStatus.Add(rprop);

                rprop = new Data.RealProperty();
                rprop.Description = rstr.InnerEError;
                rprop.VarType = "Error";
                rprop.AfterValueChanged += new
                    Data.ValueChangeHandler(SetInnerLastDutyError);
                rprop.Value = mInnerLastDutyError;
                solverStatus.Add(rprop);

                iprop = new Data.IntegerProperty();
                iprop.Description = rstr.OuterIter;
                iprop.VarType = "Count";
                iprop.AfterValueChanged += new
                    Data.ValueChangeHandler(SetOuterLastIter);
                iprop.Value = mOuterLastIter;
                solverStatus.Add(iprop);

                rprop = new Data.RealProperty();
                rprop.Description = rstr.OuterError;
                rprop.VarType = "Error";
                rprop.AfterValueChanged += new
                    Data.ValueChangeHandler(SetOuterLastError);
                rprop.Value = mOuterLastError;
                solverStatus.Add(rprop);

                sprop = new Data.StringProperty();
                sprop.Description = rstr.CurrentUnitOp;
                sprop.VarType = "";
                sprop.AfterValueChanged += new
                    Data.ValueChangeHandler(SetCurrentUnitOp);
                sprop.Value = "";
                solverStatus.Add(sprop);

                sprop = new Data.StringProperty();
                sprop.Description = rstr.LargestErrorUnitOp;
                sprop.VarType = "";
                sprop.AfterValueChanged += new
                    Data.ValueChangeHandler(SetMaxInnerErrorUnitOp);
                sprop.Value = "";
                solverStatus.Add(sprop);
            }
            catch (Exception Ex)
            {
                throw new Exception(rstr.StatusPropBuildFail, Ex);
            }
        }

        /// <summary>
        /// The solver offers exactly one inlet option and one outlet option for its ports.
        /// </summary>
        public override void InletOptions(ref PortDirectionEnum[] inlets)
        {
            inlets = new PortDirectionEnum[1];
            inlets[0] = PortDirectionEnum.Inlet;
        }

        public override void OutletOptions(ref PortDirectionEnum[] outlets)
        {
            outlets = new PortDirectionEnum[1];
            outlets[0] = PortDirectionEnum.Outlet;
        }

        public override string SolverName
        {
            get { return "Steady State Solver"; }
        }

        /// <summary>
        /// After the base callback, pushes a snapshot of the inner and outer loop status through
        /// UpdateStatus.
        /// </summary>
        public override void DoCallBack()
        {
            base.DoCallBack();
            UpdateStatus(GetCurrentSolverStatus());
        }

        /// <summary>
        /// Builds a fresh SSStatusEventArgs on each call, so subscribers see values as they stand
        /// at that moment.
        /// </summary>
        private SS.ISolverStatus GetCurrentSolverStatus()
        {
            return new SSStatusEventArgs
            {
                InnerLoopIteration = this.mInnerLastIter, 
                InnerLoopPressureError = this.mInnerLastError,
                InnerLoopEnergyError = this.mInnerLastDutyError,
                OuterLoopIteration = this.mOuterLastIter,
                OuterLoopError = this.mOuterLastError,
                CurrentUnitOp = this.mCurrentUnitOp,
                MaxInnerErrorUnitOp = this.mMaxErrorUnitOp
            };
        }

        /// <summary>
        /// Runs only the set-up and estimation stages of Solve. It uses an unseeded Random, so
        /// results involving random choices are not repeatable.
        /// </summary>
        public void AnalyseOnly()
        {
            //
            // Call Initcalcs and Analyze
            //
            try
            {
                InitCalcs();
                Analyse(new Random());
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
        }

        /// <summary>
        /// Runs a complete solve. Every status value is reset, the calculation wrappers are
        /// rebuilt, and the network is analysed and dispatched on its model type. The boundary
        /// energy specs are then put back on the port streams. Mass flow callbacks stay off for the
        /// whole run and are turned back on in the finally block.
        /// </summary>
        public override void Solve()
        {
                CNetworkPort fnetprt;
                int i = -32767, j = -32767;
                PU.IPhase fphs = null;
                SS.IPort frmport;
                PU.IFlowStream fstm;
                CBaseOp fcalc;
                SS.IUnitOp fop;
            try
            {
                // Disable the mass flow callbacks
                SetMassFlowCallBackStatus(false);

                mMustAbort = false;
                FunctionCallCount = 0;
                mInnerLastError = PU.RealValue.FEMPTY;
                mInnerLastDutyError = PU.RealValue.FEMPTY;
                mInnerLastIter = -32767;
                mOuterLastError = PU.RealValue.FEMPTY;
                mOuterLastIter = -32767;
                mModelType = ModelType.Unknown;

                ((solverStatus[0]) as Data.IntegerProperty).Value = mInnerLastIter;
                ((solverStatus[1]) as Data.RealProperty).Value = mInnerLastError;
                ((solverStatus[2]) as Data.RealProperty).Value = mInnerLastDutyError;
                ((solverStatus[3]) as Data.IntegerProperty).Value = mOuterLastIter;
                ((solverStatus[4]) as Data.RealProperty).Value = mOuterLastError;
                ((solverStatus[5]) as Data.StringProperty).Value = mCurrentUnitOp;
                ((solverStatus[6]) as Data.StringProperty).Value = mMaxErrorUnitOp;
                // Publishes the reset values before any work starts.
                DoCallBack();

                // Create a random number generator that will be used for all seeding,
                // This will be needed when we want to be able to repeat random results.
                Random rng = null;
                if (RandomSeed == 0)
                {
                    rng = new Random();
                }
                else
                {
                    rng = new Random(RandomSeed);
                }

                // Must come before Analyse, which reads mPorts, mAllUnitOps and mVariables as
                // InitCalcs leaves them.
                InitCalcs();

                // Analyze
                mModelType = Analyse(rng);

                mInletPUnitOps = null;
                mOutletPUnitOps = null;
                // On failure GetPressureCalcSequence has already posted an error, and the Unknown
                // type set here makes the dispatch below throw UnknownStructure.
                if (!GetPressureCalcSequence(ref mInletPUnitOps, ref mOutletPUnitOps))
                {
                    mModelType = ModelType.Unknown;
                }

                j = mAllUnitOps.Count;

                // Initialize the unitops..
                for (i = 0; i < j; i++)
                {
                    // Each solver-side op is initialised after analysis and before any balance or
                    // pressure calculation.
                    fcalc = ((CBaseOp)(mAllUnitOps[i]));
                    ((fcalc.UnitOp.SolverUnitOp) as SSEO.ISSUnitOp).InitialiseUnitOp(fcalc.UnitOp);
                }

                // Check if any of the streams are black oil..
                CheckBlackOil();

                if (mModelType == ModelType.SingleBranch)
                {
                    // Network is a single connected branch no tears so we are done.
                    SolveConvergent(rng);
                }
                else if (mModelType == ModelType.Network)
                {
                    // Netwotrk is a bit tricky
                    SolveLooped(rng);
                }
                else if (mModelType == ModelType.NoOperations)
                {
                    // No operations so we are done.
                    DiagnosticMessage(rstr.NoSolvableUnitOps, SS.SolverMessageTypeEnum.INFORMATION,
                        "Network", true, true);
                }
                else
                {
                    throw new Exception(rstr.UnknownStructure);
                }

                // Reset the values in the flow stream to the hold spec:
                // For the ports at the network boundaries we need to set the
                // flows and pressures according to the user set .. since the inner 
                // loop solution leaves them in a state calculated from the unit operations..
                j = mPorts.Count;
                // The inner loop leaves calculated energy values on the boundary streams. Each
                // inlet always gets its stored spec back, and an enthalpy spec there sets both
                // enthalpy and stagnation enthalpy. An outlet gets its spec back only when flow
                // runs into the network through it.
                for (i = 0; i < mPorts.Count; i++)
                {
                    fnetprt = (CNetworkPort)(mPorts[i]);
                    frmport = fnetprt.Port;
                    fstm = frmport.FlowStream;
                    fphs = fstm.GetPhaseByID(0);
                    if (frmport.PortType == PortDirectionEnum.Inlet)
                    {
                        if (fnetprt.SpecType == CNetworkPort.EnergySpecType.EnthSpec)
                        {
                            fphs.Enthalpy.Value = fnetprt.EnthalpySpec;
                            fphs.StagnationEnthalpy.Value = fnetprt.EnthalpySpec;
                        }
                        else if (fnetprt.SpecType == CNetworkPort.EnergySpecType.TempSpec)
                        {
                            fphs.Temperature.Value = fnetprt.TemperatureSpec;
                        }
                        else if (fnetprt.SpecType == CNetworkPort.EnergySpecType.EntrSpec)
                        {
                            fphs.Entropy.Value = fnetprt.EntropySpec;
                        }
                        else if (fnetprt.SpecType == CNetworkPort.EnergySpecType.VapourFracSpec)
                        {
                            fphs.MolarVapourFraction.Value = fnetprt.VapourFractionSpec;
                        }
                    }
                    else if (frmport.PortType == PortDirectionEnum.Outlet)
                    {
                        fop = null;
                        // The connected op is looked up in slot 0 first, then slot 1; an outlet
                        // with neither is a connectivity error.
                        frmport.GetUnitOpConnected(0, ref fop);
                        if (fop == null)
                        {
                            frmport.GetUnitOpConnected(1, ref fop);
                        }
                        if (fop == null)
                        {
                            throw new Exception(rstr.PPortConnError);
                        }
                        // Flow enters the network here when this port is the op's port 0 with
                        // positive flow, or its port 1 with known negative flow. For example, an
                        // outlet on port 1 carrying -2 has reversed flow, so the spec is
                        // reapplied.
                        if ((fop.PortCollection.Item(0) == frmport && fstm.MassFlowrate.Value > 0.0)
                            || fop.PortCollection.Item(1) == frmport && (!fstm.MassFlowrate.IsUnknown && fstm.MassFlowrate.Value < 0.0))
                        {
                            if (fnetprt.SpecType == CNetworkPort.EnergySpecType.EnthSpec)
                            {
                                fphs.Enthalpy.Value = fnetprt.EnthalpySpec;
                                if (this.SpecifyEnthalpyAsStagnation)
                                {
                                    fphs.StagnationEnthalpy.Value = fnetprt.EnthalpySpec;
                                }
                            }
                            else if (fnetprt.SpecType == CNetworkPort.EnergySpecType.TempSpec)
                            {
                                fphs.Temperature.Value = fnetprt.TemperatureSpec;
                            }
                            else if (fnetprt.SpecType == CNetworkPort.EnergySpecType.EntrSpec)
                            {
                                fphs.Entropy.Value = fnetprt.EntropySpec;
                            }
                            else if (fnetprt.SpecType == CNetworkPort.EnergySpecType.VapourFracSpec)
                            {
                                fphs.MolarVapourFraction.Value = fnetprt.VapourFractionSpec;
                            }
                        }
                    }
                }

                // Clear messages for Status
                ((solverStatus[5]) as Data.StringProperty).Value = "";
            }
            catch (Exception Ex)
            {
                // With mThrowOnError false, the exception is dropped here and Solve returns as if
                // it had finished.
                if (mThrowOnError)
                {
                    throw new Exception(rstr.SolveFailed, Ex);
                }
            }
            finally
            {
                // Enable the mass flow callbacks again
                SetMassFlowCallBackStatus(true);

                // Do garbage collection
                GC.Collect();
            }
        }

        /// <summary>
        /// After the base class handles the XML name, points every unit op in the network at this
        /// solver's property package.
        /// </summary>
        public override void SetSolverUnitOpLocally(string XMLName)
        {
            int i = -32767;
            int j = -32767;
            SS.CSolverSS root = null;

            try
            {
                // send the XMLName to the parent
                base.SetSolverUnitOpLocally(XMLName);

                // extract the pointer to the parent
                root = this;

                // Reset the property packages of all the local unit operations here
                j = root.Network.UnitOps.Count;
                for (i = 0; i < j; i++)
                {
                    root.Network.UnitOps[i].PropertyPackage = mThermo;
                }
            }
            catch (Exception Ex)
            {
                throw new Exception(String.Format(rstr.MethodFailed, "FlarenetSolver.SetSolverUnitOpLocally"), Ex);
            }

        }

        /// <summary>
        /// A null argument leaves mEstimates as it was. The clone is shallow, so the estimate
        /// objects themselves stay shared with the caller.
        /// </summary>
        public override void Initialise(ArrayList MyEstimates)
        {
            try
            {
                if (MyEstimates != null)
                {
                    mEstimates = (ArrayList)(MyEstimates.Clone());
                }
            }
            catch (Exception Ex)
            {
                mEstimates = null;
                throw new Exception(rstr.ModelInitFail, Ex);
            }
        }

        /// <summary>
        /// Scans the variables in order for a match on framework port and type. If nothing matches,
        /// it returns the last element examined, or null when the array is empty. A null array
        /// fails and is wrapped as FailedToGetVar.
        /// </summary>
        internal CEstimateVariable VarFromPortAndType(SS.IPort MyPt, CEstimateVariable.VarType MyVt)
        {
            CEstimateVariable fvar = null;
            int i = -32767, j = -32767;

            try
            {
                j = mVariables.GetUpperBound(0) + 1;
                for (i = 0; i < j; i++)
                {
                    fvar = mVariables[i];
                    if (fvar.Port.Port == MyPt && fvar.Type == MyVt)
                    {
                        return fvar;
                    }
                }

                return fvar;
            }
            catch (Exception Ex)
            {
                throw new Exception(rstr.FailedToGetVar, Ex);
            }
        }

        /// <summary>
        /// Same scan as the overload above, but it compares the CNetworkPort wrapper rather than
        /// the framework port; the no-match result follows the same rule.
        /// </summary>
        internal CEstimateVariable VarFromPortAndType(CNetworkPort MyPt, CEstimateVariable.VarType MyVt)
        {
            CEstimateVariable fvar = null;
            int i = -32767, j = -32767;

            try
            {
                j = mVariables.GetUpperBound(0) + 1;
                for (i = 0; i < j; i++)
                {
                    fvar = mVariables[i];
                    if (fvar.Port == MyPt && fvar.Type == MyVt)
                    {
                        return fvar;
                    }
                }

                return fvar;
            }
            catch (Exception Ex)
            {
                throw new Exception(rstr.FailedToGetVar, Ex);
            }
        }

        /// <summary>
        /// Flattens an exception chain outermost first. A wrapping B wrapping C gives [A, B, C].
        /// </summary>
        public ArrayList ArrayListFromExceptions(Exception Ex)
        {
            Exception fex = null;
            ArrayList flst = null;

            try
            {
                flst = new ArrayList();
                flst.Add(Ex);
                fex = Ex;
                while (fex.InnerException != null)
                {
                    flst.Add(fex.InnerException);
                    fex = fex.InnerException;
                }

                return flst;
            }
            catch (Exception Ex2)
            {
                throw Ex2;
            }
        }

        /// <summary>
        /// Estimates the flows and tears of the network and determines its model type.
        /// </summary>
        /// <param name="rng"></param>
        /// <returns></returns>
        private ModelType Analyse(Random rng)
        {
            bool fok = false;
            int i = -32767, j = -32767;
            ModelType mt = ModelType.Unknown;
            CNetworkPort np = null;
            bool bConvergent = false;
            try
            {
                if (mAllUnitOps.Count > 0)
                {
                    // The null last argument means there are no earlier tears to start from,
                    // unlike PartialAnalyse.
                    CEstimator fest = new CEstimator(
                        mPorts, mEstimates, mAllUnitOps, mVariables, this, null)
                    {
                        TwoPhaseFactor = 1.0
                    };

                    // Estimate fills mForwardUnitOps and mTears. A false fok only produces a
                    // warning, and analysis continues with whatever the estimator left.
                    mt = fest.Estimate(ref fok, mForwardUnitOps, mTears, rng);

                    if (!fok)
                    {
                        DiagnosticMessage(rstr.EstimatorFailed, SS.SolverMessageTypeEnum.WARN,
                            "Estimator", true, true);
                    }

                    j = mPorts.Count;
                    // dMinP is the lowest pressure over all ports, and dMinNetP the lowest over
                    // outlet and bidirectional ports only. Both stay at 1e10 when no port
                    // qualifies.
                    double dMinP = 1.0E10, dMinNetP = 1E10;
                    // Despite its name, this counts only Bidirectional ports.
                    int iOutletBoundaryCount = 0;
                    for (i = 0; i < j; i++)
                    {
                        np = (CNetworkPort)(mPorts[i]);
                        if (np.Port.FlowStream.GetPhaseByID(0).Pressure.Value < dMinP)
                            dMinP = np.Port.FlowStream.GetPhaseByID(0).Pressure.Value;

                        if (np.Port.PortType == PortDirectionEnum.Outlet
                            || np.Port.PortType == PortDirectionEnum.Bidirectional)
                        {
                            if (np.Port.FlowStream.GetPhaseByID(0).Pressure.Value < dMinNetP)
                                dMinNetP = np.Port.FlowStream.GetPhaseByID(0).Pressure.Value;
                            if (np.Port.PortType == PortDirectionEnum.Bidirectional)
                                iOutletBoundaryCount++;
                        }
                    }

                    // A single branch with exactly one bidirectional port is treated like the
                    // negative-pressure case below.
                    if (mt == ModelType.SingleBranch && iOutletBoundaryCount == 1)
                        bConvergent = true;

                    // Every port that is neither outlet nor bidirectional gets the lowest outlet
                    // pressure as its starting value. With outlets at 1.5e5 and 2.0e5 and an inlet
                    // showing -1, the inlet starts at 1.5e5.
                    if (dMinP < 0 || bConvergent)
                    {
                        for (i = 0; i < j; i++)
                        {
                            np = (CNetworkPort)mPorts[i];
                            if (np.Port.PortType != PortDirectionEnum.Outlet
                                && np.Port.PortType != PortDirectionEnum.Bidirectional)
                            {
                                np.Port.FlowStream.GetPhaseByID(0).Pressure.Value = dMinNetP;
                            }
                        }
                    }

                    // The reverse order is what the first Balance sweep walks backwards, so
                    // Balance starts from the estimator's forward order.
                    mReverseUnitOps.Clear();
                    j = mForwardUnitOps.Count;
                    for (i = j - 1; i >= 0; i--)
                        mReverseUnitOps.Add(mForwardUnitOps[i]);
                }
                else
                {
                    mt = ModelType.NoOperations;
                }
                return mt;
            }
            catch (Exception Ex)
            {
                throw new Exception(rstr.ModelAnalysisFail, Ex);
            }
        }

        /// <summary>
        /// Re-estimates the tears of a looped network.
        /// </summary>
        /// <returns></returns>
        internal InnerStatus PartialAnalyse()
        {
            int i;
            InnerStatus fstat = InnerStatus.OK;
            try
            {
                if (mAllUnitOps.Count > 0 && mModelType == ModelType.Network)
                {
                    // The copy is what ReEstimateTears may rewrite by reference; mTears itself is
                    // not reassigned here.
                    ArrayList ftearsOld = new ArrayList();
                    for (i = 0; i < mTears.Count; i++)
                        ftearsOld.Add(mTears[i]);

                    CEstimator fest = new CEstimator(
                        mPorts, mEstimates, mAllUnitOps, mVariables, this, ftearsOld)
                    {
                        TwoPhaseFactor = 1.0
                    };

                    fstat = fest.ReEstimateTears(ref mForwardUnitOps, ref ftearsOld, true, false);
                    // For each unbalanced op, flows are erased at its non-inlet, non-bidirectional
                    // ports when the op on the other side is unbalanced too. This lets the next
                    // sweep recompute flows around the moved tears.
                    if (fstat == InnerStatus.TearsMoved)
                    {
                        for (i = 0; i < mAllUnitOps.Count; i++)
                        {
                            CBaseOp fco = (CBaseOp)mAllUnitOps[i];
                            if (!fco.IsBalanced)
                            {
                                for (int j = 0; j < fco.Ports.Length; j++)
                                {
                                    CNetworkPort fnetprt = fco.Ports[j];
                                    if (fnetprt.Port.PortType != PortDirectionEnum.Inlet && fnetprt.Port.PortType != PortDirectionEnum.Bidirectional)
                                    {
                                        SS.UnitOp ff = null;
                                        fco.UnitOp.FlowDirectionAtPort(fnetprt.Port, ref ff);
                                        if (ff != null && !this.GetCalcUnitOp(ff).IsBalanced)
                                        {
                                            fnetprt.Port.FlowStream.MassFlowrate.Erase();
                                        }
                                    }
                                }
                            }
                        }
                        // After writing the new tear flows, the status is reported as OK, so
                        // Balance runs its second sweep instead of treating this as a recycle.
                        if (ftearsOld != null)
                        {
                            fstat = InnerStatus.OK;
                            for (i = 0; i < ftearsOld.Count; i++)
                            {
                                CTear ftear = (CTear)ftearsOld[i];
                                CNetworkPort fnetprt = ftear.Port;
                                fnetprt.Port.FlowStream.MassFlowrate.Value = ftear.MassFlow.Value;
                                if (fnetprt.Port.PortType == PortDirectionEnum.Outlet)
                                {
                                    // Outlet tears may carry reversed flow into the network, so
                                    // the outlet's reference composition and energy spec are
                                    // reapplied.
                                    ApplyReferenceConditions(ref fnetprt);
                                }
                            }
                        }
                    }
                }
                return fstat;
            }
            catch (Exception Ex)
            {
                throw new Exception(rstr.PartialAnalysisFail, Ex);
            }
        }

        /// <summary>
        /// Performs one mass balance pass. It sets the boundary flows and energy specs and clears
        /// the other flows, then pushes the tear flows. Next it sweeps the ops until no more
        /// balance, and rebuilds the calculation orders and the pressure sequence from the order in
        /// which ops balanced.
        /// </summary>
        internal void Balance(bool forceExcludeKE, bool includeSonicCorrectionToKE, Random rng)
        {
            double fflow = PU.RealValue.FEMPTY;
            CNetworkPort fnetprt = null;
            int i = -32767, j = -32767;
            CBaseOp fcalc = null;
            SS.IPort frmport = null;
            CTear ftear = null;
            PU.IFlowStream fstm = null;
            int iBal = 0, UnBal = 0;
            try
            {
                // Copy boundary conditions for calculation inlets
                // to flow streams of ports
                j = mPorts.Count;
                for (i = 0; i < j; i++)
                {
                    fnetprt = (CNetworkPort)mPorts[i];
                    frmport = fnetprt.Port;
                    fstm = frmport.FlowStream;

                    // Determine which flow streams need to be copied..
                    if (frmport.PortType == PortDirectionEnum.Inlet || frmport.PortType == PortDirectionEnum.Bidirectional)
                    {
                        // A random offset below 1e-9 is added to each known boundary flow. Because
                        // the sum is written back, every call adds a further offset: 10.0 becomes
                        // 10.0000000003, and later slightly more.
                        if (!frmport.FlowStream.MassFlowrate.IsUnknown)
                        {
                            fnetprt.Kludge = 1e-9 * rng.NextDouble();
                            fflow = frmport.FlowStream.MassFlowrate.Value + fnetprt.Kludge;
                            frmport.FlowStream.MassFlowrate.Value = fflow;

                            // Temperature, entropy and vapour fraction specs are each flashed at
                            // the port's current pressure.
                            if (fnetprt.SpecType == CNetworkPort.EnergySpecType.TempSpec)
                            {
                                this.mThermo.FlashStream(fstm,
                                    PU.FlashType.Pressure_Temperature,
                                    fstm.GetPhaseByID(0).Pressure.Value,
                                    fnetprt.TemperatureSpec);
                            }
                            else if (fnetprt.SpecType == CNetworkPort.EnergySpecType.EntrSpec)
                            {
                                this.mThermo.FlashStream(fstm,
                                    PU.FlashType.Pressure_Entropy,
                                    fstm.GetPhaseByID(0).Pressure.Value,
                                    fnetprt.EntropySpec);
                            }
                            else if (fnetprt.SpecType == CNetworkPort.EnergySpecType.VapourFracSpec)
                            {
                                this.mThermo.FlashStream(fstm,
                                    PU.FlashType.Pressure_VapFraction,
                                    fstm.GetPhaseByID(0).Pressure.Value,
                                    fnetprt.VapourFractionSpec);
                            }
                            else
                            {
                                // An enthalpy spec, or no spec, goes either straight into
                                // stagnation enthalpy or through a pressure-enthalpy flash. The
                                // enthalpy value is forced to the spec afterwards.
                                if (this.SpecifyEnthalpyAsStagnation)
                                {
                                    fstm.GetPhaseByID(0).StagnationEnthalpy.Value = fnetprt.EnthalpySpec;
                                }
                                else
                                {
                                    this.mThermo.FlashStream(fstm,
                                            PU.FlashType.Pressure_Enthalpy,
                                            fstm.GetPhaseByID(0).Pressure.Value,
                                            fnetprt.EnthalpySpec);

                                    fstm.GetPhaseByID(0).Enthalpy.Value = fnetprt.EnthalpySpec;
                                }
                            }
                        }
                        else
                        {
                            // Every inlet or bidirectional boundary needs a known flow here;
                            // Balance cannot start without one.
                            throw new Exception(rstr.UndefFlowAtFlowBoundary);
                        }

                    }
                    else // Clear outlets..
                    {
                        // Every other port has its flow erased so the sweep recomputes it. Only
                        // true outlets first get their reference conditions for the reverse-flow
                        // case, and pressure is left alone because outlet pressures are boundary
                        // specs.
                        if (frmport.PortType == PortDirectionEnum.Outlet)
                        {
                            ApplyReferenceConditions(ref fnetprt);
                        }

                        frmport.FlowStream.MassFlowrate.Erase();
                        // Do not erase pressure..
                    }
                }

                // Update tears
                if (mTears != null)
                {
                    j = mTears.Count;
                    for (i = 0; i < j; i++)
                    {
                        ftear = (CTear)(mTears[i]);
                        fnetprt = ftear.Port;
                        if (!ftear.MassFlow.IsUnknown)
                        {
                            fnetprt.Port.FlowStream.MassFlowrate.Value = ftear.MassFlow.Value;
                        }
                        else
                        {
                            throw new Exception(rstr.UndefFlowAtTear);
                        }
                    }
                }

                if (mIsBlackOil)
                {
                    RationalBlackOilMassBalanceForReverseFlow();
                }

                // Attempt a pass through the unitops..
                iBal = 0;
                j = mReverseUnitOps.Count;
                mForwardUnitOps.Clear();
                // Keeps the previous tear tees for the change check below. The list is emptied so
                // that it holds only the tees passed to AddTearTee during this sweep.
                ArrayList prevTearTees = new ArrayList();
                for (i = 0; i < mTearTees.Count; i++)
                    prevTearTees.Add(mTearTees[i]);
                mTearTees.Clear();

                do
                {
                    UnBal = iBal;
                    for (i = 0; i < j; i++)
                    {
                        // Reading the reverse list backwards visits ops in the previous forward
                        // order.
                        fcalc = (CBaseOp)(mReverseUnitOps[(j - i - 1)]);
                        if (UnBal == 0)
                        {
                            fcalc.IsBalanced = false;
                        }

                        if (!fcalc.IsBalanced)
                        {
                            if (fcalc.Balance(forceExcludeKE, includeSonicCorrectionToKE))
                            {
                                iBal++;
                                mForwardUnitOps.Add(fcalc);
                            }
                        }
                    }
                } while (iBal != UnBal);

                // If some ops stay unbalanced, the tears are re-estimated. A recycle is only
                // reported; otherwise the sweep runs again without resetting, to pick up the ops
                // the moved tears free.
                if (iBal != j)
                {
                    InnerStatus fstat = PartialAnalyse();
                    if (fstat == InnerStatus.Recycle)
                    {
                        string sMess = rstr.RecycleDetected;
                        DiagnosticMessage(
                          sMess, SS.SolverMessageTypeEnum.INFORMATION, "Loop", true, false);
                    }
                    else
                    { 
                        do
                        {
                            UnBal = iBal;
                            for (i = 0; i < j; i++)
                            {
                                fcalc = (CBaseOp)(mReverseUnitOps[(j - i - 1)]);
                                if (!fcalc.IsBalanced)
                                {
                                    if (fcalc.Balance(forceExcludeKE, includeSonicCorrectionToKE))
                                    {
                                        iBal++;
                                        mForwardUnitOps.Add(fcalc);
                                    }
                                }
                            }
                        } while (iBal != UnBal);
                    }
                }
                // Posts at most one message, when any current tear tee was not among the previous
                // ones.
                if (mTearTees.Count > 0 && prevTearTees.Count > 0)
                {
                    for (i = 0; i < mTearTees.Count; i++)
                    {
                        bool same = false;
                        for (int r = 0; r < prevTearTees.Count; r++)
                        {
                            if (mTearTees[i] == prevTearTees[r])
                            {
                                same = true;
                                break;
                            }
                        }
                        if (!same)
                        {
                            string sMess = rstr.TearLocationRevision;
                            DiagnosticMessage(
                              sMess, SS.SolverMessageTypeEnum.INFORMATION, "Loop", true, false);                            
                            break;
                        }
                    }
                }

                // The new reverse order follows the order ops actually balanced in, so the
                // pressure sequence below matches it.
                mReverseUnitOps.Clear();
                j = mForwardUnitOps.Count;
                for (i = j - 1; i >= 0; i--)
                {
                    mReverseUnitOps.Add(mForwardUnitOps[i]);
                }

                // Runs again on every Balance because the order may have changed.
                if (!GetPressureCalcSequence(ref mInletPUnitOps, ref mOutletPUnitOps))
                {
                    mModelType = ModelType.Unknown;
                }
            }
            catch (Exception Ex)
            {
                throw new Exception(rstr.OverallMassBalFail, Ex);
            }
        }

        /// <summary>
        /// Changes the port type of two port unit ops that are connected at one end only,
        /// when the network has bidirectional ports.
        /// </summary>
        private void FixPortsForVelPresBCs(SS.IUnitOpCollection unitOps)
        {
            // Don't do anything if no bidirectional ports..
            if (unitOps.Where(u => !u.Ignore)
                .Select(t => t.PortCollection)
                .SelectMany(p => p)
                .Select(t => t.PortType)
                .Where(vp => vp == PortDirectionEnum.Bidirectional).Count() > 0)
            {

                foreach (SS.IUnitOp unit in unitOps.Where(u => u.PortCollection.Count == 2))
                {
                    SS.IUnitOp un0 = null, un1 = null;
                    unit.GetConnectedUnitOp(0, ref un0);
                    unit.GetConnectedUnitOp(1, ref un1);
                    if (un0 == null || un1 == null)
                    {
                        if (unit.PortCollection.Item(0).PortType == PortDirectionEnum.Velpres)
                        {
                            unit.PortCollection.Item(0).PortType = PortDirectionEnum.Boundary;
                        }

                        if (unit.PortCollection.Item(1).PortType == PortDirectionEnum.Velpres)
                        {
                            unit.PortCollection.Item(1).PortType = PortDirectionEnum.Boundary;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// build the CBaseOps corresponds to the UnitOps
        /// and connectivity, NO tearing done here
        /// </summary>
        private void InitCalcs()
        {
            int i = -32767, j = -32767;
            long fidx = -32767;
            int k = -32767, fsiz = -32767, fnumcomp = -32767;
            CNetworkPort fnetprt = null;
            SS.CSolverSS fsolver = null;
            CFixedDpOp fdp = null;
            PU.IPhase fphs = null;
            CPQOp fpipe = null;
            SS.IPort frport = null;
            SS.PipeSegment fpip = null;
            SS.MultiSegPipe multipip;
            int swgidx = -1;
            CEstimateVariable fvar = null;
            SS.UnitOp fop = null;
            ArrayList flst = null;
            PU.IFlowStream fstm = null;

            try
            {

                mAllUnitOps.Clear();
                fsolver = this;
                fsiz = fsolver.Network.UnitOps.Count;

                // Fix the port types of the bidirectional boundaries..
                FixPortsForVelPresBCs(fsolver.Network.UnitOps);

                //Create list of operations...
                SS.CSolver.ObjectAnalysisStatus[] fstats = GetUnitOperationStatus(fsolver.Network.UnitOps);


                // Find unit operations that want to see pressure level, qualify them
                // as potential calcs
                flst = new ArrayList();
                for (i = 0; i < fsiz; i++)
                {
                    // Only ops that are not excluded and see pressure qualify; every other op is
                    // flagged ExcludedBySolver.
                    if (!fstats[i].Excluded && fstats[i].SeePressure)
                    {
                        fop = fsolver.Network.UnitOps[i];
                        fop.ExcludedBySolver = false;

                        // Pipes get a resistance K of 0.018 × length / diameter. A 100 long pipe
                        // of diameter 0.2 gives K = 9.0.
                        if (fop is SS.PipeSegment || fop is SS.MultiSegPipe)
                        {
                            fpipe = new CPQOp(fop, this);
                            mAllUnitOps.Add(fpipe);
                            if (fop is SS.MultiSegPipe)
                            {
                                multipip = ((SS.MultiSegPipe)fop);

                                // Ignoring the pipe diameters here..
                                fpipe.K = 0.018 * multipip.TotalLength / multipip.InternalDiameter.Value;
                            }
                            else
                            {
                                fpip = (SS.PipeSegment)(fop);
                                if (fpip.Length.Value != 0.0)
                                {
                                    fpipe.K = 0.018 * fpip.Length.Value
                                        / fpip.InternalDiameter.Value;
                                }
                                else
                                {
                                    // A zero-length segment gets 1.8e-8 / diameter, which keeps K
                                    // non-zero.
                                    fpipe.K = (1.8E-05 / 1000.0) / fpip.InternalDiameter.Value;
                                }
                            }

                            // Add ports connected to pipe
                            SS.IPortCollection pcol = fop.PortCollection;
                            k = pcol.Count;
                            for (int ix = 0; ix < k; ix++)
                            {
                                frport = pcol.Item(ix);
                                // A port shared by two qualifying ops is listed once, so it
                                // becomes a single network port linking them.
                                if (!flst.Contains(frport))
                                {
                                    flst.Add(frport);
                                }
                            }

                        }
                        else
                        {
                            // Qualify ports from Operation
                            int npts = 0;
                            // A port of a non-pipe op qualifies when it is unconnected on a
                            // boundary op (ConArray -32767) or connected to a qualifying op. npts
                            // counts the qualifying ports.
                            for (int ix = 0; ix < fop.PortCollection.Count; ix++)
                            {
                                swgidx = fstats[i].ConArray[ix];
                                if ((swgidx == -32767 && fstats[i].IsBoundary) || (swgidx != -32767 && (!fstats[swgidx].Excluded &&
                                    fstats[swgidx].SeePressure)))
                                {
                                    npts++;
                                    frport = fop.PortCollection.Item(ix);
                                    if (!flst.Contains(frport))
                                    {
                                        flst.Add(frport);
                                    }
                                }
                            }

                            // A CFixedDpOp gets SetDp with zero for indices 0 to npts-2. A fully
                            // connected three-port tee gets calls for indices 0 and 1.
                            fdp = new CFixedDpOp(fop, npts, this);
                            for (int ix = 0; ix < npts - 1; ix++)
                            {
                                fdp.SetDp(0, ix);
                            }
                            mAllUnitOps.Add(fdp);
                        }

                    }
                    else
                    {
                        fsolver.Network.UnitOps[i].ExcludedBySolver = true;
                    }
                }
                // Make a new network port for each port..
                fsiz = flst.Count;
                mPorts.Clear();
                for (i = 0; i < flst.Count; i++)
                {
                    frport = (SS.IPort)flst[i];
                    fnetprt = new CNetworkPort(frport, this);
                    fnetprt.Name = "Port " + i.ToString();
                    fnetprt.SpecType = CNetworkPort.EnergySpecType.UnknownSpec;
                    mPorts.Add(fnetprt);
                }

                // Setup thier connections..
                fsiz = mAllUnitOps.Count;
                // SetupPorts links each wrapper to the network ports that wrap its framework
                // ports.
                for (i = 0; i < fsiz; i++)
                {
                    ((CBaseOp)(mAllUnitOps[i])).SetupPorts(mPorts);
                }

                //Initialize specification types and values to unknown..
                // Inlets: Setup based on composition given..
                fsiz = mPorts.Count;
                // Inlet and bidirectional specs are taken in the order enthalpy, temperature,
                // entropy, vapour fraction; with both enthalpy and temperature given, enthalpy
                // wins. All four are then erased so later flashes recompute them.
                for (i = 0; i < fsiz; i++)
                {
                    fnetprt = (CNetworkPort)mPorts[i];
                    frport = fnetprt.Port;
                    if (frport.PortType == PortDirectionEnum.Inlet || frport.PortType == PortDirectionEnum.Bidirectional)
                    {
                        fstm = frport.FlowStream;
                        fphs = fstm.GetPhaseByID(0);
                        if (!fphs.Enthalpy.IsUnknown)
                        {
                            fnetprt.SpecType = CNetworkPort.EnergySpecType.EnthSpec;
                            fnetprt.EnthalpySpec = fphs.Enthalpy.Value;
                        }
                        else if (!fphs.Temperature.IsUnknown)
                        {
                            fnetprt.SpecType = CNetworkPort.EnergySpecType.TempSpec;
                            fnetprt.TemperatureSpec = fphs.Temperature.Value;
                        }
                        else if (!fphs.Entropy.IsUnknown)
                        {
                            fnetprt.SpecType = CNetworkPort.EnergySpecType.EntrSpec;
                            fnetprt.EntropySpec = fphs.Entropy.Value;
                        }
                        else if (!fphs.MolarVapourFraction.IsUnknown)
                        {
                            fnetprt.SpecType = CNetworkPort.EnergySpecType.VapourFracSpec;
                            fnetprt.VapourFractionSpec = fphs.MolarVapourFraction.Value;
                        }
                        else
                        {
                            fnetprt.SpecType = CNetworkPort.EnergySpecType.UnknownSpec;
                        }

                        fphs.Temperature.Erase();
                        fphs.Enthalpy.Erase();
                        fphs.Entropy.Erase();
                        fphs.MolarVapourFraction.Erase();

                    }
                }

                // Just count the number of outlet ports so that we can check later on to see if 
                // we are trying to set the temperature or the enthalpy of multiple outlets
                swgidx = 0;
                // Counts true outlets, so that a missing energy spec can be rejected when there is
                // more than one.
                for (i = 0; i < mPorts.Count; i++)
                {
                    fnetprt = (CNetworkPort)mPorts[i];
                    frport = fnetprt.Port;
                    if (frport.PortType == PortDirectionEnum.Outlet)
                    {
                        swgidx++;
                    }
                }

                // Outlets..
                for (i = 0; i < mPorts.Count; i++)
                {
                    fnetprt = (CNetworkPort)mPorts[i];
                    frport = fnetprt.Port;
                    fstm = frport.FlowStream;
                    if (frport.PortType == PortDirectionEnum.Outlet)
                    {
                        fphs = fstm.GetPhaseByID(0);
                        if (!fphs.Enthalpy.IsUnknown)
                        {
                            fnetprt.SpecType = CNetworkPort.EnergySpecType.EnthSpec;
                            fnetprt.EnthalpySpec = fphs.Enthalpy.Value;
                        }
                        else if (!fphs.Temperature.IsUnknown)
                        {
                            fnetprt.SpecType = CNetworkPort.EnergySpecType.TempSpec;
                            fnetprt.TemperatureSpec = fphs.Temperature.Value;
                        }
                        else if (!fphs.Entropy.IsUnknown)
                        {
                            fnetprt.SpecType = CNetworkPort.EnergySpecType.EntrSpec;
                            fnetprt.EntropySpec = fphs.Entropy.Value;
                        }
                        else if (!fphs.MolarVapourFraction.IsUnknown)
                        {
                            fnetprt.SpecType = CNetworkPort.EnergySpecType.VapourFracSpec;
                            fnetprt.VapourFractionSpec = fphs.MolarVapourFraction.Value;
                        }
                        else
                        {
                            fnetprt.SpecType = CNetworkPort.EnergySpecType.UnknownSpec;
                        }

                        // A single outlet may lack an energy spec; with two or more outlets, every
                        // outlet must have one.
                        if (fnetprt.SpecType == CNetworkPort.EnergySpecType.UnknownSpec && swgidx > 1)//i.e. there are more than one outlets
                        {
                            throw new Exception(rstr.UndefEnergyAtPPort);
                        }

                        fphs.Temperature.Erase();
                        fphs.Enthalpy.Erase();
                        fphs.Entropy.Erase();
                        fphs.MolarVapourFraction.Erase();

                        fnumcomp = fphs.NumberOfCompounds;
                        fnetprt.CompSpec = new double[fnumcomp];
                        for (j = 0; j < fnumcomp; j++)
                        {
                            fnetprt.CompSpec[j] = fphs.ComponentMassFractions[j].Value;
                        }

                        fnetprt.PressureSpec = fphs.Pressure.Value;
                    }
                }

                // Create variables for each port..
                fidx = -1;
                // The array is sized as port 0's variable count times the number of ports, so 4
                // ports with 7 variables each give indices 0 to 27.
                for (i = 0; i < mPorts.Count; i++)
                {
                    fnetprt = (CNetworkPort)(mPorts[i]);
                    fnetprt.Index = i;
                    fnetprt.CreateVariables();
                    //Register the variables with with us...
                    fsiz = fnetprt.Variables.GetUpperBound(0) + 1;
                    if (i == 0)
                    {
                        mVariables = new CEstimateVariable[fsiz * mPorts.Count];
                    }

                    for (j = 0; j < fsiz; j++)
                    {
                        fidx = fidx + 1;
                        fvar = fnetprt.Variables[j];
                        fvar.VarIndex = (int)fidx;
                        mVariables[(int)fidx] = fvar;
                    }
                }
            }
            catch (Exception Ex)
            {
                throw new Exception(String.Format(rstr.MethodFailed, "InitCalcs"), Ex);
            }
        }

        /// <summary>
        /// Takes effect at the next check inside SolverFunction, not immediately.
        /// </summary>
        public void NotifyAbort()
        {
            mMustAbort = true;
        }

        public bool NotifyAbortStatus
        {
            get
            {
                try
                {
                    return mMustAbort;
                }
                catch (Exception Ex)
                {
                    throw Ex;
                }
            }
        }

        /// <summary>
        /// finds soultions exist by pressure from downstream (outlet) to upstream(inlet) 
        /// or the reverse for the mForwardUnitOps and mReverseUnitOps
        /// </summary>
        internal bool GetPressureCalcSequence(ref CBaseOp[] inletCalcs, ref CBaseOp[] outletCalcs)
        {
            int i = 0, j = 0, outCon = 0, inCon = 0, iBdry = 0, inBdry = 0;
            CalcDirection fcalcdir = CalcDirection.Undefined;
                        
            // Count the connected outlets and inlets of the operations, and how many
            // of those are pressure boundaries.
            for (i = 0; i < mForwardUnitOps.Count; i++)
            {
                CBaseOp fcalc = (CBaseOp)mForwardUnitOps[i];
                for (j = 0; j < fcalc.UnitOp.PortCollection.Count; j++)
                {
                    PortDirectionEnum fcnctdir = fcalc.UnitOp.PortCollection.Item(j).PortType;
                    // Only ports whose type is Outlet, Bidirectional or Inlet are counted;
                    // internal ports are skipped.
                    if (fcnctdir == PortDirectionEnum.Outlet || fcnctdir == PortDirectionEnum.Bidirectional || fcnctdir == PortDirectionEnum.Inlet)
                    {
                        if (fcalc.UnitOp.PortConnectionDirection(j) == PortInOutEnum.Outlet)
                        {
                            outCon++;
                            if (fcnctdir == PortDirectionEnum.Outlet || fcnctdir == PortDirectionEnum.Bidirectional)
                            {
                                iBdry++;
                            }
                        }
                        else if (fcalc.UnitOp.PortConnectionDirection(j) == PortInOutEnum.Inlet)
                        {
                            inCon++;
                            if (fcnctdir == PortDirectionEnum.Outlet || fcnctdir == PortDirectionEnum.Bidirectional)
                            {
                                inBdry++;
                            }
                        }
                    }
                }
            }

            // This case holds when every counted port is an outlet or bidirectional boundary. The
            // lowest boundary pressure is found, and either connection direction at it leads to
            // the inlet direction; Undefined follows only when no such port was seen.
            if (iBdry + inBdry == outCon + inCon)
            {
                // All pressures are known: evaluate from the side with the lowest boundary pressure
                double fminp = 1.0E30;
                PortInOutEnum fmindir = PortInOutEnum.Unknown;
                for (i = 0; i < mForwardUnitOps.Count; i++)
                {
                    CBaseOp fcalc = (CBaseOp)mForwardUnitOps[i];
                    for (j = 0; j < fcalc.UnitOp.PortCollection.Count; j++)
                    {
                        PortDirectionEnum fcnctdir = fcalc.UnitOp.PortCollection.Item(j).PortType;
                        if (fcnctdir == PortDirectionEnum.Outlet || fcnctdir == PortDirectionEnum.Bidirectional)
                        {
                            double fpres = fcalc.UnitOp.PortCollection.Item(j).FlowStream.GetPhaseByType(PU.PhaseType.Overall).Pressure.Value;
                            if (fpres < fminp)
                            {
                                fminp = fpres;
                                fmindir = fcalc.UnitOp.PortConnectionDirection(j);
                            }
                        }
                    }
                }

                if (fmindir == PortInOutEnum.Outlet)
                {
                    fcalcdir = CalcDirection.InletCalcDir;
                }
                else if (fmindir == PortInOutEnum.Inlet)
                {
                    fcalcdir = CalcDirection.InletCalcDir;
                }
                else
                {
                    fcalcdir = CalcDirection.Undefined;
                }
            }
            else if (outCon != 0 && outCon == iBdry)
            {
                // All connected outlets are boundaries: evaluate from the outlets
                fcalcdir = CalcDirection.InletCalcDir;
            }
            else if (inCon != 0 && inCon == inBdry)
            {
                // All connected inlets are boundaries: evaluate from the inlets
                fcalcdir = CalcDirection.OutletCalcDir;
            }
            else
            {
                fcalcdir = CalcDirection.Undefined;
            }

            // The outlet direction copies the forward order; the inlet direction copies the
            // reverse order.
            if (fcalcdir == CalcDirection.OutletCalcDir) 
            {
                outletCalcs = new CBaseOp[mForwardUnitOps.Count];
                for (i = 0; i < mForwardUnitOps.Count; i++)
                {
                    outletCalcs[i] = (CBaseOp)(mForwardUnitOps[i]);
                }
            }
            else if (fcalcdir == CalcDirection.InletCalcDir) 
            {
                inletCalcs = new CBaseOp[mReverseUnitOps.Count];
                for (i = 0; i < mReverseUnitOps.Count; i++)
                {
                    inletCalcs[i] = (CBaseOp)(mReverseUnitOps[i]);
                }
            }
            else
            {
                // An unsupported boundary layout posts an error and leaves both arrays untouched.
                DiagnosticMessage(rstr.UnsupportedBCs, SS.SolverMessageTypeEnum.ERROR,
                    "Boundary", true, true);

                return false;
            }

            return true;
        }

        /// <summary>
        /// This method will be invoked by the Estimator and CNonLinearEquationSet
        /// to perform a simulation
        /// </summary>
        public void SolverFunction(bool InJacobian, double[] Errors, double[] RelErrors, Random rng)
        {
            double ferr = PU.RealValue.FEMPTY;
            Hydraulics.InterfacesForSteadyStateUnitOp.ChokeReport fcr;
            CBaseOp fcalc = null;
            bool allConv = false, allDutyConv = false;
            double fmaxerr = PU.RealValue.FEMPTY;
            double fmaxenergyerr = PU.RealValue.FEMPTY;
            PU.FlashCalculationLevelEnum origFlvl = PU.FlashCalculationLevelEnum.Spec;            
            CNetworkPort fnetprt = null;
            double fdelduty = PU.RealValue.FEMPTY;
            int i = -32767, k = -32767, fidx = -32767, fsiz = -32767;
            CNetworkPortError fnetperr = null;
            PU.IPhase fphs = null;
            SS.IPort frport = null;
            SSEO.ISSUnitOp fssop = null;
            PU.IFlowStream fstm = null;
            string sUnitType = "";
            // Per-op repeat counts for InletPressureCalc, created at 1 on an op's first visit and
            // raised when its port error grows.
            Dictionary<SS.IUnitOp, int> fIterateCalcs = new Dictionary<SS.IUnitOp, int>();
            fsiz = mPorts.Count;

            try
            {
                // Flash level is forced to Flash for the loop and restored in the finally block.
                origFlvl = mThermo.FlashLevel;
                mThermo.FlashLevel = PU.FlashCalculationLevelEnum.Flash;

                mFunctionCallCount = mFunctionCallCount + 1;
                fcr = new Hydraulics.InterfacesForSteadyStateUnitOp.ChokeReport();

                // Blank up results for each operation
                ClearResults(false);
              
                // Assign the feed boundary temperature and pressure to the ports

                fsiz = mPorts.Count;
                for (i = 0; i < fsiz; i++)
                {
                    fnetprt = (CNetworkPort)mPorts[i];
                    if (!InJacobian)
                    {
                        fnetprt.KineticEnthalpy = 0.0;
                    }
                    fnetprt.Pressure = fnetprt.Port.FlowStream.GetPhaseByID(0).Pressure.Value;
                    fnetprt.ErrorHistory.Clear();
                    fnetprt.AbsNetworkError = 0.0;
                    fnetprt.RelNetworkError = 0.0;


                    // Keep the mass flows away from zero
                    if (fnetprt.Port.FlowStream.MassFlowrate.Value == 0.0)
                    {
                        if (fnetprt.LastNonZeroFlow > 0.0)
                        {
                            fnetprt.Port.FlowStream.MassFlowrate.Value = 1e-08;
                        }
                        else
                        {
                            fnetprt.Port.FlowStream.MassFlowrate.Value = -1e-08;
                        }
                    }
                    else
                    {
                        fnetprt.LastNonZeroFlow = fnetprt.Port.FlowStream.MassFlowrate.Value;
                    }

                    fnetprt.IsChokedBoundary = false;
                }

                // Zero out thermal properites on calcs
                fsiz = mReverseUnitOps.Count;
                // Each op's duty starts at zero, and its kinetic energy and choking flags are set
                // from the current settings. The middle KE option switches kinetic energy off only
                // for separator ops.
                for (i = 0; i < fsiz; i++)
                {
                    fcalc = (CBaseOp)mReverseUnitOps[i];
                    fcalc.Duty = 0.0;

                    // Turn on the KE
                    fssop = fcalc.UnitOp.SolverUnitOp as SSEO.ISSUnitOp;
                    if (this.mIncludeKE == KineticEnergyMethod.IncludeAll)
                    {
                        fssop.IncludeKineticEnergy = true;
                    }
                    else if (this.mIncludeKE == KineticEnergyMethod.IncludeAllNotSeparators)
                    {
                        if (fssop is SSEO.ISeparatorSS)
                        {
                            fssop.IncludeKineticEnergy = false;
                        }
                        else
                        {
                            fssop.IncludeKineticEnergy = true;
                        }
                    }
                    else if (this.mIncludeKE == KineticEnergyMethod.DoNotInclude)
                    {
                        fssop.IncludeKineticEnergy = false;
                    }

                    // Decide if we things should be choking
                    fssop.CheckChoking = mCheckChoking;
                }


                // Update network flows and properties
                for (int iterationCount = 0; ; )
                {


                    iterationCount++;

                    mInnerLastIter = iterationCount;
                    ((solverStatus[0]) as Data.IntegerProperty).Value = mInnerLastIter;
                    mInnerIterationCallBack?.Invoke(this);

                    // With DelayKEIterations 2, iterations 1 and 2 exclude kinetic energy. The
                    // sonic correction flag is true only when no delay is set.
                    Balance(iterationCount < this.DelayKEIterations + 1, this.DelayKEIterations <= 0, rng);

                    // Update port pressure history for convergence.
                    fsiz = mPorts.Count;
                    // This snapshot is the reference the pressure errors are measured against
                    // after the recalculation.
                    for (i = 0; i < fsiz; i++)
                    {
                        fnetprt = (CNetworkPort)mPorts[i];
                        frport = fnetprt.Port;
                        fphs = frport.FlowStream.GetPhaseByID(0);
                        fnetprt.Pressure = fphs.Pressure.Value;
                    }

                    // Uses the flags from the previous pass, which are both false on the first
                    // pass.
                    if (allConv && allDutyConv)
                    {
                        break;
                    }

                    // Reset the pressures of choked boundaries to their specification
                    fsiz = mPorts.Count;
                    // Choked boundaries go back to their specified pressure before the
                    // recalculation.
                    for (i = 0; i < fsiz; i++)
                    {
                        fnetprt = (CNetworkPort)mPorts[i];
                        if (fnetprt.IsChokedBoundary)
                        {
                            fnetprt = (CNetworkPort)mPorts[i];
                            frport = fnetprt.Port;
                            fphs = frport.FlowStream.GetPhaseByID(0);
                            fphs.Pressure.Value = fnetprt.PressureSpec;
                        }
                    }

                    // Now evaluate from the outlets
                    if (mOutletPUnitOps != null)
                    {
                        // The outlet direction walks the forward order. For a sink op, its first
                        // Outlet-type port is put in the choke report so the result can be stored
                        // on that port.
                        fsiz = mOutletPUnitOps.Length;
                        for (i = 0; i < fsiz; i++)
                        {
                            if (mMustAbort)
                            {
                                throw new Exception(rstr.AbortedByUser);
                            }

                            fcalc = mOutletPUnitOps[i];

                            ((solverStatus[5]) as Data.StringProperty).Value = fcalc.UnitOp.Name;
                            mCurrentUnitOp = fcalc.UnitOp.Name;
                            mInnerUnitOpCallBack?.Invoke(this);
                            if (!InJacobian)
                            {
                                DoCallBack();
                            }

                            fssop = fcalc.UnitOp.SolverUnitOp as SSEO.ISSUnitOp;
                            fssop.SetRequiredAccuracy(mInnerTol);

                            fcr.Port = null;
                            CNetworkPort fChokedPort = null;
                            if (fcalc.IsSink)
                            {
                                // only check for chokes where we could have chokes 
                                for (k = 0; k < fcalc.Ports.GetUpperBound(0) + 1; k++)
                                {
                                    //puts in the port pointer 
                                    if (fcalc.Ports[k].Port.PortType == PortDirectionEnum.Outlet)
                                    {
                                        fcr.Port = fcalc.Ports[k].Port;
                                        fChokedPort = fcalc.Ports[k];
                                        break;
                                    }
                                }
                            }

                            fcalc.OutletPressureCalc(ref fcr);


                            // updates the choking report information
                            if (fcr.Port != null)
                            {
                                fcr.Port.IsPortChoked = fcr.IsChoked;
                            }

                            // A choked result marks the port as a choked boundary and stores its
                            // choke pressure and enthalpy; otherwise any stored choke pressure is
                            // erased.
                            if (fcr.IsChoked && fChokedPort != null)
                            {
                                fChokedPort.IsChokedBoundary = true;
                                fChokedPort.ChokePressure = fcr.Pressure;
                                fChokedPort.ChokeEnthalpy = fcr.Enthalpy;
                                fcr.Port.ChokePressure.Value = fcr.Pressure;
                            }
                            else if (fChokedPort != null)
                            {
                                fcr.Port.ChokePressure.Erase();
                                fChokedPort.IsChokedBoundary = false;
                            }
                        }
                    }

                    // Now evaluate from the inlets
                    if (mInletPUnitOps != null)
                    {
                        // The inlet direction walks the reverse order, with the same choke
                        // handling as above.
                        fsiz = mInletPUnitOps.Length;
                        for (i = 0; i < fsiz; i++)
                        {
                            if (mMustAbort)
                            {
                                throw new Exception(rstr.AbortedByUser);
                            }

                            fcalc = mInletPUnitOps[i];

                            ((solverStatus[5]) as Data.StringProperty).Value = fcalc.UnitOp.Name;
                            mCurrentUnitOp = fcalc.UnitOp.Name;
                            mInnerUnitOpCallBack?.Invoke(this);
                            if (!InJacobian)
                            {
                                DoCallBack();
                            }

                            int iterateCalcCount;
                            // The first visit starts at one pass; later visits reuse any count
                            // raised by the error check.
                            if (!fIterateCalcs.TryGetValue(fcalc.UnitOp, out iterateCalcCount))
                            {
                                fIterateCalcs.Add(fcalc.UnitOp, 1);
                                iterateCalcCount = 1;
                            }
                            for (int iteratePressureCalc = 0; iteratePressureCalc < iterateCalcCount; iteratePressureCalc++)
                            {
                                // when iterating, only winds up if we are using enthalpy and have specified enthalpy as stagnation..
                                if (IterateUnitOpsOnIncreasingError && iteratePressureCalc != 0 && SpecifyEnthalpyAsStagnation && fcalc.Ports[0].SpecType == CNetworkPort.EnergySpecType.EnthSpec)
                                {
                                    fcalc.Balance(iterationCount < this.DelayKEIterations + 1, this.DelayKEIterations <= 0);
                                }

                                if (PreserveDPOnIteration)
                                {
                                    // Preserve deltaP..
                                    CNetworkPort a, b;
                                    // The upstream port is chosen by the sign of port 0's flow.
                                    if (fcalc.Ports[0].Port.FlowStream.MassFlowrate.Value > 0)
                                    {
                                        a = fcalc.Ports[0];
                                        b = fcalc.Ports[1];
                                    }
                                    else
                                    {
                                        a = fcalc.Ports[1];
                                        b = fcalc.Ports[0];
                                    }
                                    // Only the first pass reflashes. If the snapshots were 5.0e5
                                    // and 4.0e5 and downstream now reads 3.8e5, upstream is
                                    // reflashed at 4.8e5 with its current enthalpy.
                                    if (iteratePressureCalc == 0)
                                    {
                                        var delp = a.Pressure - b.Pressure;
                                        var pout = b.Port.FlowStream.GetPhaseByID(0).Pressure.Value + delp;
                                        var hin = a.Port.FlowStream.GetPhaseByID(0).Enthalpy.Value;
                                        fcalc.UnitOp.PropertyPackage.ReflashStreamWithSameComposition(a.Port.FlowStream, PU.FlashType.Pressure_Enthalpy, pout, hin);
                                    }
                                    // Point pressures are blanked on every pass so the op rebuilds
                                    // its internal profile.
                                    foreach (SS.IPointValue pv in fcalc.UnitOp.PointValues)
                                    {
                                        pv.FlowStream.GetPhaseByID(0).Pressure.Value = PU.RealValue.FEMPTY;
                                    }
                                }

                                fssop = fcalc.UnitOp.SolverUnitOp as SSEO.ISSUnitOp;
                                fssop.SetRequiredAccuracy(mInnerTol);
                                fcr.Port = null;
                                CNetworkPort fChokedPort = null;
                                if (fcalc.IsSink)
                                {
                                    // only check for chokes where we could have chokes 
                                    for (k = 0; k < fcalc.Ports.GetUpperBound(0) + 1; k++)
                                    {
                                        //puts in the port pointer 
                                        if (fcalc.Ports[k].Port.PortType == PortDirectionEnum.Outlet)
                                        {
                                            fcr.Port = fcalc.Ports[k].Port;
                                            fChokedPort = fcalc.Ports[k];
                                            break;
                                        }
                                    }
                                }

                                fcalc.InletPressureCalc(ref fcr);
                                // updates the choking report information
                                if (fcr.Port != null)
                                {
                                    fcr.Port.IsPortChoked = fcr.IsChoked;
                                }

                                if (fcr.IsChoked && fChokedPort != null)
                                {
                                    fChokedPort.IsChokedBoundary = true;
                                    fChokedPort.ChokePressure = fcr.Pressure;
                                    fChokedPort.ChokeEnthalpy = fcr.Enthalpy;
                                    fcr.Port.ChokePressure.Value = fcr.Pressure;
                                }
                                else if(fChokedPort != null)
                                {
                                    fcr.Port.ChokePressure.Erase();
                                    fChokedPort.IsChokedBoundary = false;
                                }
                            }
                        }
                    }

                    // The error is the relative change of each port's pressure from its snapshot.
                    // 2.00e5 to 2.02e5 gives 0.01, far above the default 1e-4.
                    allConv = true;

                    fmaxerr = 0;

                    fsiz = mPorts.Count;
                    HashSet<SS.IUnitOp> culledSet = new HashSet<SS.IUnitOp>();

                    for (i = 0; i < fsiz; i++)
                    {
                        fnetprt = (CNetworkPort)mPorts[i];
                        frport = fnetprt.Port;
                        fphs = frport.FlowStream.GetPhaseByID(0);

                        // Any port still without a pressure after the calculations stops the inner
                        // loop.
                        if (fphs.Pressure.IsUnknown)
                        {
                            throw new Exception(rstr.InletPCalcFail);
                        }

                        // Choked boundaries are excluded from the error, since their pressure is
                        // forced.
                        if (!fnetprt.IsChokedBoundary)
                        {

                            CNetworkPortError lastErrorObj = null;
                            if (fnetprt.ErrorHistory.Count > 0)
                            {
                                lastErrorObj = (CNetworkPortError)fnetprt.ErrorHistory[fnetprt.ErrorHistory.Count - 1];
                            }
                            ferr = ((fphs.Pressure.Value - fnetprt.Pressure) / (fnetprt.Pressure));
                            fnetperr = new CNetworkPortError();
                            fnetperr.Error = ferr;
                            fnetperr.Pressure = fphs.Pressure.Value;
                            fnetprt.ErrorHistory.Add(fnetperr);

                            // Set Max error..
                            if (Math.Abs(ferr) >= fmaxerr)
                            {
                                fmaxerr = Math.Abs(ferr);
                                this.mInnerLastError = fmaxerr;
                                SS.IUnitOp fop = null;
                                frport.GetUnitOpConnected(0, ref fop);
                                string strUnitType = "";
                                if (fop != null)
                                {
                                    fop.WhatTypeUnitOp(ref strUnitType);
                                }
                                if ((fop == null) || (strUnitType != "PipeSegment"))
                                {
                                    frport.GetUnitOpConnected(1, ref fop);
                                }

                                if (fop != null)
                                {
                                    mMaxErrorUnitOp = fop.Name;
                                }
                            }

                            if (Math.Abs(ferr) > mInnerTol)
                            {
                                allConv = false;
                            }

                            // Iterate the unit op at a port whose error is increasing
                            if (IterateUnitOpsOnIncreasingError && mInletPUnitOps != null && iterationCount > this.DelayKEIterations + 1 && lastErrorObj != null && Math.Abs(ferr) > Math.Abs(lastErrorObj.Error))
                            {
                                SS.IUnitOp unit = null;
                                frport.GetUnitOpConnected(0, ref unit);
                                if (unit == null) frport.GetUnitOpConnected(1, ref unit);
                                if (unit != null && fIterateCalcs.ContainsKey(unit) && culledSet.Add(unit))
                                {
                                    fIterateCalcs[unit] += 1;
                                }
                            }
                        }

                        // Damping is applied at every port, choked ones included; a damper of 1.0
                        // keeps the new pressure unchanged.
                        fphs.Pressure.Value = fnetprt.Pressure + mInnerDamper * (fphs.Pressure.Value - fnetprt.Pressure);
                    }

                    // Check the convergence of the duties..
                    allDutyConv = true;
                    fmaxenergyerr = 0.0;
                    fsiz = mReverseUnitOps.Count;
                    for (i = 0; i < fsiz; i++)
                    {
                        fcalc = (CBaseOp)(mReverseUnitOps[i]);
                        // Duties of 1e-4 or less, and changes of 1e-4 or less, are skipped. A
                        // rising duty is divided by the new duty and a falling one by the old: 100
                        // to 110 gives 10/110 ≈ 0.091, and 100 to 90 gives 10/100 = 0.1, both
                        // above the default 0.01.
                        if (Math.Abs(fcalc.Duty) > 0.0001 && Math.Abs(fcalc.Duty - fcalc.DutyPrev) > 0.0001)
                        {
                            
                            if (fcalc.Duty > fcalc.DutyPrev || fcalc.DutyPrev == 0)
                            {
                                fdelduty = Math.Abs((fcalc.Duty - fcalc.DutyPrev) / (fcalc.Duty));
                            }
                            else
                            {
                                fdelduty = Math.Abs((fcalc.Duty - fcalc.DutyPrev) / (fcalc.DutyPrev));
                            }

                            // Set Max error..

                            if (Math.Abs(fdelduty) >= fmaxenergyerr)
                            {
                                fmaxenergyerr = Math.Abs(fdelduty);
                                this.mInnerLastDutyError = fmaxenergyerr;
                            }

                            if (Math.Abs(fdelduty) > mInnerDutyTol)
                            {
                                allDutyConv = false;
                            }

                        }
                        // Stored every pass, so the next pass compares against this one.
                        fcalc.DutyPrev = fcalc.Duty;
                    }

                    // Status is published only outside Jacobian evaluations, so the perturbed
                    // calls made by the outer solver do not flood the callbacks.
                    if (!InJacobian)
                    {
                        ((solverStatus[0]) as Data.IntegerProperty).Value = mInnerLastIter;
                        ((solverStatus[1]) as Data.RealProperty).Value = mInnerLastError;
                        ((solverStatus[2]) as Data.RealProperty).Value = mInnerLastDutyError;
                        ((solverStatus[6]) as Data.StringProperty).Value = mMaxErrorUnitOp;
                        DoCallBack();
                    }

                    // Leaving at the cap keeps whatever convergence flags the last pass set.
                    if (iterationCount >= InnerIterMax)
                        break;
                }

                // Reset for non convergence on chokes manually here..
                fsiz = mPorts.Count;
                // Choked boundaries are put back to their specified pressure after the loop as
                // well.
                for (i = 0; i < fsiz; i++)
                {
                    fnetprt = (CNetworkPort)mPorts[i];
                    if (fnetprt.IsChokedBoundary)
                    {
                        fnetprt = (CNetworkPort)mPorts[i];
                        frport = fnetprt.Port;
                        fphs = frport.FlowStream.GetPhaseByID(0);
                        fphs.Pressure.Value = fnetprt.PressureSpec;
                    }
                }

                // Update the end point values of the pipes from their ports..
                fsiz = mReverseUnitOps.Count;
                // Each PipeSegment's first and last point values are copied from its port 0 and
                // port 1 streams.
                for (i = 0; i < fsiz; i++)
                {
                    fcalc = (CBaseOp)mReverseUnitOps[i];
                    fcalc.UnitOp.WhatTypeUnitOp(ref sUnitType);
                    if (sUnitType == "PipeSegment")
                    {
                        fstm = fcalc.UnitOp.PointValues[0].FlowStream;
                        frport = fcalc.UnitOp.PortCollection.Item(0);
                        fstm.UpdateStreamByValue(frport.FlowStream);

                        fstm = fcalc.UnitOp.PointValues[fcalc.UnitOp.PointValues.GetUpperBound(0)].FlowStream;
                        frport = fcalc.UnitOp.PortCollection.Item(1);
                        fstm.UpdateStreamByValue(frport.FlowStream);
                    }
                }

                // Non-convergence is fatal only without tears; with tears, the outer solver
                // receives the residuals and keeps iterating.
                if (!allConv || !allDutyConv) // Something might barf, or loop might be diverging..
                {
                    if (mTears.Count == 0)
                    {
                        // No looping, so we give up..
                        throw new Exception(rstr.FailedToConverge);
                    }
                }

                if (Errors != null)
                {
                    fsiz = mPorts.Count;
                    // The first tear-count entries are zeroed so that unused slots report no
                    // error.
                    int tSiz = mTears.Count;

                    for (i = 0; i < tSiz; i++)
                    {
                        Errors[i] = 0.0;
                        if (RelErrors != null)
                        {
                            RelErrors[i] = 0.0;
                        }
                    }

                    // Assign error to tears of tee operations

                    int teeTearSiz = mTearTees.Count;
                    bool tearteeFlag = true;
                    // When there are as many tear tees as tears, each tee's residual comes from a
                    // port with a non-zero, non-FEMPTY error; if several qualify, the last one
                    // wins.
                    if (teeTearSiz == tSiz)
                    {
                        for (int ti = 0; ti < teeTearSiz; ++ti)
                        {
                            CBaseOp teeOp = (CBaseOp)mTearTees[ti];
                            fnetprt = null;
                            if (teeOp != null)
                            {
                                for (int j_ = 0; j_ < teeOp.Ports.Length; j_++)
                                {
                                    fnetprt = teeOp.Ports[j_];
                                    if (fnetprt.AbsNetworkError != 0.0 && fnetprt.AbsNetworkError != PU.RealValue.FEMPTY)
                                    {
                                        tearteeFlag = false;
                                        Errors[ti] = fnetprt.AbsNetworkError;
                                        if (RelErrors != null)
                                            RelErrors[ti] = fnetprt.RelNetworkError;
                                    }
                                }
                            }
                        }
                    }

                    // The fallback packs every port's non-zero error into consecutive slots:
                    // errors at ports 3 and 7 fill Errors[0] and Errors[1].
                    if (!(teeTearSiz == tSiz) || tearteeFlag)
                    {

                        fidx = 0;

                        for (i = 0; i < fsiz; i = i + 1)
                        {
                            fnetprt = (CNetworkPort)mPorts[i];

                            if (fnetprt.AbsNetworkError != 0.0 && fnetprt.AbsNetworkError != PU.RealValue.FEMPTY)
                            {
                                Errors[fidx] = fnetprt.AbsNetworkError;
                                if (RelErrors != null)
                                    RelErrors[fidx] = fnetprt.RelNetworkError;
                                fidx = fidx + 1;
                            }
                        }
                    }
                }

                if (!InJacobian)
                {
                    EchoTearFlows(1);
                    EchoTearErrors(1);
                }
            }
            catch (Exception Ex)
            {
                string sMess = "";

                // Each message in the exception chain is logged before the inner error callback
                // runs and the wrapped exception is thrown.
                Exception fex = Ex;

                do
                {
                    sMess = fex.Message;
                    fex = fex.InnerException;
                    DiagnosticMessage(sMess, SS.SolverMessageTypeEnum.ERROR,
                        "Network", true, true);
                } while (fex != null);

                mInnerErrorCallBack?.Invoke(this);
                this.DoCallBack();

                throw new Exception(rstr.InnerLoopFail, Ex); 
            }
            finally
            {
                // Restores the caller's flash level on every exit path.
                mThermo.FlashLevel = origFlvl;
            }
        }

        /// <summary>
        /// Estimate the tear unitops at tear locations,perform calculations and tear as 
        /// needed.
        /// </summary>
        private void SolveLooped(Random rng)
        {
            PU.FlashCalculationLevelEnum origFlvl = PU.FlashCalculationLevelEnum.Spec;
            CNetworkPort fnetp;
            int i, k, fsiz;
            CTear ftear = null;
            PU.RealValue[] fvalfromtear = null;
            double[] ferrfromtear = null;

            try
            {
                origFlvl = mThermo.FlashLevel;
                // Spec level applies between outer evaluations; SolverFunction switches to Flash
                // for its own duration and restores this level on return.
                mThermo.FlashLevel = PU.FlashCalculationLevelEnum.Spec;

                // Initial prediction from calcs
                fsiz = mTears.Count;
                fvalfromtear = new PU.RealValue[fsiz];
                for (i = 0; i < mTears.Count; i++)
                {
                    ftear = (CTear)(mTears[i]);
                    fvalfromtear[i] = ftear.MassFlow;
                }

                k = fsiz;

                // Residuals start as FEMPTY until the first evaluation fills them.
                ferrfromtear = new double[k];
                for (i = 0; i < k; i++)
                {
                    ferrfromtear[i] = PU.RealValue.FEMPTY;
                }

                // Solve the network.
                CNonLinearEquationSet fset = new CNonLinearEquationSet(rstr.NetworkSolution, fvalfromtear, ferrfromtear, this.mOuterStatus, rng)
                {
                    CallBack = SolverFunction,
                    ErrorCallBack = mOuterErrorCallBack,
                    IterationCallBack = mOuterIterationCallBack,
                    MaxIter = this.mOuterIterMax,
                    ResidualTolerance = mOuterPressTol,
                    VariableTolerance = mOuterMassTol,
                    AdjustTol = true,
                    Solver = this,
                    JacobianMaxStep = mJacobianMaxStep,
                    JacobianMinStep = mJacobianMinStep,
                    LoopDamper = mOuterDamper
                };

                fset.Solve();

                // Now apply network boundaries ..
                fsiz = mPorts.Count;
                // After the outer solve, each outlet is flashed at its specified pressure with its
                // current enthalpy; a missing pressure spec throws.
                for (i = 0; i < fsiz; i++)
                {
                    fnetp = (CNetworkPort)mPorts[i];
                    if (fnetp.Port.PortType == PortDirectionEnum.Outlet)
                    {
                        // Finally.. set the outlet pressure..
                        if (fnetp.PressureSpec == PU.RealValue.FEMPTY)
                        {
                            throw new Exception(rstr.MissingPSpec);
                        }

                        this.mThermo.FlashStream(fnetp.Port.FlowStream,
                            PU.FlashType.Pressure_Enthalpy,
                            fnetp.PressureSpec,
                            fnetp.Port.FlowStream.GetPhaseByID(0).Enthalpy.Value);
                    }
                }
            }
            catch (Exception Ex)
            {
                throw new Exception(rstr.FailedToSolveLoopedNet, Ex); 
            }
            finally
            {
                mThermo.FlashLevel = origFlvl;
            }
        }

        /// <summary>
        ///  simple solution of the system
        /// </summary>
        private void SolveConvergent(Random rng)
        {
            try
            {
                SolverFunction(false, null, null, rng);
            }
            catch (Exception Ex)
            {
                throw new Exception(rstr.FailedToSolveConvNet, Ex);
            }
        }

        /// <summary>
        /// ClearResults()
        /// reset results
        /// </summary>
        public void ClearResults(bool PresFlag)
        {
            PU.IFlowStream fstm = null;
            CNetworkPort fnetprt = null;
            int i = -32767, j = -32767, k = -32767, fnum = -32767;
            PU.IPhase fphs = null;
            SS.IPort frport = null;

            if (mPorts == null | mAllUnitOps == null)
            {
                throw new ArgumentNullException();
            }

            try
            {
                // First, blank up flow sheet..
                fnum = mPorts.Count;
                for (i = 0; i < fnum; i++)
                {
                    fnetprt = (CNetworkPort)mPorts[i];
                    frport = fnetprt.Port;
                    fstm = frport.FlowStream;
                    fphs = fstm.GetPhaseByID(0);
                    fnetprt.ErrorHistory.Clear();
                    if (frport.PortType == PortDirectionEnum.Inlet)
                    {
                        if (PresFlag)
                        {
                            fphs.Pressure.Erase();
                        }
                    }
                    else if (frport.PortType == PortDirectionEnum.Outlet)
                    {
                        bool flowgoingin = false;
                        SS.IUnitOp fop = null;
                        frport.GetUnitOpConnected(0, ref fop);

                        if (fop == null)
                        {
                            frport.GetUnitOpConnected(1, ref fop);
                        }

                        if (fop != null)
                        {
                            // Same direction test as ApplyReferenceConditions: port 0 with
                            // positive flow or port 1 with negative flow means flow enters here.
                            if (fop.PortCollection.Item(0) == frport)
                            {
                                if (fstm.MassFlowrate.Value > 0.0)
                                {
                                    flowgoingin = true;
                                }
                            }
                            else
                            {
                                if (fop.PortCollection.Item(1) == frport)
                                {
                                    if (fstm.MassFlowrate.Value < 0.0)
                                    {
                                        flowgoingin = true;
                                    }
                                }
                            }
                        }

                        if (!flowgoingin)
                        {
                            fstm.MassFlowrate.Erase();
                            fphs.Enthalpy.Erase();
                            fphs.MolecularWeight.Erase();
                            k = fphs.NumberOfCompounds;
                            for (j = 0; j < k; j++)
                            {
                                fphs.ComponentMoleFractions[j].Value = PU.RealValue.FEMPTY;
                            }
                        }
                    }
                    else if (frport.PortType != PortDirectionEnum.Bidirectional)
                    {
                        fstm.MassFlowrate.Erase();
                        if (PresFlag)
                        {
                            fphs.Pressure.Erase();
                        }

                        fphs.Enthalpy.Erase();
                        fphs.MolecularWeight.Erase();
                        k = fphs.NumberOfCompounds;
                        for (j = 0; j < k; j++)
                        {
                            fphs.ComponentMoleFractions[j].Value = PU.RealValue.FEMPTY;
                        }
                    }
                    fphs.Temperature.Erase();
                    fnetprt.KineticEnthalpy = 0.0;
                }

                // Erase all results for the operations
                fnum = mAllUnitOps.Count;
                for (j = 0; j < fnum; j++)
                {
                    CBaseOp fcalc;
                    fcalc = (CBaseOp)(mAllUnitOps[j]);
                    SS.IHydraulicFlowStream fflstm;
                    for (i = 0; i < fcalc.UnitOp.PointValues.Length; i++)
                    {
                        fflstm = fcalc.UnitOp.PointValues[i].FlowStream;
                        fflstm.MassFlowrate.Erase();
                        PU.IPhase fflphs = fflstm.GetPhaseByID(0);
                        fflphs.Pressure.Erase();
                        fflphs.Temperature.Erase();
                        fflphs.Enthalpy.Erase();
                        fflphs.Entropy.Erase();
                        fflphs.MolarVapourFraction.Erase();
                    }
                }
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
        }

        /// <summary>
        ///  Resequence the calculation unit ops (CBaseOps) so that each unit op can be evaluated.
        /// </summary>
        private bool Resequence()
        {
            var ReArrInversePathways = false;
            SS.IPort fport = null;
            CBaseOp fcalc, f2op;
            SS.UnitOp frmop, f2rmop = null;
            double fchmxflw, fchnxflw;
            int i = -32767, j = -32767, k = -32767, fparcnt, fnncnt;
            ArrayList fse = null;

            try
            {
                k = mAllUnitOps.Count;
                for (i = 0; i < k; i++)
                {
                    fcalc = (CBaseOp)(mAllUnitOps[i]);
                    fcalc.Analysed = false;
                }

                fse = new ArrayList();

                while (true)
                {
                    j = 0;
                    for (i = 0; i < k; i++)
                    {
                        fcalc = (CBaseOp)(mAllUnitOps[i]);
                        if (!fcalc.Analysed)
                        {
                            if (fcalc.IsSource)
                            {
                                fcalc.Analysed = true;
                                fse.Add(fcalc);
                                j = j + 1;
                            }
                            else
                            {
                                frmop = fcalc.UnitOp;
                                fnncnt = fcalc.Ports.Length;

                                if (fnncnt > 3)
                                {
                                    throw new Exception(rstr.FittingWithInvalidNumberOfPorts);
                                }

                                fparcnt = 0;
                                int outcnt = 0;
                                fchnxflw = 1.0E+20;
                                fchmxflw = -(1.0E+20);
                                int ncons = fnncnt;
                                FlowDirectionEnum fdir = FlowDirectionEnum.Unknown;
                                for (int fnw = 0; fnw < fnncnt; fnw++)
                                {
                                    fport = fcalc.Ports[fnw].Port;
                                    // Returns the flow direction at the port and the neighbouring
                                    // framework op, which is then mapped to its wrapper.
                                    fdir = frmop.FlowDirectionAtPort(fport, ref f2rmop);
                                    f2op = null;

                                    CBaseOp zop;
                                    int fcon = mAllUnitOps.Count;
                                    for (int s = 0; s < fcon; s++)
                                    {
                                        zop = (CBaseOp)(mAllUnitOps[s]);
                                        if (f2rmop == zop.UnitOp)
                                        {
                                            f2op = zop;
                                            break;
                                        }
                                    }

                                    if (fdir == FlowDirectionEnum.In)
                                    {
                                        if (f2op != null && f2op.Analysed)
                                        {
                                            fparcnt = fparcnt + 1;
                                        }
                                    }
                                    else if (fdir == FlowDirectionEnum.Out)
                                    {
                                        outcnt++;
                                        if (Math.Abs(fport.FlowStream.MassFlowrate.Value) < fchnxflw)
                                        {
                                            fchnxflw = Math.Abs(fport.FlowStream.MassFlowrate.Value);
                                        }
                                        if (Math.Abs(fport.FlowStream.MassFlowrate.Value) > fchmxflw)
                                        {
                                            fchmxflw = Math.Abs(fport.FlowStream.MassFlowrate.Value);
                                        }
                                    }
                                    else if (fdir == FlowDirectionEnum.Unknown)
                                    {
                                        throw new Exception(rstr.UndeterminedFlowDirection);
                                    }
                                    
                                }

                                if (ncons == 2)
                                {
                                    if (fparcnt == 1 && outcnt == 1)
                                    {
                                        fcalc.Analysed = true;
                                        fse.Add(fcalc);
                                        j = j + 1;
                                    }
                                }
                                else if (fparcnt == 2 && outcnt == 1)
                                {
                                    fcalc.Analysed = true;
                                    fse.Add(fcalc);
                                    j = j + 1;
                                }
                                else if (fparcnt == 1 && outcnt == 2)
                                {
                                    if (ReArrInversePathways)
                                    {
                                        fcalc.Analysed = true;
                                        fse.Add(fcalc);
                                        j = j + 1;
                                    }
                                }
                            }
                        }
                    }

                    // A pass that adds nothing switches on relaxed mode once, with j set to -1 so
                    // the loop continues; a second empty pass ends it.
                    if (j <= 0)
                    {
                        if (fse.Count != mAllUnitOps.Count && !ReArrInversePathways)
                        {
                            ReArrInversePathways = true;
                            j = -1;
                        }
                        if (j == 0)
                        {
                            break;
                        }
                    }
                }

                // Apply only if we won..
                if (mReverseUnitOps.Count == fse.Count)
                {
                    mReverseUnitOps.Clear();
                    j = fse.Count;
                    for (i = j - 1; i >= 0; i--)
                    {
                        mReverseUnitOps.Add(fse[i]);
                    }

                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(rstr.SequenceFail, ex);
            }
        }

        /// <summary>
        /// Track down outer loop.
        /// </summary>
        internal void OuterLoopStatus(int iter, double error)
        {
        }

        #region mixed case property wrappers
        public bool AdjustTol
        {
            get
            {
                try
                {
                    return mAdjustTol;
                }
                catch (Exception Ex)
                {
                    throw Ex;
                }
            }
            set
            {
                try
                {
                    mAdjustTol = value;
                }
                catch (Exception Ex)
                {
                    throw Ex;
                }
            }
        }

        /// <summary>
        /// Reset by Solve, read by callers to see how many inner loop runs a solve needed.
        /// </summary>
        public int FunctionCallCount
        {
            get
            {
                return mFunctionCallCount;
            }
            set
            {
                mFunctionCallCount = value;
            }
        }


        /// <summary>
        /// Index into mPorts; an out-of-range index throws from the ArrayList.
        /// </summary>
        public SS.IPort GetPort(int i)
        {
            return ((CNetworkPort)mPorts[i]).Port;
        }

        public double GetPortErrorAbsolute(int i)
        {
            return ((CNetworkPort)mPorts[i]).AbsNetworkError;
        }

        public double GetPortErrorRelative(int i)
        {
            return ((CNetworkPort)mPorts[i]).RelNetworkError;
        }

        /// <summary>
        /// Returns the first wrapper whose UnitOp is the same reference, or null when the op did
        /// not qualify in InitCalcs.
        /// </summary>
        internal CBaseOp GetCalcUnitOp(SS.UnitOp frameOp)
        {
            int n = mAllUnitOps.Count;
            CBaseOp fUn = null;
            for (int i = 0; i < n; i++)
            {
                if (((CBaseOp)mAllUnitOps[i]).UnitOp == frameOp)
                {
                    fUn = (CBaseOp)mAllUnitOps[i];
                    break;
                }
            }
            return fUn;
        }

        public InfoCallBackType InnerUnitOpCallBack
        {
            get
            {
                return mInnerUnitOpCallBack;
            }
            set
            {
                mInnerUnitOpCallBack = value;
            }
        }

        public double InnerDamper
        {
            get
            {
                return mInnerDamper;
            }
            set
            {
                mInnerDamper = value;
            }
        }

        public double OuterDamper
        {
            get
            {
                return mOuterDamper;
            }
            set
            {
                mOuterDamper = value;
            }
        }


        public InfoCallBackType InnerErrorCallBack
        {
            get
            {
                return mInnerErrorCallBack;
            }
            set
            {
                mInnerErrorCallBack = value;
            }
        }

        public InfoCallBackType InnerIterationCallBack
        {
            get
            {
                return mInnerIterationCallBack;
            }
            set
            {
                mInnerIterationCallBack = value;
            }
        }

        public double InnerLastError
        {
            get
            {
                return mInnerLastError;
            }
            set
            {
                mInnerLastError = value;
            }
        }


        public double InnerLastDutyError
        {
            get
            {
                return mInnerLastDutyError;
            }
            set
            {
                mInnerLastDutyError = value;
            }
        }

        public int InnerLastIter
        {
            get
            {
                return mInnerLastIter;
            }
            set
            {
                mInnerLastIter = value;
            }
        }

        public double InnerTol
        {
            get
            {
                return mInnerTol;
            }
            set
            {
                mInnerTol = value;
            }
        }

        public double InnerDutyTol
        {
            get
            {
                return mInnerDutyTol;
            }
            set
            {
                mInnerDutyTol = value;
            }
        }

        public double JacobianMaxStep
        {
            get
            {
                return mJacobianMaxStep;
            }
            set
            {
                mJacobianMaxStep = value;
            }
        }

        public double JacobianMinStep
        {
            get
            {
                return mJacobianMinStep;
            }
            set
            {
                mJacobianMinStep = value;
            }
        }
        public InfoCallBackType OuterErrorCallBack
        {
            get
            {
                return mOuterErrorCallBack;
            }
            set
            {
                mOuterErrorCallBack = value;
            }
        }

        public InfoCallBackType OuterIterationCallBack
        {
            get
            {
                return mOuterIterationCallBack;
            }
            set
            {
                mOuterIterationCallBack = value;
            }
        }

        /// <summary>
        /// Internal so the estimator side can read or replace the tear list.
        /// </summary>
        internal ArrayList Tears
        {
            get
            {
                return mTears;
            }
            set
            {
                mTears = value;
            }
        }

        public int InnerIterMax
        {
            get
            {
                return mInnerIterMax;
            }
            set
            {
                mInnerIterMax = value;
            }
        }

        public double OuterPressureTolerance
        {
            get
            {
                return mOuterPressTol;
            }
            set
            {
                mOuterPressTol = value;
            }
        }

        public double OuterMassTolerance
        {
            get
            {
                return mOuterMassTol;
            }
            set
            {
                mOuterMassTol = value;
            }
        }

        public int OuterIterMax
        {
            get
            {
                return mOuterIterMax;
            }
            set
            {
                mOuterIterMax = value;
            }
        }

        public int OuterLastIter
        {
            get
            {
                return mOuterLastIter;
            }
            set
            {
                mOuterLastIter = value;
            }
        }

        /// <summary>
        /// Returns the live list, not a copy.
        /// </summary>
        public ArrayList Ports
        {
            get
            {
                return mPorts;
            }
        }

        public int PrintLevel
        {
            get
            {
                return mPrintLevel;
            }
            set
            {
                mPrintLevel = value;
            }
        }

        public bool ThrowOnError
        {
            get
            {
                try
                {
                    return mThrowOnError;
                }
                catch (Exception Ex)
                {
                    throw Ex;
                }
            }
            set
            {
                try
                {
                    mThrowOnError = value;
                }
                catch (Exception Ex)
                {
                    throw Ex;
                }
            }
        }
        public NonLinearSolverMethod NonlinearSolver
        {
            get
            {
                return mNonLinearMethod;
            }
            set
            {
                mNonLinearMethod = value;
            }
        }
        #endregion

        /// <summary>
        /// Called by the equation set after each outer iteration: it records the values, publishes
        /// status and logs the iteration number.
        /// </summary>
        public void OuterStatus(int iter, double error)
        {
            mOuterLastIter = iter;
            mOuterLastError = error;
            ((solverStatus[3]) as Data.IntegerProperty).Value = mOuterLastIter;
            ((solverStatus[4]) as Data.RealProperty).Value = mOuterLastError;
            DoCallBack();

            DiagnosticMessage(String.Format(rstr.OuterIterEquals, iter), SS.SolverMessageTypeEnum.INFORMATION,
                    "Loop", true, false);
        }

        #region properties

        public override SS.SolverStatusHandler SolverStatusUpdate
        {
            get
            {
                return mSolverStatusUpdate;
            }
            set
            {
                mSolverStatusUpdate = value;
            }
        }
        #endregion

        /// <summary>
        /// Checks that the network can be solved and collects every problem into WhatsUpDoc. It
        /// looks at pressure-seeing ops, linkage, per-port connections, boundary specs and the
        /// count of boundary conditions, and returns false on any error. Only when all checks pass
        /// does the base class give the final verdict. Port type changes from FixPortsForVelPresBCs
        /// stay on the network.
        /// </summary>
        public override bool IsSolvable(ref string WhatsUpDoc)
        {
            string fmsg = "";
            int k = -32767, swc = 0, swd = -32767, swfl = -32767, bpcnt = -32767, flcnt, fnumc;
            int eqnt = -32767;
            int swpi = -32767, swni = -32767;
            int i = -32767, fak = 0, fik = 0;
            int shoutpaths = 0;
            SS.IPortCollection fports = null;
            SS.IPort frport = null;
            SS.IUnitOp fremop = null, f2remop = null;

            ArrayList fnetfps = null;
            ArrayList fnetpps = null;
            int scnt = 0;
            bool firstSyntax = true;

            try
            {
                WhatsUpDoc = "";
                if (mIMessages != null)
                {
                    mIMessages.Clear();
                }

                SS.IUnitOpCollection fops = Network.UnitOps;
                if (fops.Count == 0)
                {
                    fmsg = rstr.NeedsOneUnitOp;
                    DiagnosticMessage(fmsg, SS.SolverMessageTypeEnum.ERROR,
                            "Network", false, true);
                    WhatsUpDoc = fmsg;
                    return false;
                }

                // Fix the port types of the bidirectional boundaries..
                FixPortsForVelPresBCs(fops);

                //Create list of operations...
                SS.CSolver.ObjectAnalysisStatus[] fstats = GetUnitOperationStatus(fops);

                // Zip pairs each op with its status by position, which holds because the statuses
                // come from the same collection.
                var allUnitOps = fops.Zip(fstats, (unit, stat) => new KeyValuePair<SS.IUnitOp, SS.CSolver.ObjectAnalysisStatus>(unit, stat));

                var vpUnitOps = allUnitOps
                    .Where(p => p.Value.PVPortError)
                    .Select(p => p.Key)
                    .ToList();

                var unitOps = allUnitOps
                    .Where(p => !p.Value.Excluded)
                    .Select(p => p.Key)
                    .ToList();

                var pressUnitOps = allUnitOps
                    .Where(p => !p.Value.Excluded && p.Value.SeePressure)
                    .Select(p => p.Key)
                    .ToList();

                eqnt = unitOps.Count;
                if (pressUnitOps.Count == 0)
                {
                    fmsg = rstr.NeedsOneSolvableUnitOp;
                    DiagnosticMessage(fmsg, SS.SolverMessageTypeEnum.ERROR,
                        "Network", false, true);
                    WhatsUpDoc = WhatsUpDoc + '\n' + fmsg;
                    firstSyntax = false;
                    // With no pressure-seeing ops and no non-excluded ops, all ops are checked
                    // below so their problems still appear.
                    if (eqnt == 0)
                    {
                        unitOps.AddRange(fops);
                        eqnt = unitOps.Count;
                    }
                }

                if (vpUnitOps.Count > 0)
                {
                    fmsg = rstr.MultiplePressureFlowBCs;
                    DiagnosticMessage(fmsg, SS.SolverMessageTypeEnum.ERROR,
                        "Boundary", false, true);
                    WhatsUpDoc = WhatsUpDoc + '\n' + fmsg;
                    firstSyntax = false;
                }

                // Check linkages
                if (!CheckNetworkLinkage())
                {
                    // The base class fills in its own message, but false is returned either way.
                    base.IsSolvable(ref WhatsUpDoc);
                    return false;
                }

                //Check for synatctical errors here..
                fnetfps = new ArrayList();
                fnetpps = new ArrayList();
                for (i = 0; (i < eqnt); i++)
                {
                    fremop = unitOps[i];
                    // find ports that are connected to only port each
                    swpi = 0;
                    swni = 0;
                    swfl = 0;
                    fports = fremop.PortCollection;
                    swd = fports.Count;
                    for (k = 0; k < swd; k++)
                    {
                        frport = fports.Item(k);
                        if (frport == null)
                        {
                            fmsg = String.Format(rstr.IncompleteConnectivity, fremop.Name);
                            DiagnosticMessage(fmsg, SS.SolverMessageTypeEnum.ERROR,
                                "Network", false, true);
                            WhatsUpDoc = WhatsUpDoc + '\n' + fmsg;
                            firstSyntax = false;
                        }
                        else
                        {
                            if ((fremop as SS.UnitOp).IsPortActive(k))
                            {
                                // scnt counts the ops attached to the port, from 0 to 2. Two means
                                // an internal port; one makes an outlet a pressure boundary, an
                                // inlet a flow boundary, and a bidirectional port both.
                                scnt = 0;
                                for (bpcnt = 0; bpcnt <= 1; bpcnt++)
                                {
                                    frport.GetUnitOpConnected(bpcnt, ref f2remop);
                                    if (f2remop != null)
                                    {
                                        scnt = scnt + 1;
                                    }
                                }

                                if (scnt == 2)
                                {
                                    swpi = swpi + 1;
                                }

                                if (frport.PortType == PortDirectionEnum.Outlet && scnt > 1)
                                {
                                    fmsg = string.Format(rstr.PressureSpecOnlyAllowedAtBoundary, fremop.Name);
                                    DiagnosticMessage(fmsg, SS.SolverMessageTypeEnum.ERROR,
                                        "Boundary", false, true);
                                    WhatsUpDoc = WhatsUpDoc + '\n' + fmsg;
                                    firstSyntax = false;
                                }
                                else if (frport.PortType == PortDirectionEnum.Inlet && scnt > 1)
                                {
                                    fmsg = string.Format(rstr.FlowSpecOnlyAllowedAtBoundary, fremop.Name);
                                    DiagnosticMessage(fmsg, SS.SolverMessageTypeEnum.ERROR,
                                        "Boundary", false, true);
                                    WhatsUpDoc = WhatsUpDoc + '\n' + fmsg;
                                    firstSyntax = false;
                                }
                                else if (frport.PortType == PortDirectionEnum.Outlet && scnt == 1)
                                {
                                    swni = swni + 1;
                                    fnetpps.Add(frport);
                                }
                                else if (frport.PortType == PortDirectionEnum.Inlet && scnt == 1)
                                {
                                    swfl = swfl + 1;
                                    fnetfps.Add(frport);
                                }
                                else if (frport.PortType == PortDirectionEnum.Bidirectional && scnt == 1)
                                {
                                    swni = swni + 1;
                                    fnetpps.Add(frport);
                                    swfl = swfl + 1;
                                    fnetfps.Add(frport);
                                    shoutpaths = shoutpaths + 1;
                                }
                            }
                        }
                    }

                    // In case the pipe is not connnected to another pipe
                    if (swd == 2 && swpi < 2)
                    {
                        swc = swc + 2 - swpi;
                    }

                    // Check for isolated operations
                    if (swpi == 0)
                    {
                        if (swni == 0)
                        {
                            fmsg = string.Format(rstr.SingletonWithoutPressure, fremop.Name);
                            DiagnosticMessage(fmsg, SS.SolverMessageTypeEnum.WARN,
                                "Boundary", false, true);
                            WhatsUpDoc = WhatsUpDoc + '\n' + fmsg;
                        }
                        else if (swfl > 1)
                        {
                            // An error will be raised since the network requires more than one
                            // flow spec.
                            fmsg = string.Format(rstr.SingletonWithMultipleFlows, fremop.Name);
                            DiagnosticMessage(fmsg, SS.SolverMessageTypeEnum.ERROR,
                                "Boundary", false, true);
                            WhatsUpDoc = WhatsUpDoc + '\n' + fmsg;
                            fremop.Ignore = true;
                        }
                        else if (swni + swfl != 2)
                        {
                            // This alert shuold not be raised for flare tip as it only connects 
                            // to one pipe but it needs to be solved.
                            string stype = null;
                            fremop.WhatTypeUnitOp(ref stype);
                            if (!stype.StartsWith("FlareTip"))
                            {
                                fmsg = string.Format(rstr.SingletonInsufficientBCs, fremop.Name);
                                DiagnosticMessage(fmsg, SS.SolverMessageTypeEnum.ERROR,
                                    "Boundary", false, true);
                                WhatsUpDoc = WhatsUpDoc + '\n' + fmsg;
                                fremop.Ignore = true;
                            }
                        }
                    }
                }

                // With no flow boundaries, pressure boundaries must sit on both an outlet side and
                // an inlet side of their ops.
                if (fnetfps.Count == 0)
                {
                    for (i = 0; i < fnetpps.Count; i++)
                    {
                        frport = fnetpps[i] as SS.IPort;
                        frport.GetUnitOpConnected(1, ref fremop);

                        if (fremop == null)
                        {
                            frport.GetUnitOpConnected(0, ref fremop);
                        }

                        SS.UnitOp frmop = (SS.UnitOp)fremop;

                        if (frmop.PortConnectionDirection(frport) == PortInOutEnum.Outlet)
                        {
                            fak = fak + 1;
                        }
                        else if (frmop.PortConnectionDirection(frport) == PortInOutEnum.Inlet)
                        {
                            fik = fik + 1;
                        }
                    }

                    if (fak < 1 || fik < 1)
                    {
                        fmsg = rstr.InsufficientInletOutletPorts;
                        DiagnosticMessage(fmsg, SS.SolverMessageTypeEnum.ERROR,
                            "Boundary", false, true);

                        WhatsUpDoc = WhatsUpDoc + '\n' + fmsg;
                        firstSyntax = false;
                    }
                }

                // Now here we find out if the flow ports specifications are complete
                if (fnetfps.Count > 0)
                {
                    flcnt = fnetfps.Count;
                    for (i = 0; i < flcnt; i++)
                    {
                        frport = fnetfps[i] as SS.IPort;
                        frport.GetUnitOpConnected(1, ref fremop);
                        if (fremop == null)
                        {
                            frport.GetUnitOpConnected(0, ref fremop);
                        }
                        // Each flow boundary needs an energy spec and a mass flow, and also a full
                        // composition unless its stream is black oil.
                        if ((frport.FlowStream.GetPhaseByID(0).Enthalpy.IsUnknown)
                            && (frport.FlowStream.GetPhaseByID(0).Temperature.IsUnknown)
                            && (frport.FlowStream.GetPhaseByID(0).Entropy.IsUnknown)
                            && (frport.FlowStream.GetPhaseByID(0).MolarVapourFraction.IsUnknown))
                        {
                            fmsg = string.Format(rstr.FlowPortMissingThermoSpec, fremop.Name);
                            DiagnosticMessage(fmsg, SS.SolverMessageTypeEnum.ERROR, "Boundary", false, true);
                            WhatsUpDoc = WhatsUpDoc + '\n' + fmsg;
                            firstSyntax = false;
                        }

                        if (frport.FlowStream.MassFlowrate.IsUnknown)
                        {
                            fmsg = string.Format(rstr.FlowPortMissingFlowSpec, fremop.Name);
                            DiagnosticMessage(fmsg, SS.SolverMessageTypeEnum.ERROR, "Boundary", false, true);
                            WhatsUpDoc = WhatsUpDoc + '\n' + fmsg;
                            firstSyntax = false;
                        }

                        //Here is how we will handle black oil: This is used to determine if we need to check
                        //the component fractions.
                        if (((PU.IBlackOilStream)frport.FlowStream).IsBlackOil == false)
                        {
                            fnumc = frport.FlowStream.GetPhaseByID(0).NumberOfCompounds;
                            for (k = 0; k < fnumc; k++)
                            {
                                if (frport.FlowStream.GetPhaseByID(0).ComponentMoleFractions[k].IsUnknown)
                                {
                                    fmsg = string.Format(rstr.FlowPortMissingComposition, fremop.Name);
                                    DiagnosticMessage(fmsg, SS.SolverMessageTypeEnum.ERROR,
                                        "Boundary", true, true);
                                    WhatsUpDoc = WhatsUpDoc + '\n' + fmsg;
                                    firstSyntax = false;
                                    break;
                                }
                            }
                        }
                    }
                }

                if (fnetpps.Count == 0)
                {
                    DiagnosticMessage(rstr.NetworkNeedsPressureConstraint,
                        SS.SolverMessageTypeEnum.ERROR,
                        "Boundary", false, true);

                    WhatsUpDoc = WhatsUpDoc + '\n' + rstr.NetworkNeedsPressureConstraint;
                    firstSyntax = false;
                }
                else
                {
                    bpcnt = fnetpps.Count;
                    
                    // A lone pressure boundary may lack energy and composition; with two or more,
                    // each one needs both.
                    if (bpcnt > 1)
                    {
                        for (i = 0; i < bpcnt; i++)
                        {
                            frport = fnetpps[i] as SS.IPort;
                            frport.GetUnitOpConnected(1, ref fremop);
                            if (fremop == null)
                            {
                                frport.GetUnitOpConnected(0, ref fremop);
                            }
                            
                            if ((frport.FlowStream.GetPhaseByID(0).Enthalpy.IsUnknown) &&
                                (frport.FlowStream.GetPhaseByID(0).Temperature.IsUnknown) &&
                                (frport.FlowStream.GetPhaseByID(0).Entropy.IsUnknown) &&
                                (frport.FlowStream.GetPhaseByID(0).MolarVapourFraction.IsUnknown))
                            {
                                fmsg = string.Format(rstr.PressurePortMissingThermoSpec, fremop.Name);                                
                                DiagnosticMessage(fmsg, SS.SolverMessageTypeEnum.ERROR,
                                    "Boundary", false, true);
                                WhatsUpDoc = WhatsUpDoc + '\n' + fmsg;
                                firstSyntax = false;
                            }
                            fnumc = frport.FlowStream.GetPhaseByID(0).NumberOfCompounds;
                            for (k = 0; k < fnumc; k++)
                            {
                                if (frport.FlowStream.GetPhaseByID(0).ComponentMoleFractions[k].IsUnknown)
                                {
                                    fmsg = string.Format(rstr.PressurePortMissingComposition, fremop.Name);
                                    DiagnosticMessage(fmsg, SS.SolverMessageTypeEnum.ERROR,
                                        "Boundary", false, true);
                                    WhatsUpDoc = WhatsUpDoc + '\n' + fmsg;
                                    firstSyntax = false;
                                    break;
                                }
                            }
                        }
                    }
                }

                // Check number of BCs loaded..
                if (shoutpaths > 0 || !firstSyntax)
                {
                    if (swc != fnetpps.Count + fnetfps.Count)
                    {
                        if (swc > fnetpps.Count + fnetfps.Count)
                        {
                            fmsg = rstr.InsufficientBCs;
                        }
                        else
                        {
                            fmsg = rstr.TooManyBCs;
                        }
                        DiagnosticMessage(fmsg, SS.SolverMessageTypeEnum.ERROR,
                            "Boundary", false, true);
                        WhatsUpDoc = WhatsUpDoc + '\n' + fmsg;

                        fmsg = String.Format(rstr.RequiredVsCurrentNumberOfBCs,
                            swc.ToString(), fnetpps.Count.ToString(),
                            fnetfps.Count.ToString());
                        DiagnosticMessage(fmsg, SS.SolverMessageTypeEnum.ERROR,
                            "Boundary", false, true);
                        WhatsUpDoc = WhatsUpDoc + '\n' + fmsg;
                        firstSyntax = false;
                    }
                }
                else
                {
                    if (fnetpps.Count + fnetfps.Count < 2)
                    {
                        fmsg = rstr.InsufficientBCs;
                        DiagnosticMessage(fmsg, SS.SolverMessageTypeEnum.ERROR,
                            "Boundary", false, true);
                        WhatsUpDoc = WhatsUpDoc + '\n' + fmsg;

                        if (swc < 2)
                        {
                            fmsg = String.Format(rstr.RequiredVsCurrentNumberOfBCs2,
                                fnetpps.Count.ToString(), fnetfps.Count.ToString());
                        }
                        else
                        {
                            fmsg = String.Format(rstr.RequiredVsCurrentNumberOfBCs,
                                swc.ToString(),
                                fnetpps.Count.ToString(),
                                fnetfps.Count.ToString());
                        }
                        DiagnosticMessage(fmsg, SS.SolverMessageTypeEnum.ERROR,
                            "Boundary", false, true);
                        WhatsUpDoc = WhatsUpDoc + '\n' + fmsg;
                        firstSyntax = false;
                    }
                }

                if (!firstSyntax)
                {
                    return false;
                }

                return base.IsSolvable(ref WhatsUpDoc);
            }
            catch (Exception Ex)
            {
                throw new Exception(String.Format(rstr.MethodFailed, "IsSolvable"), Ex);
            }
        }

        /// <summary>
        /// Returns false at the first diameter problem. Valves, relief valves and flare tips need
        /// known diameters only at active ports that reach another op; other ops need them at every
        /// active port. Ordinary two-port ops need port diameters within 1%, and a valve's throat
        /// must not exceed its port 0 diameter.
        /// </summary>
        public override bool IsValid(ref string WhatsUpDoc)
        {
            string fmsg = "";
            int i = -32767, pn = -32767, j = -32767, k = -32767;
            SS.IPortCollection fports = null;
            SS.IPort frport = null;
            SS.IUnitOp fremop = null, f2remop = null;

            try
            {
                WhatsUpDoc = "";

                j = Network.UnitOps.Count;

                for (i = 0; i < j; i++)
                {
                    fremop = Network.UnitOps[i];

                    fports = fremop.PortCollection;

                    k = fports.Count;

                    // First check if any diameters are unknown..
                    for (int pi = 0; pi < k; pi++)
                    {
                        string fuTyp = null;
                        fremop.WhatTypeUnitOp(ref fuTyp);

                        if (fuTyp.StartsWith("ControlValve") || fuTyp.StartsWith("ReliefValve") || fuTyp.StartsWith("FlareTip"))
                        {
                            bool isStrip = true;
                            frport = fports.Item(pi);
                            for (pn = 0; pn <= 1; pn++)
                            {
                                frport.GetUnitOpConnected(pn, ref f2remop);

                                if (f2remop != null)
                                {
                                    if (!(f2remop.Name.Equals(fremop.Name)))
                                        isStrip = false;
                                }
                            }

                            if (((SS.UnitOp)fremop).IsPortActive(pi) && !isStrip && fports.Item(pi).Diameter.IsUnknown)
                            {
                                fmsg = string.Format(rstr.UnknownPortDiameters, fremop.Name);
                                DiagnosticMessage(fmsg, SS.SolverMessageTypeEnum.ERROR,
                                    "Network", false, true);
                                WhatsUpDoc = fmsg;
                                return false;
                            }
                        }
                        else
                        {
                            if (((SS.UnitOp)fremop).IsPortActive(pi) && fports.Item(pi).Diameter.IsUnknown)
                            {
                                fmsg = string.Format(rstr.UnknownPortDiameters, fremop.Name);
                                DiagnosticMessage(fmsg, SS.SolverMessageTypeEnum.ERROR,
                                    "Network", false, true);
                                WhatsUpDoc = fmsg;
                                return false;
                            }
                        }
                    }

                    // Now check for unequal diameters..
                    // For example, valves don't need to be equal, but pipes do..
                    if (k == 2)
                    {
                        string fUtype;
                        fUtype = null;

                        fremop.WhatTypeUnitOp(ref fUtype);
                        
                        // 0.100 against 0.102 gives a ratio of 0.980, a 2% gap, so it fails the 1%
                        // limit.
                        if (!fUtype.StartsWith("Swage")
                            && !fUtype.StartsWith("FlareTip")
                            && !fUtype.StartsWith("ControlValve")
                            && !fUtype.StartsWith("ReliefValve")
                            && !fUtype.StartsWith("Bleed")
                            && !fUtype.StartsWith("Orifice")
                            && ((SS.UnitOp)fremop).IsPortActive(0)
                            && ((SS.UnitOp)fremop).IsPortActive(1)
                            && (Math.Abs((fports.Item(0).Diameter.Value / fports.Item(1).Diameter.Value) - 1.0) > 0.010))
                        {
                            fmsg = string.Format(rstr.UnequalPortDiameters, fremop.Name);
                            DiagnosticMessage(fmsg, SS.SolverMessageTypeEnum.ERROR,
                                "Network", false, true);
                            WhatsUpDoc = fmsg;
                            return false;
                        }
                        
                        if (fUtype.StartsWith("Valve")
                            && ((SS.UnitOp)fremop).IsPortActive(0)
                            && ((SS.UnitOp)fremop).IsPortActive(1)
                            && ((SS.Valve)fremop).ThroatDiameter.Value > fports.Item(0).Diameter.Value)
                        {
                            fmsg = string.Format(rstr.ThroatLargerThanPort, fremop.Name);
                            DiagnosticMessage(fmsg, SS.SolverMessageTypeEnum.ERROR,
                                "Network", false, true);
                            WhatsUpDoc = fmsg;
                            return false;
                        }
                    
                    }
                }

                return true;
            }
            catch (Exception Ex)
            {
                throw new Exception(String.Format(rstr.MethodFailed, "IsValid"), Ex);
            }
        }

        /// <summary>
        /// Assumes the same block size for every port and derives it from port 0: 10 compounds give
        /// 15.
        /// </summary>
        internal int VariableBlockSize
        {
            get
            {
                try
                {
                    //Returns the number of variables per block - since its equal for all, the first port is enough
                    if (mPorts.Count == 0)
                        throw new Exception(rstr.UnknownVarBlockSize);

                    PU.IFlowStream fstm;

                    fstm = ((CNetworkPort)(mPorts[0])).Port.FlowStream;

                    return 5 + fstm.GetPhaseByID(0).NumberOfCompounds;
                }
                catch (Exception Ex)
                {
                    throw Ex;
                }
            }
        }

        #region property setters

        /// <summary>
        /// Each setter copies its property's current value into the matching field; the second
        /// argument is not used.
        /// </summary>
        private void SetInnerIter(object e, double i)
        {
            Data.IntegerProperty prop = e as Data.IntegerProperty;
            mInnerIterMax = prop.Value;
        }

        private void SetInnerTol(object e, double i)
        {
            Data.RealProperty prop = e as Data.RealProperty;
            mInnerTol = prop.Value;
        }

        private void SetInnerDutyTol(object e, double i)
        {
            Data.RealProperty prop = e as Data.RealProperty;
            mInnerDutyTol = prop.Value;
        }

        private void SetInnerDamper(object e, double i)
        {
            Data.RealProperty prop = e as Data.RealProperty;
            mInnerDamper = prop.Value;
        }

        private void SetOuterDamper(object e, double i)
        {
            Data.RealProperty prop = e as Data.RealProperty;
            mOuterDamper = prop.Value;
        }

        private void SetOuterIter(object e, double i)
        {
            Data.IntegerProperty prop = e as Data.IntegerProperty;
            mOuterIterMax = prop.Value;
        }

        private void SetOuterPressTol(object e, double i)
        {
            Data.RealProperty prop = e as Data.RealProperty;
            mOuterPressTol = prop.Value;
        }

        private void SetOuterMassTol(object e, double i)
        {
            Data.RealProperty prop = e as Data.RealProperty;
            mOuterMassTol = prop.Value;
        }

        private void SetJacobianMinStep(object e, double i)
        {
            Data.RealProperty prop = e as Data.RealProperty;
            mJacobianMinStep = prop.Value;
        }

        private void SetJacobianMaxStep(object e, double i)
        {
            Data.RealProperty prop = e as Data.RealProperty;
            mJacobianMaxStep = prop.Value;
        }

        private void SetInnerLastIter(object e, double i)
        {
            Data.IntegerProperty prop = e as Data.IntegerProperty;
            mInnerLastIter = prop.Value;
        }

        private void SetInnerLastError(object e, double i)
        {
            Data.RealProperty prop = e as Data.RealProperty;
            mInnerLastError = prop.Value;
        }

        private void SetInnerLastDutyError(object e, double i)
        {
            Data.RealProperty prop = e as Data.RealProperty;
            mInnerLastDutyError = prop.Value;
        }

        private void SetOuterLastIter(object e, double i)
        {
            Data.IntegerProperty prop = e as Data.IntegerProperty;
            mOuterLastIter = prop.Value;
        }

        private void SetOuterLastError(object e, double i)
        {
            Data.RealProperty prop = e as Data.RealProperty;
            mOuterLastError = prop.Value;
        }

        private void SetCurrentUnitOp(object e, double i)
        {
            Data.StringProperty prop = e as Data.StringProperty;
            mCurrentUnitOp = prop.Value;
        }

        private void SetMaxInnerErrorUnitOp(object e, double i)
        {
            Data.StringProperty prop = e as Data.StringProperty;
            mMaxErrorUnitOp = prop.Value;
        }

        private void SetKineticEnergyMethod(object e, double i)
        {
            Data.EnumProperty prop = e as Data.EnumProperty;
            mIncludeKE = (KineticEnergyMethod)prop.Value;
        }

        /// <summary>
        /// The value is converted through Convert.ToBoolean rather than assigned directly.
        /// </summary>
        private void SetChokingCheck(object e, double i)
        {
            Data.BooleanProperty prop = e as Data.BooleanProperty;
            mCheckChoking = System.Convert.ToBoolean(prop.Value);
        }

        private void SetNonlinearMethod(object e, double i)
        {
            Data.EnumProperty prop = e as Data.EnumProperty;
            mNonLinearMethod = (NonLinearSolverMethod)prop.Value;
        }

        #endregion

        #region Black Oil methods

        /// <summary>
        /// Looks up the machine-wide registry subkey named by this assembly's major.minor version,
        /// such as "3.2". It appends "bin\" to that key's AOSTOP value and puts the result at the
        /// front of this process's PATH. A missing key leaves PATH unchanged.
        /// </summary>
        private static void SetAOSPath()
        {
            Microsoft.Win32.RegistryKey key;
            System.Version fver = typeof(SSNetworkSolver).Assembly.GetName().Version;
            string myVersion = fver.Major.ToString() + "." + fver.Minor.ToString();

            key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                "SOFTWARE\\BelneLia\\AOS\\" + myVersion);
            if (key == null)
                return;

            string aosTop = key.GetValue("AOSTOP").ToString() + "bin\\";
            key.Close();

            string oldPath = System.Environment.GetEnvironmentVariable("PATH");
            string newPath = aosTop + ";" + oldPath;
            SetEnvironmentVariable("PATH", newPath);
        }

        /// <summary>
        /// Black oil calc stuff here..
        /// </summary>
        private bool CheckBlackOil()
        {
            try
            {
                int n = mPorts.Count;
                mIsBlackOil = false;
                mIsLimited = false;

                for (int fnw = 0; fnw < n; fnw++)
                {
                    PU.IFlowStream FS;
                    FS = ((CNetworkPort)(mPorts[fnw])).Port.FlowStream;

                    if (((PU.IBlackOilStream)FS).IsBlackOil == true)
                    {
                        mIsBlackOil = true;
                    }

                    if (((PU.IBlackOilStream)FS).IsUsingLimitedComposition == true)
                    {
                        mIsLimited = true;
                    }

                    if (mIsBlackOil && mIsLimited)
                    {
                        break;
                    }
                }

                return mIsBlackOil;
            }
            catch (Exception Ex)
            {
                throw new Exception(String.Format(rstr.MethodFailed, "CheckBlackOil"), Ex);
            }

        }

        /// <summary>
        /// Switches the mass flow callbacks on every phase ID from 0 to NumberOfPhases, at every
        /// port and point value of every network op, not just qualifying ones; two phases mean IDs
        /// 0, 1 and 2. Multi-segment pipes get their internal set-up call whichever way the switch
        /// goes.
        /// </summary>
        private void SetMassFlowCallBackStatus(bool Stat)
        {
            PU.IRealValueWithCallBack ffl = null;
            SS.IHydraulicFlowStream fphStm = null;
            int fsiz;
            int fnc;
            int fpcnt;
            int i;
            int j;
            int n;
            SS.IPointValue fpi = null;
            SS.IUnitOp fop = null;

            fsiz = this.Network.UnitOps.Count;
            for (i = 0; i < fsiz; i++)
            {
                fop = this.Network.UnitOps[i];

                if (fop is SS.MultiSegPipe)
                {
                    ((fop.SolverUnitOp) as SSEO.IMultiSegPipeSS).SetMassFlowCallBackOnInternalPipes();
                }

                fpcnt = fop.PortCollection.Count;
                for (j = 0; j < fpcnt; j++)
                {
                    fphStm = fop.PortCollection.Item(j).FlowStream as SS.IHydraulicFlowStream;
                    if (fphStm != null)
                    {
                        fnc = fphStm.NumberOfPhases + 1;
                        for (n = 0; n < fnc; n++)
                        {
                            ffl = (fphStm.GetPhaseByID(n) as SS.IHydraulicPhase).MassFlowRate as PU.IRealValueWithCallBack;

                            if (!Stat)
                            {
                                ffl.DisableCallBack();
                            }
                            else
                            {
                                ffl.EnableCallBack();
                            }
                        }
                    }
                }

                if (fop.PointValues != null)
                {
                    fpcnt = fop.PointValues.GetUpperBound(0) + 1;
                    for (j = 0; j < fpcnt; j++)
                    {
                        fpi = fop.PointValues[j];
                        if (fpi != null)
                        {
                            fphStm = fpi.FlowStream as SS.IHydraulicFlowStream;
                            if (fphStm != null)
                            {
                                fnc = fphStm.NumberOfPhases + 1;
                                for (n = 0; n < fnc; n++)
                                {
                                    ffl = (fphStm.GetPhaseByID(n) as SS.IHydraulicPhase).MassFlowRate as PU.IRealValueWithCallBack;

                                    if (!Stat)
                                    {
                                        ffl.DisableCallBack();
                                    }
                                    else
                                    {
                                        ffl.EnableCallBack();
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For an outlet on port 1 with negative flow, the gas, oil and water flows are scaled to
        /// sum to the total. Totals of -6 with parts 1, 2 and 1 give a factor of 1.5, so the parts
        /// become 1.5, 3 and 1.5. A non-positive sum throws.
        /// </summary>
        internal void RationalBlackOilMassBalanceForReverseFlow()
        {
            //There is one main problem with a reverse flow - we are not really sure what the 
            //flow composition may be. So we are forcing assumed oil and gas flows to 
            //be consistent with a calculated flow of the fraction they represent.

            PU.IFlowStream fstm = null;
            int fsiz = -32767;
            int fidx = -32767;
            SS.IPort frport = null;
            SS.IUnitOp fremop = null;
            double tmp = 0.0;
            double fmx = 1.0;

            try
            {

                fsiz = mPorts.Count;

                //Check for reverse flows at ports..
                for (fidx = 0; fidx < fsiz; fidx++)
                {
                    frport = ((CNetworkPort)mPorts[fidx]).Port;

                    if (frport.PortType == PortDirectionEnum.Outlet)
                    {
                        if (!frport.FlowStream.MassFlowrate.IsUnknown)
                        {
                            if (frport.FlowStream.MassFlowrate.Value < 0.0)
                            {
                                fremop = null;
                                frport.GetUnitOpConnected(0, ref fremop);

                                if (fremop == null)
                                {
                                    frport.GetUnitOpConnected(1, ref fremop);
                                }

                                if (fremop != null)
                                {
                                    if (fremop.PortCollection.Item(1) == frport)
                                    {
                                        fstm = frport.FlowStream;

                                        tmp = ((PU.IBlackOilStream)fstm).GasMassFlowrate.Value
                                  + ((PU.IBlackOilStream)fstm).OilMassFlowrate.Value
                                  + ((PU.IBlackOilStream)fstm).WaterMassFlowrate.Value;

                                        if (tmp > 0.0)
                                        {
                                            fmx = Math.Abs(fstm.MassFlowrate.Value / (tmp));
                                        }
                                        else
                                        {
                                            throw new ArgumentException(rstr.ThreePhaseFlowNotSet);
                                        }

                                        ((PU.IBlackOilStream)fstm).GasMassFlowrate.Value *= fmx;
                                        ((PU.IBlackOilStream)fstm).OilMassFlowrate.Value *= fmx;
                                        ((PU.IBlackOilStream)fstm).WaterMassFlowrate.Value *= fmx;

                                        {
                                            // Recalculate the volume flow.

                                            var foil = 0.0;
                                            var fgas = 0.0;
                                            var fwatr = 0.0;
                                            var fvoil = 0.0;
                                            var fvgas = 0.0;
                                            var fvwatr = 0.0;
                                            var fvtot = 0.0;

                                            // The volume flow is rebuilt as the sum of each part's
                                            // mass flow divided by its gravity times a fixed
                                            // factor.
                                            foil = ((PU.IBlackOilStream)fstm).OilGravity.Value * 998.94;
                                            fvoil = ((PU.IBlackOilStream)fstm).OilMassFlowrate.Value / foil;
                                            fvtot = fvtot + fvoil;

                                            fgas = ((PU.IBlackOilStream)fstm).GasGravity.Value * 1.23031271157076;
                                            fvgas = ((PU.IBlackOilStream)fstm).GasMassFlowrate.Value / fgas;
                                            fvtot = fvtot + fvgas;

                                            fwatr = ((PU.IBlackOilStream)fstm).WaterGravity.Value * 998.94;
                                            fvwatr = ((PU.IBlackOilStream)fstm).WaterMassFlowrate.Value / fwatr;
                                            fvtot = fvtot + fvwatr;

                                            ((PU.IBlackOilStream)fstm).VolumeFlowrate.Value = fvtot;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                throw new Exception(rstr.BOMassBalEqnFail, Ex);
            }
        }
        #endregion
        /// <summary>
        /// Echos the calculated molar flow values if level is 1.
        /// </summary>
        private void EchoMolarFlows(int Level)
        {
            double fflow, fmw;

            int k, fact;
            SS.IUnitOp fremop;
            string sType;

            if (Level == 1)
            {
                fact = mReverseUnitOps.Count;
                for (k = 0; k < fact; k++)
                {
                    fremop = ((CBaseOp)(mReverseUnitOps[k])).UnitOp;

                    sType = "";
                    fremop.WhatTypeUnitOp(ref sType);

                    if (sType == "PipeSegment")
                    {
                        fflow = fremop.PortCollection.Item(0).FlowStream.MassFlowrate.Value * 3600.0;
                        fmw = fremop.PortCollection.Item(0).FlowStream.GetPhaseByID(0).MolecularWeight.Value;
                        double fmFlow = fflow / fmw;

                        DiagnosticMessage(String.Format(rstr.MolarFlowEquals, fremop.Name, fmFlow.ToString()),
                            SS.SolverMessageTypeEnum.INFORMATION,
                            "Loop", true, false);
                    }
                }
            }
        }

        /// <summary>
        /// Echos the calculated tear flow values
        /// </summary>
        private void EchoTearFlows(int Level)
        {
            int n, j;
            CTear ftear = null;
            string fmsg = "", sType = "";

            if (Level == 1 && mTears.Count != 0)
            {
                DiagnosticMessage(rstr.FunctionEvaluation,
                    SS.SolverMessageTypeEnum.INFORMATION,
                    "Loop", true, false);
                DiagnosticMessage(rstr.TearsTxt,
                    SS.SolverMessageTypeEnum.INFORMATION,
                    "Loop", true, false);
                j = mTears.Count;
                for (n = 0; n < j; n++)
                {
                    ftear = (CTear)(mTears[n]);
                    SS.IUnitOp outUnit = null, inUnit = null, preTee = null;

                    ftear.Port.Port.GetUnitOpConnected(0, ref inUnit);
                    ftear.Port.Port.GetUnitOpConnected(1, ref outUnit);

                    if (inUnit != null)
                    {
                        inUnit.WhatTypeUnitOp(ref sType);
                        if (sType == "T_Junction")
                        {
                            preTee = outUnit;
                        }
                        else
                        {
                            preTee = inUnit;
                        }
                    }
                    else if (outUnit != null)
                    {
                        outUnit.WhatTypeUnitOp(ref sType);
                        if (sType == "T_Junction")
                        {
                            preTee = inUnit;
                        }
                        else
                        {
                            preTee = outUnit;
                        }
                    }

                    if (preTee != null)
                    {
                        double molewt = ftear.Port.Port.FlowStream.GetPhaseByID(0).MolecularWeight.Value;
                        double fmFlow = ftear.MassFlow.Value * 3600 / molewt;
                        fmsg = string.Format(rstr.TearPipeFlowMessage, preTee.Name, fmFlow.ToString());
                        DiagnosticMessage(fmsg, SS.SolverMessageTypeEnum.INFORMATION,
                            "Loop", true, false);
                    }
                }
            }
        }

        /// <summary>
        /// Echos the calculated tear errors
        /// </summary>
        private void EchoTearErrors(int Level)
        {
            string fmsg = "";
            int r = -32767;
            CBaseOp fcalc;
            CNetworkPort fnetprt;

            if (Level == 1 && this.mTearTees.Count != 0)
            {
                DiagnosticMessage(rstr.FunctionEvaluation,
                    SS.SolverMessageTypeEnum.INFORMATION,
                    "Loop", true, false);
                DiagnosticMessage(rstr.TearsTxt,
                    SS.SolverMessageTypeEnum.INFORMATION,
                    "Loop", true, false);
                int teeTearSiz = this.mTearTees.Count;
                for (r = 0; (r < teeTearSiz); ++r)
                {
                    fcalc = (CBaseOp)mTearTees[r];
                    fnetprt = null;
                    if (fcalc != null)
                    {
                        for (int j_tee = 0; j_tee < fcalc.Ports.Length; j_tee++)
                        {
                            fnetprt = fcalc.Ports[j_tee];
                            if (fnetprt.AbsNetworkError != 0.0)
                            {
                                fmsg = fcalc.UnitOp.Name + " : Error = "
                                + (fnetprt.AbsNetworkError * 0.00001).ToString("0.0000e-00");
                                if (Math.Abs(fnetprt.AbsNetworkError) > this.mOuterPressTol)
                                {
                                    fmsg = fmsg + " * ";
                                }
                                DiagnosticMessage(fmsg, SS.SolverMessageTypeEnum.INFORMATION,
                                    "Loop", true, false);
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Duplicates are detected by UnitOp.Name, so two ops sharing a name count as one tee.
        /// </summary>
        internal void AddTearTee(CBaseOp teeOp)
        {
            bool exist = false;
            for (int op = 0; op < this.mTearTees.Count; op++)
            {
                if (((CBaseOp)this.mTearTees[op]).UnitOp.Name == teeOp.UnitOp.Name)
                {
                    exist = true;
                    break;
                }
            }
            if (!exist)
            {
                this.mTearTees.Add(teeOp);
            }
        }

        /// <summary>
        /// Acts only on a known flow entering the network at this port. It restores the stored
        /// composition and energy spec, flashing for temperature, entropy or vapour fraction; any
        /// other spec writes EnthalpySpec straight into enthalpy.
        /// </summary>
        private void ApplyReferenceConditions(ref CNetworkPort fnetprt)
        {
            PU.IFlowStream fstm = null;
            SS.IPort frport = null;

            frport = fnetprt.Port;
            fstm = frport.FlowStream;

            if (!fstm.MassFlowrate.IsUnknown)
            {
                bool flowgoingin = false;
                SS.IUnitOp fop = null;
                frport.GetUnitOpConnected(0, ref fop);

                if (fop == null)
                {
                    frport.GetUnitOpConnected(1, ref fop);
                }

                if (fop != null)
                {
                    if (fop.PortCollection.Item(0) == frport)
                    {
                        if (fstm.MassFlowrate.Value > 0.0)
                        {
                            flowgoingin = true;
                        }
                    }
                    else
                    {
                        if (fop.PortCollection.Item(1) == frport)
                        {
                            if (fstm.MassFlowrate.Value < 0.0)
                            {
                                flowgoingin = true;
                            }
                        }
                    }
                }

                if (flowgoingin)
                {
                    PU.IPhase fphs = frport.FlowStream.GetPhaseByID(0);
                    int fnumcomp = fphs.NumberOfCompounds;
                    for (int fnw = 0; fnw < fnumcomp; fnw++)
                    {
                        fphs.ComponentMassFractions[fnw].Value = fnetprt.CompSpec[fnw];
                    }

                    if (fnetprt.SpecType == CNetworkPort.EnergySpecType.TempSpec)
                    {
                        this.mThermo.FlashStream(fstm,
                            PU.FlashType.Pressure_Temperature,
                            fstm.GetPhaseByID(0).Pressure.Value,
                            fnetprt.TemperatureSpec);
                    }
                    else if (fnetprt.SpecType == CNetworkPort.EnergySpecType.EntrSpec)
                    {
                        this.mThermo.FlashStream(fstm,
                            PU.FlashType.Pressure_Entropy,
                            fstm.GetPhaseByID(0).Pressure.Value,
                            fnetprt.EntropySpec);
                    }
                    else if (fnetprt.SpecType == CNetworkPort.EnergySpecType.VapourFracSpec)
                    {
                        this.mThermo.FlashStream(fstm,
                            PU.FlashType.Pressure_VapFraction,
                            fstm.GetPhaseByID(0).Pressure.Value,
                            fnetprt.VapourFractionSpec);
                    }
                    else
                    {
                        fstm.GetPhaseByID(0).Enthalpy.Value = fnetprt.EnthalpySpec;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the smallest absolute known flow at tee tear ports, or FEMPTY when none is
        /// found. When tears exist and do not all sit on tees, a tear also counts if its port has
        /// at most one neighbour and that neighbour is not a T_Junction.
        /// </summary>
        public double GetMinimumTearFlow()
        {
            int i;
            CTear fTear = null;
            string sType = "";
            double minFlow = PU.RealValue.FEMPTY;

            // go through the tee operations in the case OS branches to two pipes and it 
            // is the only boundary steady state operation
            if (this.mTearTees.Count > 0)
            {
                int teeTearSiz = this.mTearTees.Count;
                for (int ti = 0; ti < teeTearSiz; ++ti)
                {
                    SS.IUnitOp un = ((CBaseOp)mTearTees[ti]).UnitOp;
                    if (un != null)
                    {
                        for (int u = 0; u < un.PortCollection.Count; u++)
                        {
                            PU.IFlowStream fstm = un.PortCollection.Item(u).FlowStream;
                            if (fstm != null)
                            {
                                if (!fstm.MassFlowrate.IsUnknown)
                                {
                                    if (minFlow == PU.RealValue.FEMPTY || Math.Abs(fstm.MassFlowrate.Value) < minFlow)
                                    {
                                        minFlow = Math.Abs(fstm.MassFlowrate.Value);
                                    }
                                }

                            }
                        }
                    }
                }
            }
            if (this.mTears.Count != 0 && this.mTears.Count != this.mTearTees.Count)
            {
                int j = mTears.Count;
                for (i = 0; i < j; ++i)
                {
                    fTear = (CTear)(mTears[i]);
                    SS.IUnitOp tOp = null;
                    SS.IUnitOp backOp = null, forwardOp = null;

                    fTear.Port.Port.GetUnitOpConnected(0, ref backOp);
                    fTear.Port.Port.GetUnitOpConnected(1, ref forwardOp);

                    if (backOp != null)
                    {
                        backOp.WhatTypeUnitOp(ref sType);
                        if (sType == "T_Junction")
                        {
                            tOp = backOp;
                        }
                        else
                        {
                            tOp = forwardOp;
                        }
                    }
                    else if (forwardOp != null)
                    {
                        forwardOp.WhatTypeUnitOp(ref sType);
                        if (sType == "T_Junction")
                        {
                            tOp = forwardOp;
                        }
                        else
                        {
                            tOp = backOp;
                        }
                    }

                    // if we have an pure two pipe branch we need to find the suitable tear flow
                    if (tOp == null)
                    {
                        if (minFlow == PU.RealValue.FEMPTY || Math.Abs(fTear.MassFlow.Value) < minFlow)
                        {
                            minFlow = Math.Abs(fTear.MassFlow.Value);
                        }
                    }
                }
            }
            return minFlow;
        }
    }
}
