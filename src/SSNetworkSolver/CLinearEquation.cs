/*
 * Holds sparse linear equations as lists of (variable index, coefficient) terms with a right-hand
 * side, gathers them in a set, and passes them in coordinate form to a linear solver loaded from a
 * native library, writing the solution back into the estimate variables. The expected order is to
 * assign BuildCallback, call Build, which hands the set to that callback, then call Solve, which
 * reads whatever CLinearEquation objects Equations holds. DumpToFile writes the same equations as
 * readable text or as numbered triplets. Dispose releases the solver. ConsoleMessageLog writes
 * messages to trace output, indented by nesting level and counted per message type.
 */
using System;
using System.Collections;
using System.IO;
using AMOS;
using AMOSLinear;
using BelneLia.Components.Utilities;
using AHResources;
using System.Runtime.InteropServices;

namespace BelneLia.Hydraulics.SSNetworkSolver
{

    /// <summary>
    /// One term of an equation: a coefficient applied to the variable at a zero-based position in
    /// the set's variable array.
    /// </summary>
    internal class CLinearEquationCoefficient
    {

        private int mVarIndex;
        private double mValue;

        internal CLinearEquationCoefficient()
        {
            try
            {
                // A negative value that the VarIndex setter would reject, so it marks a term whose
                // variable has not been assigned.
                mVarIndex = -32767;
                mValue = 0.0;
            }
            catch (Exception Exc)
            {
                throw new Exception ("CLinearEquationCoefficient Constructor Failure", Exc);
            }
        }

        internal Int32 VarIndex
        {
            get
            {
                try
                {
                    return mVarIndex;
                }
                catch (Exception Exc)
                {
                    throw Exc;
                }
            }
            set
            {
                try
                {
                    // Only negatives are rejected here. Solve also indexes its variable flags with
                    // this value, so it must be less than the set's variable count.
                    if (value < 0)
                    { throw new Exception(Resources.InvalidVarIdx); }
                    mVarIndex = value;
                }
                catch (Exception Exc)
                {
                    throw Exc;
                }
            }
        }

        internal Double Value
        {
            get
            {
                try
                {
                    return mValue;
                }
                catch (Exception Exc)
                {
                    throw Exc;
                }
            }
            set
            {
                try
                {
                    mValue = value;
                }
                catch (Exception Exc)
                {
                    throw Exc;
                }
            }
        }

    }

    /// <summary>
    /// One row of the system. Coeffs is an untyped list, and Solve and DumpToFile cast each item to
    /// CLinearEquationCoefficient.
    /// </summary>
    internal class CLinearEquation
    {

        private ArrayList mCoeffs;
        private string mDescription;
        private double mRHS;

        internal CLinearEquation(string Desc)
        {
            try
            {
                mDescription = Desc;
                mCoeffs = new ArrayList();
                mRHS = 0.0;
            }
            catch (Exception Exc)
            {
                throw new Exception ("CLinearEquation Constructor Failure", Exc);
            }
        }

        /// <summary>
        /// There is no setter, so terms are added by changing the returned list in place.
        /// </summary>
        internal ArrayList Coeffs
        {
            get
            {
                try
                {
                    return mCoeffs;
                }
                catch (Exception Exc)
                {
                    throw Exc;
                }
            }
        }

        internal string Description
        {
            get
            {
                try
                {
                    return mDescription;
                }
                catch (Exception Exc)
                {
                    throw Exc;
                }
            }
            set
            {
                try
                {
                    mDescription = value;
                }
                catch (Exception Exc)
                {
                    throw Exc;
                }
            }
        }

        internal double RHS
        {
            get
            {
                try
                {
                    return mRHS;
                }
                catch (Exception Exc)
                {
                    throw Exc;
                }
            }
            set
            {
                try
                {
                    mRHS = value;
                }
                catch (Exception Exc)
                {
                    throw Exc;
                }
            }
        }

    }


    /// <summary>
    /// Owns the equations, the target variables and the solver instance. As an IServiceProvider it
    /// exposes its message log.
    /// </summary>
    internal class CLinearEquationSet : IServiceProvider, IDisposable
    {

