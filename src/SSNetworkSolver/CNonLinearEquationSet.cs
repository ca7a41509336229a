/*
 * Solves a square set of nonlinear residual equations over RealValue variables, either with a
 * built-in damped Newton loop or by handing the set to an AMOS sparse Newton or
 * Levenberg–Marquardt solver. Solve picks the route from mSolver.NonlinearSolver. On the AMOS
 * route the created solver calls back into GetResidDeriv, GetJacobianStruct, GetBounds and
 * Get/SetVariables, and this class steps it with SolveStep. Every residual evaluation goes through
 * the NonLinearCallBack delegate, which fills a residual array and a checker array.
 * EvaluateFunction caches the last variable values, residuals and checkers so that a repeat call
 * at the same point skips the delegate. Solver and CallBack must be set before Solve, since both
 * are used without null checks; progress is reported through the status callback as an iteration
 * count and the largest absolute checker.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

using BelneLia.Components.Utilities;
using BelneLia.Hydraulics.Framework;
using BelneLia.Hydraulics.PropertyUtilities;

using AMOS;
using AMOSLinear;
using AMOSNonLinear;



namespace BelneLia.Hydraulics.SSNetworkSolver
{
    /// <summary>
    /// Holds the caller's variable and residual arrays by reference, so residuals and variable
    /// values written here land in the caller's objects. Also holds scratch arrays sized in the
    /// constructor and the cache shared by the built-in Newton path and the AMOS callbacks.
    /// </summary>
    [ComVisible(false)]
    internal class CNonLinearEquationSet : IAMOSNonLinearAlgebraicESO
    {
        // Solver supplied members.
        private Random mRng;
        /// <summary>
        /// When true, Solve_LM cuts mSolver.InnerTol tenfold after the sum of squared residuals
        /// stalls for Solver.Tears.Count outer steps.
        /// </summary>
        private bool mAdjustTol;
        /// <summary>
        /// Evaluates the equations: true as the first argument marks a perturbed (Jacobian)
        /// evaluation, and the two arrays receive residuals and checkers in that order.
        /// </summary>
        private NonLinearCallBack mCallBack;
        /// <summary>
        /// Second output of the delegate at the current point; its largest absolute entry is the
        /// convergence measure compared with mResidTolerance, and the sparse path hands these
        /// values to AMOS as the residuals.
        /// </summary>
        private double[] mCheckers;
        /// <summary>
        /// Checker outputs at a perturbed point, used only to form Jacobian columns when useResids
        /// is false.
        /// </summary>
        private double[] mPertCheckers;
        private string mDescription;
        private InfoCallBackType mErrorCallBack;
        private InfoCallBackType mIterationCallBack;
        /// <summary>
        /// Fallback finite-difference cap when there are no tear flows, and the Hmax parameter
        /// given to the CPR Levenberg–Marquardt solver.
        /// </summary>
        private double mJacobianMaxStep;
        /// <summary>
        /// Smallest finite-difference step, used when 0.1% of a variable is exactly zero; also
        /// passed to the LM solver as Hmin.
        /// </summary>
        private double mJacobianMinStep;
        private IMessageLog mLog;
        /// <summary>
        /// Iteration limit shared by all three routes: NewtonLoop's loop bound, Solve_LM's outer
        /// counter limit and the sparse solver's CreepIter.
        /// </summary>
        private int mMaxIter;
        /// <summary>
        /// Residual outputs at a perturbed point; GetJacobianMatrix differences them against
        /// mResiduals, and the LM path returns them directly while AMOS is inside a Jacobian
        /// evaluation.
        /// </summary>
        private double[] mPertResiduals;
        private double[] mResiduals;
        /// <summary>
        /// Cached residuals from the last delegate call made through EvaluateFunction, valid for
        /// the values held in mVariablesBuffer.
        /// </summary>
        private double[] mResidualsBuffer;
        private SSNetworkSolver mSolver;
        /// <summary>
        /// Convergence limit on the largest absolute checker, or on the largest residual for
        /// NewtonLoop's initial test.
        /// </summary>
        private double mResidTolerance;
        /// <summary>
        /// Relative change limit: the sparse solver's RelTol and NewtonLoop's step-size stopping
        /// test.
        /// </summary>
        private double mVarTolerance;
        private RealValue[] mVariables;

        // NLS M code members.
        private double[] mVariablesBuffer;
        /// <summary>
        /// Iteration counter; NewtonLoop sets it to the loop index, Solve_LM counts non-Jacobian
        /// steps, and the sparse path increments it on each residual evaluation.
        /// </summary>
        private int mOuterIters;
        /// <summary>
        /// Set to OK at the start of Solve_Sparse; whenever it reads Recycle, residual requests
        /// return zeros, and the damper is cut tenfold before the next recheck pass.
        /// </summary>
        private SSNetworkSolver.InnerStatus mInnerStatus;
        /// <summary>
        /// Starting step fraction for LineSearch and the CreepSize of the sparse solver;
        /// Solve_Sparse shrinks it tenfold per Recycle pass, and the reduced value persists in the
        /// field afterwards.
        /// </summary>
        private double mDamper;
        /// <summary>
        /// Cached checkers, paired with mResidualsBuffer and mVariablesBuffer.
        /// </summary>
        private double[] mCheckersBuffer;
        /// <summary>
        /// Receives (iteration number, largest absolute checker) after each evaluated step; the
        /// constructor rejects null.
        /// </summary>
        private StatusCallBackType mStatusCallBack;

        // AMOS.NET Canon members.
        private IAMOSNonLinearEquationSolver solver;
        /// <summary>
        /// Parameter table of the current solver factory; Solve_Sparse writes to it again between
        /// recheck passes to change the creep settings.
        /// </summary>
        private IAMOSParameterTable myTable;
        /// <summary>
        /// Extended table of the created solver, read for "InJacobian" to tell Jacobian evaluations
        /// from ordinary steps.
        /// </summary>
        private IAMOSExtendedParameterTable myExtTable;
        /// <summary>
        /// Message handler given to the AMOS solver and to the linear solver in
        /// SolveLinearJacobianEqns.
        /// </summary>
        private AMOSMessagesHandler mAMOSlog;


        // Constructor
        public CNonLinearEquationSet(string Desc, RealValue[] Vars, double[] Resids,
                                     StatusCallBackType CB, Random rng)
        {
            int ROW = -32767, NumVars = -32767;

            try
            {
                // Null arrays or a null status callback are rejected before any field is set; the
                // catch below wraps the message as the inner exception.
                if (Vars == null)
                {
                    throw (new Exception(AHResources.Resources.NullVectorVars));
                }
                if (Resids == null)
                {
                    throw (new Exception(AHResources.Resources.NullVectorResid));
                }

                // The equation count comes from the residual array and the variable count from the
                // variables; the scratch arrays are sized from these two counts.
                ROW = Resids.GetUpperBound(0) + 1;
                NumVars = Vars.GetUpperBound(0) + 1;

                if (CB == null)
                {
                    throw (new Exception(AHResources.Resources.NullCallback));
                }
                mStatusCallBack = CB;

                mAdjustTol = false;
                mCallBack = null;
                mCheckers = new double[ROW];
                mPertCheckers = new double[ROW];
                mDescription = Desc;
                mErrorCallBack = null;
                mIterationCallBack = null;
                mJacobianMaxStep = 1.0;
                mJacobianMinStep = 0.0001;
                mLog = null;
                mMaxIter = 100;
                mPertResiduals = new double[ROW];
                // Stored by reference, not copied, so every evaluation writes straight into the
                // caller's residual array.
                mResiduals = Resids;
                mResidualsBuffer = new double[ROW];
                mResidTolerance = 0.000001;
                mVarTolerance = 0.0001;
                mVariables = Vars;
                // One slot per variable, compared value by value with the live variables to decide
                // whether the cache is still valid.
                mVariablesBuffer = new double[NumVars];
                for (int i = 0; i < NumVars; i++)
                {
                    mVariablesBuffer[i] = double.NaN;   // Nothing evaluated yet: no value matches.
                }
                // Full step by default: LineSearch starts its first trial at this fraction of the
                // Newton step.
                mDamper = 1.0;
                mCheckersBuffer = new double[ROW];
                mRng = rng;
            }
            catch (Exception e)
            {
                // Any failure in setup is wrapped, with the original exception kept as
                // InnerException.
                throw (new Exception("CNonLinearEquationSet Constructor Failure", e));
            }
        }

        /// <summary>
        /// Sums the squared current residuals without the 0.5 factor that EvaluateFunction applies;
        /// residuals {3, 4} give 25. It reads mResiduals as they stand and does not evaluate
        /// anything.
        /// </summary>
        private double GetSumErrorSquares()
        {
            int i = -32767, j = -32767;
            double se = RealValue.FEMPTY;

            try
            {
                se = 0.0;
                j = mResiduals.GetUpperBound(0) + 1;
                for (i = 0; i < j; i++)
                {
                    se += (mResiduals[i] * mResiduals[i]);
                }
                return (se);
            }
            catch (Exception e)
            {
                throw e;
            }
        }


        /// <summary>
        /// Dispatches on the method chosen in mSolver; a method not listed in the switch returns
        /// without solving and without an error.
        /// </summary>
        public void Solve()
        {
            switch (mSolver.NonlinearSolver)
            {
                case NonLinearSolverMethod.NewtonLineSearch:
                    int n;
                    int nb;

                    // The built-in path treats the problem as square: n is the variable count and
                    // NewtonLoop also uses it as the equation count.
                    n = mVariables.Length;
                    double[] xnew = new double[n];
                    double f = RealValue.FEMPTY;
                    double[] UpperLimit = new double[n];
                    double[] LowerLimit = new double[n];
                    double[] mstep = new double[n];

                    // Fills every bound with ±1e20, so the bound clamps in NextValue only take
                    // effect for values beyond that range.
                    GetBounds(null, ref LowerLimit, ref UpperLimit);

                    // NLS is based on flow guesses, not tear pressure guesses,
                    // so do NewtonLoop once with initial guesses to get pressures.
                    GetVariables(null, ref xnew);

                    // Caps each variable's move at 1000 per trial step; NextValue applies the cap
                    // and reports it as a constraint hit.
                    for (nb = 0; nb < n; nb++)
                    {
                        mstep[nb] = 1000;
                    }

                    // Starts from the current variable values with a full step and iteration 0;
                    // anything other than Solved fires the error callback before the exception.
                    if (NewtonLoop(xnew, f, n, 1.00, 0, mstep, UpperLimit, LowerLimit) != NLSolveStatus.Solved)
                    {
                        mErrorCallBack?.Invoke(mSolver);
                        throw (new Exception(AHResources.Resources.FailedToConverge));
                    }

                    break;

                // All three Newton variants share one AMOS sparse solver; Solve_Sparse passes the
                // variant as the NewtonMethod parameter.
                case NonLinearSolverMethod.Newton:
                case NonLinearSolverMethod.NewtonHybrid:
                case NonLinearSolverMethod.FastNewton:
                    Solve_Sparse();
                    break;

                // Both Levenberg–Marquardt variants use one factory and differ only in the Hmax
                // parameter set below.
                case NonLinearSolverMethod.LevenbergMarquardt:
                case NonLinearSolverMethod.LevenbergMarquardt_CPR:
                    Solve_LM();
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Drives a Levenberg–Marquardt solver step by step and tests convergence here, on the
        /// largest absolute checker. An outer pass restarts with RecheckInit, and an inner loop
        /// runs Continue steps until convergence, a stall-driven tolerance cut, or the iteration
        /// limit. mSolver.InnerTol is saved on entry and restored on every exit path.
        /// </summary>
        internal void Solve_LM()
        {
            // Declarations.
            IAMOSNonLinearEquationSolverFactory solver_fact = null;
            double HMAX_original = RealValue.FEMPTY, J_factor = RealValue.FEMPTY;
            int i = -32767, jJ = -32767, k = -32767, m = -32767, n = -32767;
            double[] rold = null;
            int info = -32767, number2 = -32767;
            AMOSretcode retcode = AMOSretcode.UnknownStatus;
            bool nonlerr = false;
            double se = RealValue.FEMPTY, se0 = RealValue.FEMPTY, se1 = RealValue.FEMPTY, se2 = RealValue.FEMPTY, tol = RealValue.FEMPTY, big = RealValue.FEMPTY, temp = RealValue.FEMPTY;

            try
            {
                if (mLog == null)
                {
                    MessageLogSink s = new MessageLogSink();
                }

                // The factory loads the named solver library; its parameter table must be filled
                // before CreateSolver below.
                solver_fact = new NonLinearSolverFactory("aos_sparselm.dll");
                myTable = solver_fact as IAMOSParameterTable;
                mAMOSlog = new AMOSMessagesHandler();

                myTable.SetParameter("PrintLevel", 0);
                myTable.SetParameter("SeriouslyVerbose", 0);

                J_factor = mJacobianMaxStep;
                tol = mJacobianMinStep / mJacobianMaxStep;

                // CPR uses JacobianMaxStep as Hmax, while the plain method passes 0.0; another
                // method leaves Hmax unset.
                if (mSolver.NonlinearSolver == NonLinearSolverMethod.LevenbergMarquardt_CPR)
                {
                    // CPR method.
                    myTable.SetParameter("Hmax", J_factor);
                }
                else if (mSolver.NonlinearSolver == NonLinearSolverMethod.LevenbergMarquardt)
                {
                    // Full Jacobian method.
                    myTable.SetParameter("Hmax", 0.0);
                }

                myTable.SetParameter("Hmin", mJacobianMinStep);
                // Both accuracy parameters are set to 1e-24, so in practice the stopping decision
                // comes from the checker tests in this method.
                myTable.SetParameter("Acc", 1.0e-24);
                myTable.SetParameter("Sac", 1.0e-24);

                // Saved so that any tenfold reductions made while stalled can be undone when the
                // method returns or throws.
                HMAX_original = mSolver.InnerTol;

                m = mResiduals.GetUpperBound(0) + 1;
                rold = new double[m];

                // Get outer NLS values.
                mOuterIters = 0;

                // Passes this object as the equation set; from here on the solver calls
                // GetResidDeriv, GetJacobianStruct and the variable accessors on it.
                retcode = solver_fact.CreateSolver(this, mAMOSlog, out solver);

                myExtTable = solver as IAMOSExtendedParameterTable;

                // Each outer pass re-initialises the solver at the current point and resets the
                // stall baseline se0 and the stall counter jJ.
                while (mOuterIters <= mMaxIter)
                {
                    retcode = solver.SolveStep(AMOSSolverDirective.RecheckInit, out info);

                    se = GetSumErrorSquares();
                    se0 = se;
                    jJ = 0;

                    // big starts at -1e10, so with no checkers it stays negative and the test
                    // below treats the set as converged.
                    number2 = mCheckers.GetUpperBound(0) + 1;
                    big = -1.0e+10;
                    k = 0;
                    for (; k < number2; k++)
                    {
                        if (System.Math.Abs(mCheckers[k]) > big)
                        {
                            big = System.Math.Abs(mCheckers[k]);
                        }
                    }
                    // Reports the next iteration number (count + 1) together with the largest
                    // absolute checker.
                    if (mStatusCallBack != null)
                    {
                        mStatusCallBack(mOuterIters + 1, big);
                    }

                    // Converged at the recheck point before any new step; InnerTol is restored
                    // even though the finally block would also restore it.
                    if (big < mResidTolerance)
                    {
                        mSolver.InnerTol = HMAX_original;
                        return;
                    }

                    // Save old.
                    i = 0;
                    for (; i < m; i++)
                    {
                        rold[i] = mResiduals[i];
                    }

                    // Solve till new Jacobian.
                    while (mOuterIters <= mMaxIter)
                    {
                        mIterationCallBack?.Invoke(mSolver);
                        retcode = solver.SolveStep(AMOSSolverDirective.Continue, out info);

                        // ZeroStep is accepted along with Success; any other return code aborts
                        // the solve through the catch below.
                        if ((retcode != AMOSretcode.Success) && (retcode != AMOSretcode.ZeroStep))
                        {
                            throw (new Exception(AHResources.Resources.UnexpectedTermination));
                        }

                        object jacInInfo;
                        // A null InJacobian means the step just taken was an ordinary step, not a
                        // Jacobian evaluation, so only such steps count as iterations and are
                        // tested.
                        myExtTable.GetInfo("InJacobian", out jacInInfo);
                        if (jacInInfo == null)
                        {
                            mOuterIters++;
                            mSolver.OuterLastIter = mOuterIters;

                            // Stopping criteria.
                            se = GetSumErrorSquares();
                            number2 = mCheckers.GetUpperBound(0) + 1;
                            big = -1.0e+10;
                            k = 0;
                            for (; k < number2; k++)
                            {
                                if (System.Math.Abs(mCheckers[k]) > big)
                                {
                                    big = System.Math.Abs(mCheckers[k]);
                                }
                            }
                            if (mStatusCallBack != null)
                            {
                                mStatusCallBack(mOuterIters + 1, big);
                            }

                            if (big < mResidTolerance)
                            {
                                mSolver.InnerTol = HMAX_original;
                                return;
                            }

                            // Adjust inner HMAX
                            if (mAdjustTol)
                            {
                                // Progress means a drop below 99% of the baseline: with se0 = 100,
                                // se = 98 resets the baseline, while se = 99.5 counts as a stall.
                                if (se < 0.99 * se0)
                                {
                                    se0 = se;
                                    jJ = 0;
                                }
                                else
                                {
                                    // After Tears.Count + 1 consecutive stalls, InnerTol is cut
                                    // tenfold while it is at least 1e-8. Either way the break
                                    // returns control to the outer loop, which rechecks from the
                                    // current point.
                                    if (jJ == Solver.Tears.Count)
                                    {
                                        if (mSolver.InnerTol >= 0.00000001)
                                        {
                                            mSolver.InnerTol = 0.1 * mSolver.InnerTol;
                                            break;
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        jJ++;
                                    }
                                }
                            }

                            // Save Old.
                            i = 0;
                            for (; i < m; i++)
                            {
                                rold[i] = mResiduals[i];
                            }
                        }
                    }
                }

                // If reach here work was done, but solver did not converge.
                if (!nonlerr)
                {
                    // Output maximum iterations msg.
                    throw (new Exception(AHResources.Resources.MaxIter));
                }
                return;
            }
            catch (Exception e)
            {
                // The error callback runs before the wrapped exception leaves, for failures inside
                // this method as well as the iteration limit.
                mErrorCallBack?.Invoke(mSolver);
                throw (new Exception("CNonLinearEquationSet Solve Failure", e));
            }
            finally
            {
                // Skipped only if an exception occurred before InnerTol was read.
                if (HMAX_original != RealValue.FEMPTY)
                {
                    mSolver.InnerTol = HMAX_original;
                }
            }
        }


        /// <summary>
        /// Configures an AMOS sparse Newton solver and lets it run to completion. Each outer pass
        /// calls RecheckInit and then Continue while the return code is ZeroStep. An extra pass is
        /// made only when a residual request has seen mInnerStatus set to Recycle, and each such
        /// pass cuts the damper tenfold.
        /// </summary>
        internal void Solve_Sparse()
        {
            // Declarations.
            IAMOSNonLinearEquationSolverFactory solver_fact = null;
            int info = -32767;
            AMOSretcode retcode = AMOSretcode.UnknownStatus;
            bool fixcall = true;


            try
            {
                if (mLog == null)
                {
                    MessageLogSink s = new MessageLogSink();
                }

                solver_fact = new NonLinearSolverFactory("aos_sparse.dll");
                myTable = solver_fact as IAMOSParameterTable;

                myTable.SetParameter("PrintLevel", 0);
                myTable.SetParameter("SeriouslyVerbose", 0);

                // Relative variable tolerance and residual tolerance are handed to the solver,
                // which applies them to the checker values returned by GetResidDeriv_Sparse.
                myTable.SetParameter("RelTol", mVarTolerance);
                myTable.SetParameter("ResTol", mResidTolerance);

                myTable.SetParameter("DogLeg", 1);  // Turn on piecewise linear trust region.

                // Before any Recycle, creep steps get the full iteration limit and the current
                // damper as their size.
                myTable.SetParameter("CreepIter", mMaxIter);
                myTable.SetParameter("CreepSize", mDamper);

                myTable.SetParameter("MA48.ScaleMatrix", 1); // Scale Jacobian to LI for all Newton's methods.

                // A method outside these three cases leaves NewtonMethod unset; Solve only routes
                // the three listed here.
                switch (mSolver.NonlinearSolver)
                {
                    case NonLinearSolverMethod.Newton:
                        myTable.SetParameter("NewtonMethod", "Newton");
                        break;

                    case NonLinearSolverMethod.NewtonHybrid:
                        myTable.SetParameter("NewtonMethod", "Hybrid");
                        break;

                    case NonLinearSolverMethod.FastNewton:
                        myTable.SetParameter("NewtonMethod", "Fast Newton");
                        break;
                }

                myTable.SetParameter("ConvTest", 3);


                mAMOSlog = new AMOSMessagesHandler();
                retcode = solver_fact.CreateSolver(this, mAMOSlog, out solver);

                myExtTable = solver as IAMOSExtendedParameterTable;

                // Counters are reset before creating the loop, since residual requests during
                // RecheckInit already increment mOuterIters and may read mInnerStatus.
                mOuterIters = 0;
                mInnerStatus = SSNetworkSolver.InnerStatus.OK;


                // fixcall is reset inside each pass, so the loop repeats only while Recycle is
                // reported and the damper stays above its floor.
                while (fixcall && mOuterIters <= mMaxIter)
                {
                    retcode = solver.SolveStep(AMOSSolverDirective.RecheckInit, out info);

                    // On Recycle, the next pass uses a single creep step of a tenfold smaller
                    // size. Starting at 1.0, at most six cuts take the damper below 1e-5, which
                    // ends the loop with a notification.
                    if (mInnerStatus == SSNetworkSolver.InnerStatus.Recycle)
                    {
                        fixcall = true;
                        mDamper *= 0.1;
                        myTable.SetParameter("CreepIter", 1);
                        myTable.SetParameter("CreepSize", mDamper);

                        if (mDamper < 0.00001)
                        {
                            string terminateMsg = AHResources.Resources.SolvedAtMinLocal;
                            DiagnosticMessage(terminateMsg, SolverMessageTypeEnum.sNotification, "Loop", true, false);
                            fixcall = false;
                        }
                    }
                    else
                    {
                        fixcall = false;
                    }

                    // Keeps stepping while the solver reports ZeroStep; the first other code ends
                    // this pass.
                    while (retcode == AMOSretcode.ZeroStep)
                    {
                        mIterationCallBack?.Invoke(mSolver);
                        retcode = solver.SolveStep(AMOSSolverDirective.Continue, out info);
                    }
                }

                // Only Success counts as converged; any other final code, including after a
                // damper-floor stop, raises the failure message.
                if (retcode != AMOSretcode.Success)
                {
                    throw (new Exception(AHResources.Resources.FailedToConverge));
                }
            }

            catch (Exception e)
            {
                // Wraps every failure, including the non-convergence above, after notifying the
                // error callback.
                mErrorCallBack?.Invoke(mSolver);
                throw (new Exception("CNonLinearEquationSet Solve Failure", e));
            }
        }


        // Public properties.
        public bool AdjustTol
        {
            get
            {
                try
                {
                    return (mAdjustTol);
                }
                catch (Exception e)
                {
                    throw (e);
                }
            }
            set
            {
                try
                {
                    mAdjustTol = value;
                }
                catch (Exception e)
                {
                    throw (e);
                }
            }
        }

        public NonLinearCallBack CallBack
        {
            // Must be set before any evaluation: EvaluateFunction and GetJacobianMatrix invoke it
            // without a null check.
            get
            {
                try
                {
                    return (mCallBack);
                }
                catch (Exception e)
                {
                    throw (e);
                }
            }
            set
            {
                try
                {
                    mCallBack = value;
                }
                catch (Exception e)
                {
                    throw (e);
                }
            }
        }

        public InfoCallBackType ErrorCallBack
        {
            get
            {
                try
                {
                    return (mErrorCallBack);
                }
                catch (Exception e)
                {
                    throw (e);
                }
            }
            set
            {
                try
                {
                    mErrorCallBack = value;
                }
                catch (Exception e)
                {
                    throw (e);
                }
            }
        }

        public InfoCallBackType IterationCallBack
        {
            get
            {
                try
                {
                    return (mIterationCallBack);
                }
                catch (Exception e)
                {
                    throw (e);
                }
            }
            set
            {
                try
                {
                    mIterationCallBack = value;
                }
                catch (Exception e)
                {
                    throw (e);
                }
            }
        }

        public double JacobianMaxStep
        {
            // Also the Hmax handed to the CPR variant of Solve_LM.
            get
            {
                return (mJacobianMaxStep);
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
                return (mJacobianMinStep);
            }
            set
            {
                mJacobianMinStep = value;
            }
        }

        public IMessageLog Log
        {
            get
            {
                try
                {
                    return (mLog);
                }
                catch (Exception e)
                {
                    throw (e);
                }
            }
            set
            {
                try
                {
                    mLog = value;
                }
                catch (Exception e)
                {
                    throw (e);
                }
            }
        }

        public double LoopDamper
        {
            // Read by LineSearch as its first trial fraction, and reduced by Solve_Sparse on each
            // Recycle pass.
            get
            {
                return (mDamper);
            }
            set
            {
                mDamper = value;
            }
        }

        public int MaxIter
        {
            get
            {
                try
                {
                    return (mMaxIter);
                }
                catch (Exception e)
                {
                    throw (e);
                }
            }
            set
            {
                try
                {
                    mMaxIter = value;
                }
                catch (Exception e)
                {
                    throw (e);
                }
            }
        }

        public double[] Residuals
        {
            // The same array instance the constructor received, updated in place by every
            // evaluation.
            get
            {
                try
                {
                    return (mResiduals);
                }
                catch (Exception e)
                {
                    throw (e);
                }
            }
        }

        public SSNetworkSolver Solver
        {
            // Must be set before Solve or GetResidDeriv, which read its NonlinearSolver, InnerTol,
            // Tears and minimum tear flow.
            get
            {
                try
                {
                    return (mSolver);
                }
                catch (Exception e)
                {
                    throw (e);
                }
            }
            set
            {
                try
                {
                    mSolver = value;
                }
                catch (Exception e)
                {
                    throw (e);
                }
            }
        }

        public double ResidualTolerance
        {
            get
            {
                try
                {
                    return (mResidTolerance);
                }
                catch (Exception e)
                {
                    throw (e);
                }
            }
            set
            {
                try
                {
                    mResidTolerance = value;
                }
                catch (Exception e)
                {
                    throw (e);
                }
            }
        }

        public double VariableTolerance
        {
            get
            {
                return (mVarTolerance);
            }
            set
            {
                mVarTolerance = value;
            }
        }

        public RealValue[] Variables
        {
            get
            {
                try
                {
                    return (mVariables);
                }
                catch (Exception e)
                {
                    throw (e);
                }
            }
        }

        internal void DiagnosticMessage(string MsgTxt, SolverMessageTypeEnum msgType,
                                        string MsgCategory, bool addTrace, bool addMsgLog)
        {
            // Drops the message when no solver is attached; otherwise forwards it through the
            // CSolver cast.
            if (mSolver != null)
            {
                ((CSolver)mSolver).DiagnosticMessage(MsgTxt, msgType, MsgCategory, addTrace, addMsgLog);
            }
        }

        // Public methods.
        public int GetNumVars()
        {
            try
            {
                // The length of the variable array passed to the constructor.
                return (mVariables.GetUpperBound(0) + 1);
            }
            catch (Exception e)
            {
                throw (new Exception(String.Format(AHResources.Resources.MethodFailed, "CNonLinearEquationSet.GetNumVars"), e));
            }
        }

        public int GetNumEqns()
        {
            try
            {
                // The length of the residual array passed to the constructor.
                return (mResiduals.GetUpperBound(0) + 1);
            }
            catch (Exception e)
            {
                throw (new Exception(String.Format(AHResources.Resources.MethodFailed, "CNonLinearEquationSet.GetNumEqns"), e));
            }
        }

        public int GetNumNonzeros()
        {
            try
            {
                // A dense count: 3 variables and 4 equations give 12, matching the one entry per
                // pair listed by GetJacobianStruct.
                return ((mVariables.GetUpperBound(0) + 1) * (mResiduals.GetUpperBound(0) + 1));
            }
            catch (Exception e)
            {
                throw (new Exception(String.Format(AHResources.Resources.MethodFailed, "CNonLinearEquationSet.GetNumNonZeros"), e));
            }
        }

        /// <summary>
        /// Ignores indices and writes ±1e20 for each variable in order; both arrays must hold at
        /// least the variable count.
        /// </summary>
        public AMOSretcode GetBounds(ArrayList indices, ref double[] lowerb_CA, ref double[] upperb_CA)
        {
            // Declarations.
            int k = -32767, number2 = -32767;
            AMOSretcode retcode = AMOSretcode.UnknownStatus;

            try
            {
                number2 = mVariables.GetUpperBound(0) + 1;
                k = 0;
                for (; k < number2; k++)
                {
                    lowerb_CA[k] = -1.0e+20;
                    upperb_CA[k] = 1.0e+20;
                }
                retcode = AMOSretcode.Success;
            }
            catch (Exception e)
            {
                throw (new Exception(String.Format(AHResources.Resources.MethodFailed, "CNonLinearEquationSet.GetBounds"), e));
            }
            return (retcode);
        }

        /// <summary>
        /// Copies values in order into the RealValue objects, ignoring indices; var_values needs at
        /// least one entry per variable. A changed value invalidates the evaluation cache on the
        /// next comparison.
        /// </summary>
        public AMOSretcode SetVariables(System.Collections.ArrayList indices, ref double[] var_values)
        {
            // Declarations.
            int i = -32767, number2 = -32767;
            AMOSretcode retcode = AMOSretcode.UnknownStatus;

            try
            {
                number2 = mVariables.GetUpperBound(0) + 1;
                i = 0;

                for (; i < number2; i++)
                {
                    mVariables[i].Value = var_values[i];
                }

                retcode = AMOSretcode.Success;
            }
            catch (Exception e)
            {
                throw (new Exception(String.Format(AHResources.Resources.MethodFailed, "CNonLinearEquationSet.SetVariables"), e));
            }
            return (retcode);
        }

        /// <summary>
        /// Reads the current RealValue values in variable order; indices are ignored.
        /// </summary>
        public AMOSretcode GetVariables(System.Collections.ArrayList indices, ref double[] var_values_CA)
        {
            // Declarations.
            int i = -32767, number2 = -32767;
            AMOSretcode retcode = AMOSretcode.UnknownStatus;

            try
            {
                number2 = mVariables.GetUpperBound(0) + 1;
                i = 0;

                for (; i < number2; i++)
                {
                    var_values_CA[i] = mVariables[i].Value;
                }

                retcode = AMOSretcode.Success;
            }
            catch (Exception e)
            {
                throw (new Exception(String.Format(AHResources.Resources.MethodFailed, "CNonLinearEquationSet.GetVariables"), e));
            }
            return (retcode);
        }

        /// <summary>
        /// Every variable gets the empty name with Success.
        /// </summary>
        public AMOSretcode GetVariableName(int var_offset, out string var_name)
        {
            AMOSretcode retcode = AMOSretcode.UnknownStatus;

            try
            {
                var_name = "";
                retcode = AMOSretcode.Success;
            }
            catch (Exception e)
            {
                throw (new Exception(String.Format(AHResources.Resources.MethodFailed, "CNonLinearEquationSet.GetVariableName"), e));
            }
            return (retcode);
        }

        /// <summary>
        /// Every equation gets the empty name with Success.
        /// </summary>
        public AMOSretcode GetEquationName(int equ_offset, out string equ_name)
        {
            AMOSretcode retcode = AMOSretcode.UnknownStatus;

            try
            {
                equ_name = "";
                retcode = AMOSretcode.Success;
            }
            catch (Exception e)
            {
                throw (new Exception(String.Format(AHResources.Resources.MethodFailed, "CNonLinearEquationSet.GetEquationName"), e));
            }
            return (retcode);
        }

        /// <summary>
        /// Routes AMOS residual and Jacobian requests by the same method choice as Solve; an
        /// unlisted method returns UnknownStatus without touching the arrays.
        /// </summary>
        public AMOSretcode GetResidDeriv(ArrayList indices, ref double[] residuals_CA,
                                         ref double[] jac_values_CA, int task)
        {
            AMOSretcode retcode = AMOSretcode.UnknownStatus;

            switch (mSolver.NonlinearSolver)
            {
                case NonLinearSolverMethod.Newton:
                case NonLinearSolverMethod.NewtonHybrid:
                case NonLinearSolverMethod.FastNewton:
                    retcode = GetResidDeriv_Sparse(indices, ref residuals_CA, ref jac_values_CA, task);
                    break;

                case NonLinearSolverMethod.LevenbergMarquardt:
                case NonLinearSolverMethod.LevenbergMarquardt_CPR:
                    retcode = GetResidDeriv_LM(indices, ref residuals_CA, ref jac_values_CA, task);
                    break;

                default:
                    break;
            }
            return (retcode);
        }

        /// <summary>
        /// Serves the LM solver. Task bit 2 asks for residuals and bits 4 or 8 for the Jacobian,
        /// and the conditional bit 1 is rejected. Residuals are the true residuals, not the
        /// checkers: cached values for an ordinary step, or a fresh perturbed evaluation while the
        /// solver is inside a Jacobian evaluation.
        /// </summary>
        internal AMOSretcode GetResidDeriv_LM(ArrayList indices, ref double[] residuals_CA,
                                              ref double[] jac_values_CA, int task)
        {
            AMOSretcode retcode = AMOSretcode.UnknownStatus;

            try
            {
                // Only whole-vector requests are served; an index subset raises an error.
                if ((indices != null) && (indices.Count != 0))
                {
                    throw (new Exception(AHResources.Resources.NLIdxRequested));
                }
                if ((task & 1) != 0)
                {
                    throw (new Exception(AHResources.Resources.NLConditionalRequested));
                }

                if ((task & 2) != 0)
                {
                    object jacInInfo;
                    myExtTable.GetInfo("InJacobian", out jacInInfo);

                    bool jacIn = false;
                    if (jacInInfo != null)
                    {
                        jacIn = true;
                    }

                    int num1, num2;

                    // Ordinary step: EvaluateFunction reuses the cache when the variables are
                    // unchanged and refreshes mCheckers too, which Solve_LM then reads for its
                    // convergence test.
                    if (!jacIn)
                    {
                        EvaluateFunction(mResiduals, mCheckers);

                        num1 = mResiduals.Length;

                        for (num2 = 0; num2 < num1; num2++)
                        {
                            residuals_CA[num2] = mResiduals[num2];
                        }
                    }
                    else
                    {
                        // Inside a Jacobian evaluation the delegate is called directly with injac
                        // true. This bypasses the cache, so the cached base point is left
                        // untouched.
                        mCallBack(jacIn, mPertResiduals, mPertCheckers, mRng);

                        num1 = mPertResiduals.Length;

                        for (num2 = 0; num2 < num1; num2++)
                        {
                            residuals_CA[num2] = mPertResiduals[num2];
                        }
                    }

                    retcode = AMOSretcode.Success;
                }

                if ((task & 12) != 0)
                {
                    int number = GetNumVars();
                    int number2 = GetNumEqns();
                    int k, i;
                    double[,] matrix = new double[number2, number];

                    // Jacobian of the residuals, matching the residuals returned above.
                    if (GetJacobianMatrix(matrix, true))
                    {
                        // Flattens column by column in the same order as GetJacobianStruct. For 2
                        // equations and 2 variables, slots 0..3 hold (0,0), (1,0), (0,1), (1,1).
                        k = -1;
                        for (i = 0; i < number; i++)
                        {
                            for (int val = 0; val < number2; val++)
                            {
                                k++;
                                jac_values_CA[k] = matrix[val, i];
                            }
                        }
                        retcode = AMOSretcode.Success;
                    }
                    else
                    {
                        retcode = (AMOSretcode.NotAvailable);
                    }
                }
            }
            catch (Exception e)
            {
                throw (new Exception(String.Format(AHResources.Resources.MethodFailed, "CNonLinearEquationSet.GetResidDeriv"), e));
            }
            return (retcode);
        }


        /// <summary>
        /// Serves the sparse Newton solver, which sees the checkers as the residual vector; the
        /// Jacobian is built from checkers to match. Each residual request counts one iteration and
        /// reports it, unless mInnerStatus reads Recycle.
        /// </summary>
        internal AMOSretcode GetResidDeriv_Sparse(ArrayList indices, ref double[] residuals_CA, ref double[] jac_values_CA, int task)
        {
            AMOSretcode retcode = AMOSretcode.UnknownStatus;

            try
            {
                if ((indices != null) && (indices.Count != 0))
                {
                    throw (new Exception(AHResources.Resources.NLIdxRequested));
                }

                if ((task & 2) != 0)
                {
                    int row = -32767, k = -32767;
                    double bigResid;

                    // Evaluates (or reuses the cache) first, so mVariablesBuffer holds the values
                    // of the point just evaluated.
                    EvaluateFunction(mResiduals, mCheckers);
                    row = mResiduals.Length;

                    // Recycle path: reports all-zero residuals and writes the cached values back
                    // into the variables. It returns at once, so a Jacobian asked for in the same
                    // task is not filled and the iteration count is not advanced.
                    if (mInnerStatus == SSNetworkSolver.InnerStatus.Recycle)
                    {
                        for (k = 0; k < row; k++)
                        {
                            residuals_CA[k] = 0.0;
                        }

                        int number = mVariablesBuffer.Length;

                        int kJ = 0;

                        for (; kJ < number; kJ++)
                        {
                            mVariables[kJ].Value = mVariablesBuffer[kJ];
                        }

                        return AMOSretcode.Success;
                    }
                    else
                    {
                        bigResid = -1.0e+10;
                        for (k = 0; k < row; k++)
                        {
                            // The checker values, not the residuals, go back to the solver; the
                            // largest of their absolute values is tracked for the status report.
                            residuals_CA[k] = mCheckers[k];
                            if (Math.Abs(mCheckers[k]) > bigResid)
                            {
                                bigResid = Math.Abs(mCheckers[k]);
                            }
                        }

                        // The reported number is the evaluation count itself, not count + 1 as in
                        // the other routes.
                        mOuterIters++;
                        if (mStatusCallBack != null)
                        {
                            mStatusCallBack(mOuterIters, bigResid);
                        }

                        retcode = AMOSretcode.Success;
                    }
                }

                if ((task & 12) != 0)
                {
                    int number = GetNumVars();
                    int number2 = GetNumEqns();
                    int k, i;
                    double[,] matrix = new double[number2, number];

                    // Differences of checkers, consistent with the checkers being returned as
                    // residuals above.
                    if (GetJacobianMatrix(matrix, false))
                    {
                        k = -1;
                        for (i = 0; i < number; i++)
                        {
                            for (int val = 0; val < number2; val++)
                            {
                                k++;
                                jac_values_CA[k] = matrix[val, i];
                            }
                        }
                        retcode = AMOSretcode.Success;
                    }
                    else
                    {
                        retcode = (AMOSretcode.NotAvailable);
                    }
                }
            }
            catch (Exception e)
            {
                throw (new Exception(String.Format(AHResources.Resources.MethodFailed, "CNonLinearEquationSet.GetResidDeriv"), e));
            }
            return retcode;
        }

        /// <summary>
        /// Declares a dense pattern in column-major order with 1-based indices: for 2 equations and
        /// 3 variables, entries run (1,1), (2,1), (1,2), (2,2), (1,3), (2,3). Each entry is marked
        /// DelegateGradient, and the arrays must hold GetNumNonzeros entries.
        /// </summary>
        public AMOSretcode GetJacobianStruct(ref int[] irows, ref int[] icols, ref int[] etype)
        {
            // Declarations.
            int number = -32767, number2 = -32767;
            int i = -32767, k = -32767, val = -32767, count1 = -32767, count2 = -32767;

            try
            {
                count1 = mVariables.GetUpperBound(0) + 1;
                count2 = mResiduals.GetUpperBound(0) + 1;
                val = -1;
                number = 0;
                for (; number < count1; number++)
                {
                    number2 = 0;
                    for (; number2 < count2; number2++)
                    {
                        val++;
                        irows[val] = number2 + 1;
                        icols[val] = number + 1;
                        etype[val] = (int)(AMOSProblemTypes.DelegateGradient);
                    }
                }

                return AMOSretcode.Success;
            }
            catch (Exception e)
            {
                throw (new Exception(String.Format(AHResources.Resources.MethodFailed, "CNonLinearEquationSet.GetJacobianStruct"), e));
            }
        }

        /// <summary>
        /// Fills jacobian[equation, variable] by forward differences, perturbing one variable at a
        /// time through the delegate with injac true and restoring it afterwards. useResids chooses
        /// residuals or checkers as the differenced quantity. Each column is also written out as a
        /// diagnostic line.
        /// </summary>
        internal bool GetJacobianMatrix(double[,] jacobian, bool useResids)
        {
            // Declarations.
            int np = -32767, NumEqns = -32767, i = -32767, k = -32767;
            double maxstep = RealValue.FEMPTY;
            string mTxt;
            double save = RealValue.FEMPTY, step = RealValue.FEMPTY;
            bool sameVariables = false;

            mTxt = AHResources.Resources.JacobianTxt;
            DiagnosticMessage(mTxt, SolverMessageTypeEnum.sNotification,
                              "Loop", true, false);

            np = GetNumVars();
            NumEqns = GetNumEqns();

            // Makes sure mResiduals and mCheckers hold the base point. If the variables still
            // match the cache, the buffers are copied back; otherwise a fresh evaluation is made.
            sameVariables = true;
            for (i = 0; i < np; i++)
            {
                if (mVariables[i].Value != mVariablesBuffer[i])
                {
                    sameVariables = false;
                    break;
                }
            }
            if (!sameVariables)
            {
                EvaluateFunction(mResiduals, mCheckers);
            }
            else
            {
                for (k = 0; k < mResidualsBuffer.Length; k++)
                {
                    mResiduals[k] = mResidualsBuffer[k];
                }
                for (i = 0; i < mCheckersBuffer.Length; i++)
                {
                    mCheckers[i] = mCheckersBuffer[i];
                }
            }

            // The cap on each step scales with the smallest tear flow: a minimum tear flow of 10
            // with 3 variables gives 0.9 * 10 / 3 = 3.
            maxstep = mSolver.GetMinimumTearFlow();

            //Specifically handle cases in which there are no loops with tears.
            if (maxstep == RealValue.FEMPTY)
            {
                maxstep = mJacobianMaxStep;
            }
            else
            {
                maxstep = 0.9 * maxstep / np;
            }

            for (int j = 0; j < np; j++)
            {
                save = mVariables[j].Value;
                // Step is 0.1% of the value, limited by the cap. The cap replaces it with a
                // positive step whatever the sign: save = -5000 gives step -5, which becomes +3
                // under a cap of 3.
                step = 0.001 * save;
                if (Math.Abs(step) > maxstep)
                {
                    step = maxstep;
                }
                // A variable at exactly zero would give a zero divisor, so the minimum step is
                // used instead.
                if (step == 0.0)
                {
                    step = mJacobianMinStep;
                }

                mVariables[j].Value = save + step;
                // Results go to the perturbation arrays, so the base residuals and the cache stay
                // valid for the remaining columns.
                mCallBack(true, mPertResiduals, mPertCheckers, mRng);

                mTxt = "";
                for (int jJ = 0; jJ < NumEqns; jJ++)
                {
                    if (useResids)
                    {
                        // One column entry: e.g. a base residual of 2.0, a perturbed residual of
                        // 2.5 and a step of 0.1 give 5.0.
                        jacobian[jJ, j] = (mPertResiduals[jJ] - mResiduals[jJ]) / step;
                    }
                    else
                    {
                        jacobian[jJ, j] = (mPertCheckers[jJ] - mCheckers[jJ]) / step;
                    }

                    mTxt = mTxt + " " + jacobian[jJ, j].ToString("0.0000e-00");
                }

                // Restores the unperturbed value before the next column, so each column perturbs
                // only one variable.
                mVariables[j].Value = save;
                DiagnosticMessage(mTxt, SolverMessageTypeEnum.sNotification,
                                  "Loop", true, false);
            }
            return (true);
        }


        /// <summary>
        /// Runs a damped Newton iteration on the square system: finite-difference Jacobian, sparse
        /// linear solve for the step, then a backtracking line search. It stops on small checkers,
        /// a rejected line search settled by a gradient test, or a small relative change in the
        /// variables. x is updated in place and the variables end at the last accepted point.
        /// </summary>
        internal NLSolveStatus NewtonLoop(double[] x, double f, int N, Double StepMax, int StartIter,
                                          double[] mstep, double[] Mmax, double[] Mmin)
        {
            NLSolveStatus retval = NLSolveStatus.Solved;
            bool done = false;
            double[,] jacobian;
            double toler, biggesterr, se, sb, errortol, test;
            double check, stpmax;

            double[] rhs;
            double[] grad;
            int i, k;
            double[] xold;
            double[] p;

            jacobian = new double[N, N];
            rhs = new double[N];
            grad = new double[N];
            p = new double[N];

            toler = mResidTolerance;
            double vartoler = mVarTolerance;
            // The gradient test after a rejected line search uses a limit 1e-4 times tighter than
            // the residual tolerance.
            errortol = 0.0001 * toler;

            // Loads the starting point into the variables; check becomes 0.5 times the sum of
            // squared residuals there.
            SetVariables(null, ref x);
            check = EvaluateFunction(mResiduals, mCheckers);

            // The initial test uses residuals, while later tests in the loop use checkers.
            biggesterr = 0;
            i = 0;
            for (; i < N; i++)
            {
                if (Math.Abs(mResiduals[i]) > biggesterr)
                {
                    biggesterr = Math.Abs(mResiduals[i]);
                }
            }

            if (biggesterr < toler)
            {
                string mTxt = AHResources.Resources.SolvedOnPInit;
                DiagnosticMessage(mTxt, SolverMessageTypeEnum.sNotification,
                                  "Loop", true, false);
                return (NLSolveStatus.Solved);
            }

            // Scales StepMax by max(|x|, N): x = {3, 4} with N = 2 gives |x| = 5, so StepMax 1.0
            // becomes 5.
            stpmax = StepMax;
            sb = 0;
            i = 0;
            for (; i < N; i++)
            {
                sb += Math.Pow(x[i], 2);
            }

            stpmax = stpmax * Math.Max(Math.Sqrt(sb), N);

            // mOuterIters follows the loop index, so the status call below reports iter + 1.
            for (int iter = StartIter; iter < mMaxIter; iter++)
            {
                mOuterIters = iter;
                mIterationCallBack?.Invoke(mSolver);

                if (!GetJacobianMatrix(jacobian, true))
                {
                    retval = NLSolveStatus.Aborted;
                    break;
                }

                // grad = J^T r, the gradient of f = 0.5 * sum of r squared, used for the slope and
                // for the local-minimum test.
                i = 0;
                for (; i < N; i++)
                {
                    sb = 0.0;
                    for (int p_i = 0; p_i < N; p_i++)
                    {
                        sb += (jacobian[p_i, i] * mResiduals[p_i]);
                    }
                    grad[i] = sb;
                }

                // Copies x before the line search overwrites it in place; xold then names this
                // copy.
                i = 0;
                for (; i < N; i++)
                {
                    p[i] = x[i];
                }

                xold = p;

                f = check;

                i = 0;
                for (; i < N; i++)
                {
                    // The Newton system J * step = -r; the solve replaces rhs with the step, which
                    // becomes the line search direction.
                    rhs[i] = -mResiduals[i];
                }

                // If the linear solve fails, rhs is left unchanged and the loop stops with Failed.
                if (!SolveLinearJacobianEqns(jacobian, N, rhs))
                {
                    retval = NLSolveStatus.Failed;
                    break;
                }

                // Updates x, the variables and check, and sets done when the step had to be
                // abandoned at xold.
                retval = LineSearch(iter, N, xold, f, grad, rhs, x, ref check, stpmax, ref done,
                                        mstep, Mmax, Mmin);

                if (retval != NLSolveStatus.Solved)
                {
                    break;
                }

                biggesterr = 0;
                i = 0;
                for (; i < N; i++)
                {
                    if (Math.Abs(mCheckers[i]) > biggesterr)
                    {
                        biggesterr = Math.Abs(mCheckers[i]);
                    }
                }

                if (mStatusCallBack != null)
                {
                    mStatusCallBack(mOuterIters + 1, biggesterr);
                }

                if (biggesterr < toler)
                {
                    string mTxt = AHResources.Resources.SolvedOnP;
                    DiagnosticMessage(mTxt, SolverMessageTypeEnum.sNotification,
                                      "Loop", true, false);
                    retval = NLSolveStatus.Solved;
                    break;
                }

                // The line search fell back to xold. The point counts as a minimum when max |g_i|
                // * max(|x_i|, 1) / max(f, N/2) is below errortol; otherwise the solve fails.
                if (done)
                {
                    biggesterr = 0;
                    se = Math.Max(check, 0.5 * N);
                    i = 0;
                    for (; i < N; i++)
                    {
                        test = (Math.Abs(grad[i]) * Math.Max(Math.Abs(x[i]), 1) / se);
                        if (test > biggesterr)
                        {
                            biggesterr = test;
                        }
                    }
                    if (biggesterr < errortol)
                    {
                        retval = NLSolveStatus.Solved;
                        string mTxt = AHResources.Resources.SolvedAtMin;
                        DiagnosticMessage(mTxt, SolverMessageTypeEnum.sNotification,
                                          "Loop", true, false);
                        break;
                    }
                    else
                    {
                        retval = NLSolveStatus.Failed;
                        string mTxt = AHResources.Resources.FailedLocalMin;
                        DiagnosticMessage(mTxt, SolverMessageTypeEnum.sNormal,
                                          "Loop", true, false);
                        break;
                    }
                }

                // Largest relative change per variable: x from 200 to 200.01 gives 0.01 / 200 =
                // 5e-5, which stops the loop under the default 1e-4.
                biggesterr = 0;
                i = 0;
                for (; i < N; i++)
                {
                    test = (Math.Abs(x[i] - xold[i]) / Math.Max(Math.Abs(x[i]), 1));
                    if (test > biggesterr)
                    {
                        biggesterr = test;
                    }
                }
                if (biggesterr < mVarTolerance)
                {
                    string mTxt = AHResources.Resources.SolvedOnFlowPTol;
                    DiagnosticMessage(mTxt, SolverMessageTypeEnum.sNotification,
                                      "Loop", true, false);
                    retval = NLSolveStatus.Solved;
                    break;
                }

                // Not converged yet: a failure if the iterations run out.
                retval = NLSolveStatus.Failed;
            }
            return retval;
        }


        /// <summary>
        /// Builds coordinate triplets from the dense matrix and solves A x = b with the MA48 linear
        /// solver, writing the solution over b. A false return at any stage leaves b unchanged.
        /// </summary>
        internal bool SolveLinearJacobianEqns(double[,] A, int np, double[] b)
        {
            AMOSLinear.LinearSolver solver = new LinearSolver("aos_ma48.dll", mAMOSlog);

            IAMOSParameterTable myTableInLine = solver;
            myTableInLine.SetParameter("ScaleMatrix", 1);

            int i = 0, j = 0, nnz = 0;
            // First pass counts nonzeros to size the triplet arrays; exact zeros are left out of
            // the pattern.
            for (int p_i = 0; p_i < np; p_i++)
            {
                for (j = 0; j < np; j++)
                {
                    if (A[p_i, j] != 0)
                    {
                        nnz++;
                    }
                }
            }

            int[] rows = new int[nnz];
            int[] cols = new int[nnz];
            double[] vals = new double[nnz];

            nnz = 0;
            // Second pass fills 1-based triplets row by row: [[2, 0], [1, 3]] gives (1,1,2),
            // (2,1,1), (2,2,3).
            for (int posRow = 0; posRow < np; posRow++)
            {
                for (int posCol = 0; posCol < np; posCol++)
                {
                    if (A[posRow, posCol] != 0)
                    {
                        rows[nnz] = posRow + 1;
                        cols[nnz] = posCol + 1;
                        vals[nnz] = A[posRow, posCol];
                        nnz++;
                    }
                }
            }


            if (solver.SetPattern(np, np, nnz, rows, cols) != AMOSretcode.Success)
            {
                return (false);
            }

            if (solver.SetMatrixVals(vals) != AMOSretcode.Success)
            {
                return (false);
            }

            if (solver.SetRHS(b) != AMOSretcode.Success)
            {
                return (false);
            }

            double[] x = new double[np];

            if (solver.GetSolution(x) != AMOSretcode.Success)
            {
                return (false);
            }

            for (i = 0; i < np; i++)
            {
                b[i] = x[i];
            }

            return (true);
        }


        /// <summary>
        /// Backtracks along direction p from xold, starting at the fraction mDamper and accepting
        /// the first trial with f &lt;= fold + 1e-4 * alam * (g·p). After a failed trial, alam
        /// comes from a quadratic fit on the first pass and a cubic fit over the last two trials
        /// after that. Per-variable limits from NextValue can shorten the trial, and Check is set
        /// when alam falls below the minimum relative step.
        /// </summary>
        internal NLSolveStatus LineSearch(int iter, int N, double[] xold, double fold, double[] g, double[] p,
                                              double[] x, ref double f, double stpmax, ref bool Check,
                                              double[] mstep, double[] Mmax, double[] Mmin)
        {
            NLSolveStatus retval = NLSolveStatus.Solved;

            double minAlamFraction, A, B, disc, rtemp, alam2, alam, lambda_limit;
            double fprev = 0.0, alam1 = 1.0;
            double temp, test, tmplam, temp_fprev;
            int i;
            double StpT = 0, AbsStep = 0.0001;
            double fp;
            bool Constrained;
            string mTxt = AHResources.Resources.LineSearch;

            DiagnosticMessage(mTxt, SolverMessageTypeEnum.sNotification,
                              "Loop", true, false);

            minAlamFraction = 0.1;

            lambda_limit = 0.0001;

            Check = false;

            // fp is the slope of f along p; a non-negative value means p is not a descent
            // direction, which is reported as a warning while the search still proceeds.
            fp = 0;
            for (i = 0; i < N; i++)
            {
                fp += (g[i] * p[i]);
            }

            if (fp >= 0)
            {
                mTxt = AHResources.Resources.LineSearchRoundoffError;
                DiagnosticMessage(mTxt, SolverMessageTypeEnum.sWarning,
                                  "Loop", true, true);
            }

            // test is the largest step relative to max(|xold|, 1); StpT = 1e-4 / test. A component
            // of 2 at xold 1 gives test 2 and StpT 5e-5, and an all-zero p gives an infinite StpT,
            // which ends the search at once.
            test = 0;
            i = 0;
            for (; i < N; i++)
            {
                temp = Math.Abs(p[i] / Math.Max(Math.Abs(xold[i]), 1));
                if (temp > test)
                {
                    test = temp;
                }
            }


            StpT = lambda_limit / test;
            alam = 1.0;
            alam = mDamper;
            // alam2 keeps the starting fraction, so the quadratic branch is taken while alam still
            // equals it.
            alam2 = alam;

            bool searching = true;

            while (searching)
            {
                Constrained = false;

                i = 0;
                for (; i < N; i++)
                {
                    if (NextValue(xold[i], alam * p[i], mstep[i], Mmax[i], Mmin[i], ref x[i]))
                    {
                        Constrained = true;
                    }
                }

                if (Constrained)
                {
                    mTxt = AHResources.Resources.TearFlowConstrained;
                    DiagnosticMessage(mTxt, SolverMessageTypeEnum.sNotification,
                                      "Loop", true, false);

                    // Shrinks alam to the smallest fraction actually reached by a limited variable
                    // and recomputes every component with it, so the trial stays along p. A zero p
                    // component gives 0/0, which is NaN and fails the comparison, so it has no
                    // effect.
                    i = 0;
                    for (; i < N; i++)
                    {
                        rtemp = (x[i] - xold[i]) / p[i];
                        if (rtemp < alam)
                        {
                            alam = rtemp;
                        }
                    }

                    i = 0;
                    for (; i < N; i++)
                    {
                        NextValue(xold[i], alam * p[i], mstep[i], Mmax[i], Mmin[i], ref x[i]);
                    }
                }

                SetVariables(null, ref x);

                f = EvaluateFunction(mResiduals, mCheckers);

                mTxt = AHResources.Resources.ObjFuncEquals + f.ToString("0.0000e-00");
                DiagnosticMessage(mTxt, SolverMessageTypeEnum.sNotification,
                                  "Loop", true, false);

                // Step too small relative to the variables: x and the variables go back to xold
                // and Check tells NewtonLoop to run its gradient test.
                if (alam < StpT)
                {
                    i = 0;
                    for (; i < N; i++)
                    {
                        x[i] = xold[i];
                    }
                    SetVariables(null, ref x);

                    Check = true;
                    retval = NLSolveStatus.Solved;

                    searching = false;
                    break;
                }
                else if (f <= fold + AbsStep * alam * fp)
                {
                    retval = NLSolveStatus.Solved;
                    searching = false;
                    break;
                }
                else
                {
                    if (alam == alam2)
                    {
                        // Minimum of the quadratic through f(0), slope fp and f(alam): fold = 1,
                        // fp = -2, f = 1.5 give 2 / (2 * 2.5) = 0.4.
                        tmplam = -fp / (2 * (f - fold - fp));
                    }
                    else
                    {
                        // Cubic through the current and previous trials; alam1 and fprev start at
                        // 1.0 and 0.0 and afterwards hold the previous trial.
                        rtemp = f - fold - alam * fp;
                        temp_fprev = (fprev - fold - alam1 * fp);
                        A = (rtemp / (alam * alam) - temp_fprev / (alam1 * alam1)) / (alam - alam1);
                        B = (-alam1 * rtemp / (alam * alam) + alam * temp_fprev / (alam1 * alam1)) / (alam - alam1);

                        if (A == 0)
                        {
                            tmplam = -fp / (2 * B);
                        }
                        else
                        {
                            // A negative discriminant means no real minimiser, so the fraction is
                            // halved; the two root forms avoid cancellation depending on the sign
                            // of B.
                            disc = B * B - 3 * A * fp;

                            if (disc < 0)
                            {
                                tmplam = 0.5 * alam;
                            }
                            else if (B <= 0)
                            {
                                tmplam = (-B + Math.Sqrt(disc)) / (3 * A);
                            }
                            else
                            {
                                tmplam = -fp / (B + Math.Sqrt(disc));
                            }
                        }

                        // A new fraction from the cubic is at most half of the current one.
                        if (tmplam > 0.5 * alam)
                        {
                            tmplam = 0.5 * alam;
                        }
                    }
                }
                alam1 = alam;
                fprev = f;
                // The new fraction is at least one tenth of the current one, so each failed trial
                // shrinks alam by no more than tenfold.
                alam = Math.Max(tmplam, minAlamFraction * alam);
            }


            return retval;
        }


        /// <summary>
        /// Returns 0.5 times the sum of squared residuals, e.g. residuals {3, 4} give 12.5. The
        /// delegate is called only when some variable differs exactly from the cached values, and
        /// then residuals, checkers and variables are cached. Otherwise the cached residuals and
        /// checkers are copied into the given arrays.
        /// </summary>
        internal double EvaluateFunction(double[] resids, double[] errors)
        {
            double f = 0.0;
            int j = -32767, k = -32767, n = -32767;
            bool dowork = false;

            j = mVariables.Length;
            dowork = false;
            for (int i = 0; i < j; i++)
            {
                if (mVariables[i].Value != mVariablesBuffer[i])
                {
                    dowork = true;
                    break;
                }
            }

            if (dowork)
            {
                mCallBack(false, resids, errors, mRng);

                f = 0.0;
                for (k = 0; k < (resids.Length); k++)
                {
                    f = f + resids[k] * resids[k];
                }
                f = 0.5 * f;

                // The cache is refreshed only after the delegate has run, so the buffers always
                // describe one evaluated point.
                n = mVariablesBuffer.GetUpperBound(0) + 1;
                for (k = 0; k < n; k++)
                {
                    mVariablesBuffer[k] = mVariables[k].Value;
                }
                n = mResidualsBuffer.GetUpperBound(0) + 1;
                for (k = 0; k < n; k++)
                {
                    mResidualsBuffer[k] = resids[k];
                }
                n = mCheckersBuffer.GetUpperBound(0) + 1;
                for (k = 0; k < n; k++)
                {
                    mCheckersBuffer[k] = errors[k];
                }
            }
            else
            {
                n = mResidualsBuffer.GetUpperBound(0) + 1;
                for (k = 0; k < n; k++)
                {
                    resids[k] = mResidualsBuffer[k];
                }
                n = mCheckersBuffer.GetUpperBound(0) + 1;
                for (k = 0; k < n; k++)
                {
                    errors[k] = mCheckersBuffer[k];
                }

                f = 0.0;
                for (k = 0; k < resids.Length; k++)
                {
                    f = f + resids[k] * resids[k];
                }
                f = 0.5 * f;
            }

            return f;
        }


        /// <summary>
        /// Moves Old by step, limiting the move to mstep in the step's direction and then clamping
        /// to [Mmin, Mmax]. A FEMPTY limit disables that check. Old 10 with step -1500 and mstep
        /// 1000 gives -990 and returns true, because a limit was applied.
        /// </summary>
        internal bool NextValue(double Old, double step, double mstep, double Mmax, double Mmin, ref double NewVal)
        {
            bool hitConstraint = false;

            if (mstep != RealValue.FEMPTY)
            {
                if (Math.Abs(step) > mstep)
                {
                    if (step > 0.0)
                    {
                        NewVal = Old + mstep;
                    }
                    else
                    {
                        NewVal = Old - mstep;
                    }
                    hitConstraint = true;
                }
                else
                {
                    NewVal = Old + step;
                }
            }
            else
            {
                NewVal = Old + step;
            }

            if ((Mmax != RealValue.FEMPTY) && (NewVal > Mmax))
            {
                NewVal = Mmax;
                hitConstraint = true;
            }
            if ((Mmin != RealValue.FEMPTY) && (NewVal < Mmin))
            {
                NewVal = Mmin;
                hitConstraint = true;
            }

            return (hitConstraint);
        }



        /// <summary>
        /// Outcome of the built-in Newton path; Aborted comes from a Jacobian failure in
        /// NewtonLoop, and Solve treats anything but Solved as non-convergence.
        /// </summary>
        internal enum NLSolveStatus
        {
            Solved,
            Failed,
            Aborted
        }

        /// <summary>
        /// Evaluation hook: injac marks a perturbed Jacobian evaluation, res1 receives residuals,
        /// res2 receives checkers, and the shared Random is passed through unchanged.
        /// </summary>
        [ComVisible(false)]
		public delegate void NonLinearCallBack(bool injac, double[] res1, double[] res2, Random rng);
    }
}