        private BuildCallBackType mCallBack;
        private string mDescription;
        private ArrayList mEquations;
        /// <summary>
        /// When true, Solve stores the reciprocal of each solution entry instead of the entry
        /// itself.
        /// </summary>
        private Boolean mInverse;
        private IMessageLog mLog;
        /// <summary>
        /// The same solver object is also held as ma48Table for parameter setting.
        /// </summary>
        private LinearSolver ma48;
        private IAMOSParameterTable ma48Table;
        private CEstimateVariable[] mVariables;
        protected bool mDisposed = false;
        private AMOSMessagesHandler mAMOSlog;


        /// <summary>
        /// Vars must not be null. A null Log is replaced with a MessageLogSink, so Log and
        /// GetService always have a log to return. Any failure during construction, including
        /// loading the solver, is wrapped in a constructor failure exception.
        /// </summary>
        internal CLinearEquationSet(string Desc, CEstimateVariable[] Vars, IMessageLog Log)
        {
            try
            {
                if (Vars == null)
                {
                    throw new Exception(Resources.NullVectorVars);
                }
                mDescription = Desc;
                mEquations = new ArrayList();
                mInverse = false;
                mVariables = Vars;

                if (Log == null)
                {
                    mLog = new MessageLogSink();
                }
                else
                { mLog = Log; }

                mAMOSlog = new AMOSMessagesHandler();
                //Only need regular solver here:
                ma48 = new LinearSolver("aos_ma48.dll", mAMOSlog);
                ma48Table = ma48;


            }
            catch (Exception Exc)
            {
                throw new Exception ("CLinearEquationSet Constructor Failure", Exc);
            }
        }

        /// <summary>
        /// The finalizer passes false, so the solver is not disposed on this path and only the
        /// disposed flag is set.
        /// </summary>
        ~CLinearEquationSet()
        {
            Dispose(false);
        }

        /// <summary>
        /// mDisposed is set on every call, so a second call does nothing. The solver is disposed
        /// only when Disposing is true.
        /// </summary>
        protected virtual void Dispose(bool Disposing)
        {
            if (!mDisposed)
            {
                if (Disposing)
                {
                    // dispose of managed resources here:
                    if (ma48 != null)
                    {
                            ((IDisposable)ma48)?.Dispose();	
                    }                    }
            }
            mDisposed = true;

        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// If no callback was assigned, invoking the null delegate throws a NullReferenceException,
        /// which is wrapped like any other failure.
        /// </summary>
        internal void Build()
        {
            try
            {
                this.mCallBack(this);
            }
            catch (Exception Exc)
            {
                throw new Exception("CLinearEquationSet Build Failure", Exc);
            }
        }

        /// <summary>
        /// Style false writes a readable listing with zero-based variable indexes. Style true
        /// writes a header of equation count and term count, then one "row column value" line per
        /// term with both numbers one-based. Zero coefficients are included, unlike in Solve. For
        /// example, the first equation holding VarIndex 2 with 1.5 gives the line "1 3 1.5".
        /// CreateText overwrites any existing file.
        /// </summary>
        internal void DumpToFile(String FileName, Boolean Style)
        {
            StreamWriter ow = null;
            try
            {
                FileInfo fl = new FileInfo(FileName);
                ow = fl.CreateText();
                if (Style == false)
                {
                    ow.WriteLine(this.Equations.Count.ToString() + " Equations");
                    ow.WriteLine(this.mDescription);
                    for (int i = 0; i < this.mEquations.Count; i++)
                    {
                        ow.WriteLine("Equation " + (i + 1).ToString());
                        ow.WriteLine(((CLinearEquation)this.mEquations[i]).Description);
                        for (int j = 0; j < ((CLinearEquation)this.mEquations[i]).Coeffs.Count; j++)
                        {
                            ow.WriteLine("Variable = " + ((CLinearEquationCoefficient)((CLinearEquation)this.mEquations[i]).Coeffs[j]).VarIndex.ToString() +
                                " Coeff = " + ((CLinearEquationCoefficient) ((CLinearEquation) this.mEquations[i]).Coeffs[j]).Value.ToString());
                        }
                        ow.WriteLine("RHS = " + ((CLinearEquation)this.mEquations[i]).RHS.ToString());
                    }
                }
                else
                {
                    // k ends as the total number of terms in all equations, zeros included, for
                    // the header line.
                    int k = 0;
                    for (int i = 0; i < this.mEquations.Count; i++)
                    {
                        for (int j = 0; j < ((CLinearEquation)this.mEquations[i]).Coeffs.Count; j++)
                        {
                            k++;
                        }
                    }
                    ow.WriteLine(this.Equations.Count.ToString() + " " + k.ToString());
                    for (int i = 0; i < this.mEquations.Count; i++)
                    {
                        for (int j = 0; j < ((CLinearEquation)this.mEquations[i]).Coeffs.Count; j++)
                        {
                            ow.WriteLine((i + 1).ToString() + " " + (((CLinearEquationCoefficient)((CLinearEquation)this.mEquations[i]).Coeffs[j]).VarIndex + 1).ToString() +
                                " " + ((CLinearEquationCoefficient)((CLinearEquation)this.mEquations[i]).Coeffs[j]).Value.ToString());
                        }
                    }
                }
            }
            catch (Exception Exc)
            {
                throw Exc;
            }
            finally
            {
                // The writer is closed even when writing throws.
                ow?.Close();
            }
        }

        /// <summary>
        /// Only a request for IMessageLog gets an object. Every other type gets null. A null
        /// serviceType throws, and the exception is wrapped.
        /// </summary>
        public object GetService(Type serviceType)
        {

            try
            {
                if (serviceType.Equals(typeof(IMessageLog)))
                    return this.mLog;
                else
                    return null;

            }

            catch (System.Exception e)
            {

                throw new System.Exception(String.Format(Resources.MethodFailed, "GetService"), e);
            }
        }

        /// <summary>
        /// Builds a coordinate-form matrix in two passes: the first counts the nonzero coefficients
        /// to size the arrays, and the second fills them. It then calls SetPattern, SetMatrixVals,
        /// SetRHS and GetSolution in that order, throwing if any call does not return AMOS_OK.
        /// Example: x0+2·x1=3 and x1=1 give rows [1,1,2], cols [1,2,2] and vals [1,2,1] with
        /// right-hand side [3,1].
        /// </summary>
        internal void Solve()
        {

            CLinearEquationCoefficient coeff = null;
            CLinearEquation eq = null;
            int[] rows = null;
            int[] cols = null;
            int numentries = -32767;
            int numvars = -32767;
            int numrows = -32767;
            int numnzeros = -32767;
            double[] Ab = null;
            double[] x = null;
            CEstimateVariable v = null;
            Boolean[] FoundVar = null;

            double[] vals = null;


            try
            {
                //Turn on matrix scaling in the ma48 linear solver.
                this.ma48Table.SetParameter("ScaleMatrix", 1);

                // For a zero-based array, GetUpperBound(0)+1 equals its length, so there is one
                // flag per variable.
                FoundVar = new Boolean[this.mVariables.GetUpperBound(0) + 1];

                numnzeros = 0;
                numrows = this.mEquations.Count;
                for (var i = 0; i < numrows; i++)
                {
                    eq = (CLinearEquation)this.mEquations[i];
                    numvars = eq.Coeffs.Count;
                    for (var j = 0; j < numvars; j++)
                    {
                        coeff = (CLinearEquationCoefficient)eq.Coeffs[j];
                        // Both passes must use this same zero test, or the second pass would write
                        // past or short of the arrays sized from this count.
                        if (coeff.Value != 0.0)
                        {
                            numnzeros++;
                        }
                    }
                }
                rows = new int[numnzeros];
                cols = new int[numnzeros];
                vals = new double[numnzeros];

                // Reset so the counter serves as the write position in the second pass.
                numnzeros = 0;
                numrows = this.mEquations.Count;
                for (var i = 0; i < numrows; i++)
                {
                    eq = (CLinearEquation)this.mEquations[i];
                    numvars = eq.Coeffs.Count;
                    for (var j = 0; j < numvars; j++)
                    {
                        coeff = (CLinearEquationCoefficient)eq.Coeffs[j];
                        if (coeff.Value != 0.0)
                        {
                            // Row and column numbers are passed one-based.
                            rows[numnzeros] = i + 1;
                            cols[numnzeros] = coeff.VarIndex + 1;
                            vals[numnzeros] = coeff.Value;
                            // Records that this variable occurs in the matrix. Only flagged
                            // variables receive a value afterwards.
                            FoundVar[coeff.VarIndex] = true;
                            numnzeros++;
                        }
                    }
                }

                // This is the row count, the number of equations. The column count below is the
                // variable count, and the two need not be equal.
                numentries = this.mEquations.Count;
                numvars = this.mVariables.GetUpperBound(0) + 1;
                if (this.ma48.SetPattern(numentries, numvars, numnzeros, rows, cols) != AMOS.AMOSretcode.AMOS_OK)
                { throw new Exception(string.Format(Resources.MethodFailed, "SetPattern")); }
                if (this.ma48.SetMatrixVals(vals) != AMOS.AMOSretcode.AMOS_OK)
                { throw new Exception(string.Format(Resources.MethodFailed, "SetMatrixVals")); }

                // One right-hand side per equation, in the same order as the matrix rows.
                Ab = new double[numentries];
                numrows = numentries;
                for (var i = 0; i < numrows; ++i)
                {
                    eq = (CLinearEquation)this.mEquations[i];
                    Ab[i] = eq.RHS;
                }
                if (this.ma48.SetRHS(Ab) != AMOS.AMOSretcode.AMOS_OK)
                { throw new Exception(string.Format(Resources.MethodFailed, "SetRHS")); }

                // Sized to the variable count, and filled by GetSolution.
                x = new double[numvars];

                if (this.ma48.GetSolution(x) != AMOS.AMOSretcode.AMOS_OK)
                {throw new Exception(string.Format(Resources.MethodFailed, "GetSolution"));}

                //   Values
                numrows = this.mVariables.GetUpperBound(0) + 1;
                for (var i = 0; i < numrows; i++)
                {
                    v = this.mVariables[i];
                    // A variable with no nonzero coefficient in any equation keeps its previous
                    // Value.
                    if (FoundVar[i])
                    {
                        if (!this.mInverse)
                        { v.Value = x[i]; }
                        else
                        {
                            // In inverse mode a zero entry has no reciprocal and is reported as a
                            // bad solution. For example, 0.25 is stored as 4.
                            if (x[i] == 0)
                            { throw new Exception(Resources.BadSolution); }
                            else
                            { v.Value = 1 / x[i]; }
                        }
                    }
                }
            }
            catch (Exception Exc)
            {
                // Every failure above, including solver return codes, reaches the caller as a
                // solve failure with the cause as its inner exception.
                throw new Exception("CLinearEquationSet Solve Failure", Exc);
            }
        }

        /// <summary>
        /// The delegate that Build invokes with this set.
        /// </summary>
        internal BuildCallBackType BuildCallback
        {
            get
            {
                try
                {
                    return mCallBack;
                }
                catch (Exception Exc)
                {
                    throw Exc;
                }
            }
            set
            {
                try
                {
                    mCallBack = value;
                }
                catch (Exception Exc)
                {
                    throw Exc;
                }
            }
        }

        /// <summary>
        /// There is no setter. Equations are added by changing the returned list, which Solve and
        /// DumpToFile read.
        /// </summary>
        internal ArrayList Equations
        {
            get
            {
                try
                {
                    return mEquations;
                }
                catch (Exception Exc)
                {
                    throw Exc;
                }
            }
        }

        /// <summary>
        /// Affects only how Solve copies the solution into the variables.
        /// </summary>
        internal Boolean Inverse
        {
            get
            {
                try
                {
                    return mInverse;
                }
                catch (Exception Exc)
                {
                    throw Exc;
                }
            }
            set
            {
                try
                {
                    mInverse = value;
                }
                catch (Exception Exc)
                {
                    throw Exc;
                }
            }
        }

        public IMessageLog Log
        {
            get
            {
                try
                {
                    return mLog;
                }
                catch (Exception Exc)
                {
                    throw Exc;
                }
            }
        }

        internal CEstimateVariable[] Variables
        {
            get
            {
                try
                {
                    return mVariables;
                }
                catch (Exception Exc)
                {
                    throw Exc;
                }
            }
        }

    }

    /// <summary>
    /// Despite its name, it writes to System.Diagnostics.Trace. Counts are kept in a seven-slot
    /// array indexed by the numeric value of MessageLogType, so every type passed in must map to 0
    /// through 6.
    /// </summary>
    [ComVisible(false)]
    public class ConsoleMessageLog : IMessageLog
    {

        private int[] mCounts;
        private int mLevel;

        public ConsoleMessageLog()
        {

            try
            {
                // Clear zeroes both the counts and the nesting level.
                mCounts = new int[7];
                Clear();
            }
            catch (Exception ex)
            {

                throw ex;
            }

        }

        /// <summary>
        /// Counts the message, adjusts the level for Begin or End types, writes a type prefix,
        /// writes three spaces per level, then writes the text. A Begin message is written after
        /// the level rises, so it is already indented one step. Example: a warning at level 1 is
        /// written as "(W) " plus three spaces plus the text.
        /// </summary>
        public void Add(MessageLogType mType, string Message)
        {
            try
            {
                this.mCounts[(int)mType]++;
                switch (mType)
                {
                    case MessageLogType.mltBegin:
                        {
                            mLevel++;
                            break;
                        }
                    case MessageLogType.mltEnd:
                        {
                            mLevel--;
                            break;
                        }
                    case MessageLogType.mltWarning:
                        {
                            System.Diagnostics.Trace.Write("(W) ");
                            break;
                        }
                    case MessageLogType.mltError:
                        {
                            System.Diagnostics.Trace.Write("(E) ");
                            break;
                        }
                    case MessageLogType.mltFatal:
                        {
                            // Unlike the other prefixes, this one has no trailing space.
                            System.Diagnostics.Trace.Write("(F)");
                            break;
                        }
                    case MessageLogType.mltCheckpoint:
                        {
                            System.Diagnostics.Trace.Write("   ");
                            break;
                        }
                    default:
                        break;
                }
                // When the level is zero or negative, no indentation is written.
                for (int i = 0; i < this.mLevel; i++)
                {
                    System.Diagnostics.Trace.Write("   ");
                }
                System.Diagnostics.Trace.WriteLine(Message);

            }
            catch (Exception ex)
            {

                throw ex;
            }
        }

        /// <summary>
        /// Counts and writes the message as an mltBegin entry, which also raises the indent level.
        /// </summary>
        public void Begin(string Message)
        {
            try
            {
                Add(MessageLogType.mltBegin, Message);
            }
            catch (Exception ex)
            {

                throw ex;
            }

        }

        public void Clear()
        {
            try
            {
                mLevel = 0;
                for (int i = 0; i < 7; i++)
                {
                    mCounts[i] = 0;
                }
            }
            catch (Exception ex)
            {

                throw ex;
            }
        }

        /// <summary>
        /// Lowers the level without counting or writing a message, unlike Add with mltEnd, which
        /// does both.
        /// </summary>
        public void End()
        {
            try
            {
                mLevel--;
            }
            catch (Exception ex)
            {

                throw ex;
            }
        }

        /// <summary>
        /// Total over all seven message types.
        /// </summary>
        public int GetCount()
        {
            int rtn = 0;
            int i;

            try
            {
                for (i = 0; i < 7; i++)
                {
                    rtn += mCounts[i];
                }

                return rtn;
            }
            catch (Exception ex)
            {

                throw ex;
            }
        }

        /// <summary>
        /// The count for one type since the last Clear.
        /// </summary>
        public int GetCount(MessageLogType mType)
        {
            try
            {
                return mCounts[(int)mType];
            }
            catch (Exception ex)
            {

                throw ex;
            }
        }
    }
}
