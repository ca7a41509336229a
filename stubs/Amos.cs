// Stand-in for the open-solver library (AMOS, AMOSLinear, AMOSNonLinear): a least-squares linear solver and
// Levenberg-Marquardt and damped Newton solvers for a non-linear equation set, on MathNet.Numerics.
using System;
using System.Collections;
using System.Collections.Generic;
using AMOS;
using MathNet.Numerics.LinearAlgebra;

namespace AMOS
{
    public enum AMOSretcode
    {
        Success = 0, AMOS_OK = 0,
        ZeroStep = 1,
        NotAvailable = 2,
        UnknownStatus = 3
    }

    public enum AMOSSolverDirective
    {
        RecheckInit,
        Continue
    }

    public enum AMOSProblemTypes
    {
        DelegateGradient
    }

    public interface IAMOSParameterTable
    {
        void SetParameter(string Name, object Value);
    }

    public interface IAMOSExtendedParameterTable
    {
        void GetInfo(string Name, out object Value);
    }

    public interface IAMOSMessagesHandler
    {
        void WriteToOutputDevice(string s);
        void FlushOutputDevice();
    }

    /// <summary>Parameters by name; a solver reads those it knows.</summary>
    public class ParameterTable : IAMOSParameterTable
    {
        private readonly Dictionary<string, object> mValues = new Dictionary<string, object>();

        public void SetParameter(string Name, object Value)
        {
            mValues[Name] = Value;
        }

        public double Get(string Name, double Default)
        {
            object value;
            return mValues.TryGetValue(Name, out value) ? Convert.ToDouble(value) : Default;
        }
    }
}

namespace AMOSLinear
{
    /// <summary>A sparse linear system, possibly rectangular with empty columns, solved in the least-squares, minimum-norm sense.</summary>
    public class LinearSolver : ParameterTable, IDisposable
    {
        private readonly IAMOSMessagesHandler mMessages;
        private int mRows, mCols;
        private int[] mRowIndices, mColIndices;
        private Matrix<double> mMatrix;
        private Vector<double> mRhs;

        public LinearSolver(string Library, IAMOSMessagesHandler Messages)
        {
            mMessages = Messages;
        }

        /// <summary>The shape and the 1-based row and column of each entry.</summary>
        public AMOSretcode SetPattern(int Rows, int Cols, int NonZeros, int[] RowIndices, int[] ColIndices)
        {
            mRows = Rows;
            mCols = Cols;
            mRowIndices = RowIndices;
            mColIndices = ColIndices;
            return AMOSretcode.Success;
        }

        public AMOSretcode SetMatrixVals(double[] Values)
        {
            mMatrix = Matrix<double>.Build.Dense(mRows, mCols);
            for (int k = 0; k < Values.Length; k++)
            {
                mMatrix[mRowIndices[k] - 1, mColIndices[k] - 1] += Values[k];
            }
            return AMOSretcode.Success;
        }

        public AMOSretcode SetRHS(double[] Rhs)
        {
            mRhs = Vector<double>.Build.DenseOfArray(Rhs);
            return AMOSretcode.Success;
        }

        public AMOSretcode GetSolution(double[] X)
        {
            Matrix<double> a = mMatrix.Clone();
            Vector<double> b = mRhs.Clone();
            if (Get("ScaleMatrix", 0) != 0)
            {
                // Scale each row to a largest coefficient of 1.
                for (int i = 0; i < mRows; i++)
                {
                    double scale = a.Row(i).AbsoluteMaximum();
                    if (scale > 0.0)
                    {
                        a.SetRow(i, a.Row(i) / scale);
                        b[i] /= scale;
                    }
                }
            }
            Vector<double> x = a.PseudoInverse() * b;
            for (int j = 0; j < mCols; j++)
            {
                if (double.IsNaN(x[j]) || double.IsInfinity(x[j]))
                {
                    mMessages?.WriteToOutputDevice("Linear solver: no finite solution");
                    return AMOSretcode.NotAvailable;
                }
                X[j] = x[j];
            }
            return AMOSretcode.Success;
        }

        public void Dispose()
        {
            mMatrix = null;
        }
    }
}

namespace AMOSNonLinear
{
    /// <summary>An equation set: residuals (and their Jacobian) of its variables.</summary>
    public interface IAMOSNonLinearAlgebraicESO
    {
        int GetNumVars();
        int GetNumEqns();
        int GetNumNonzeros();
        AMOSretcode SetVariables(ArrayList indices, ref double[] var_values);
        AMOSretcode GetVariables(ArrayList indices, ref double[] var_values_CA);
        /// <summary>task 2: residuals; task 4|8: Jacobian values in the order of GetJacobianStruct.</summary>
        AMOSretcode GetResidDeriv(ArrayList indices, ref double[] residuals_CA, ref double[] jac_values_CA, int task);
        AMOSretcode GetJacobianStruct(ref int[] irows, ref int[] icols, ref int[] etype);
    }

    public interface IAMOSNonLinearEquationSolver
    {
        /// <summary>Success when converged, ZeroStep while more steps are needed, another code when it gives up.</summary>
        AMOSretcode SolveStep(AMOSSolverDirective directive, out int info);
    }

    public interface IAMOSNonLinearEquationSolverFactory
    {
        AMOSretcode CreateSolver(IAMOSNonLinearAlgebraicESO eso, IAMOSMessagesHandler messages, out IAMOSNonLinearEquationSolver solver);
    }

    /// <summary>"aos_sparselm.dll" gives Levenberg-Marquardt, "aos_sparse.dll" damped Newton.</summary>
    public class NonLinearSolverFactory : ParameterTable, IAMOSNonLinearEquationSolverFactory
    {
        private readonly string mLibrary;

        public NonLinearSolverFactory(string Library)
        {
            mLibrary = Library;
        }

        public AMOSretcode CreateSolver(IAMOSNonLinearAlgebraicESO eso, IAMOSMessagesHandler messages, out IAMOSNonLinearEquationSolver solver)
        {
            if (mLibrary == "aos_sparselm.dll")
            {
                solver = new LevenbergMarquardtSolver(eso, messages, this);
            }
            else if (mLibrary == "aos_sparse.dll")
            {
                solver = new NewtonSolver(eso, messages, this);
            }
            else
            {
                solver = null;
                return AMOSretcode.NotAvailable;
            }
            return AMOSretcode.Success;
        }
    }

    /// <summary>What both solvers share: the variables, the residuals and the Jacobian of the equation set.</summary>
    public abstract class NonLinearSolver : IAMOSNonLinearEquationSolver, IAMOSExtendedParameterTable
    {
        protected const int IterationCap = 200;
        protected readonly IAMOSNonLinearAlgebraicESO mEso;
        protected readonly IAMOSMessagesHandler mMessages;
        protected readonly ParameterTable mParameters;
        protected double[] mX;
        protected double[] mResiduals;
        protected int mIterations;
        private bool mInJacobian;

        protected NonLinearSolver(IAMOSNonLinearAlgebraicESO eso, IAMOSMessagesHandler messages, ParameterTable parameters)
        {
            mEso = eso;
            mMessages = messages;
            mParameters = parameters;
            mX = new double[eso.GetNumVars()];
            mResiduals = new double[eso.GetNumEqns()];
        }

        public void GetInfo(string Name, out object Value)
        {
            Value = Name == "InJacobian" && mInJacobian ? (object)true : null;
        }

        /// <summary>RecheckInit: the residuals at the current variables; Continue: one iteration.</summary>
        public AMOSretcode SolveStep(AMOSSolverDirective directive, out int info)
        {
            info = mIterations;
            if (directive == AMOSSolverDirective.RecheckInit)
            {
                mEso.GetVariables(null, ref mX);
                mResiduals = Residuals(mX, false);
                return Converged(mResiduals) ? AMOSretcode.Success : AMOSretcode.ZeroStep;
            }
            if (++mIterations > IterationCap)
            {
                mMessages?.WriteToOutputDevice(GetType().Name + ": iteration limit reached");
                return AMOSretcode.NotAvailable;
            }
            return Iterate();
        }

        protected abstract bool Converged(double[] r);

        protected abstract AMOSretcode Iterate();

        /// <summary>Sets the variables and returns the residuals there.</summary>
        protected double[] Residuals(double[] x, bool inJacobian)
        {
            double[] xs = (double[])x.Clone();
            double[] r = new double[mResiduals.Length];
            double[] jac = null;
            mEso.SetVariables(null, ref xs);
            mInJacobian = inJacobian;
            try
            {
                mEso.GetResidDeriv(null, ref r, ref jac, 2);
            }
            finally
            {
                mInJacobian = false;
            }
            return r;
        }

        /// <summary>The Jacobian the equation set gives (task 4|8).</summary>
        protected Matrix<double> JacobianFromEso()
        {
            int nnz = mEso.GetNumNonzeros();
            int[] rows = new int[nnz], cols = new int[nnz], types = new int[nnz];
            double[] r = new double[mResiduals.Length], values = new double[nnz];
            mEso.GetJacobianStruct(ref rows, ref cols, ref types);
            mEso.GetResidDeriv(null, ref r, ref values, 12);
            Matrix<double> j = Matrix<double>.Build.Dense(mResiduals.Length, mX.Length);
            for (int k = 0; k < nnz; k++)
            {
                j[rows[k] - 1, cols[k] - 1] = values[k];
            }
            return j;
        }

        /// <summary>A finite-difference Jacobian, each variable perturbed by a step between Hmin and Hmax.</summary>
        protected Matrix<double> JacobianByPerturbation(double hmin, double hmax)
        {
            Matrix<double> j = Matrix<double>.Build.Dense(mResiduals.Length, mX.Length);
            for (int c = 0; c < mX.Length; c++)
            {
                double h = Math.Min(hmax, Math.Max(hmin, 1e-3 * Math.Abs(mX[c])));
                double[] x = (double[])mX.Clone();
                x[c] += h;
                double[] r = Residuals(x, true);
                for (int i = 0; i < r.Length; i++)
                {
                    j[i, c] = (r[i] - mResiduals[i]) / h;
                }
            }
            return j;
        }

        protected static double SumOfSquares(double[] r)
        {
            double sum = 0.0;
            foreach (double value in r)
            {
                sum += value * value;
            }
            return sum;
        }
    }

    /// <summary>Levenberg-Marquardt on the sum of squares of the residuals; Hmax > 0: own finite-difference Jacobian.</summary>
    public class LevenbergMarquardtSolver : NonLinearSolver
    {
        private double mLambda = 1e-3;

        public LevenbergMarquardtSolver(IAMOSNonLinearAlgebraicESO eso, IAMOSMessagesHandler messages, ParameterTable parameters)
            : base(eso, messages, parameters)
        {
        }

        protected override bool Converged(double[] r)
        {
            return SumOfSquares(r) <= mParameters.Get("Acc", 0.0);
        }

        protected override AMOSretcode Iterate()
        {
            double hmax = mParameters.Get("Hmax", 0.0);
            Matrix<double> jac = hmax > 0.0 ? JacobianByPerturbation(mParameters.Get("Hmin", 1e-6), hmax) : JacobianFromEso();
            Matrix<double> jtj = jac.TransposeThisAndMultiply(jac);
            Vector<double> gradient = jac.TransposeThisAndMultiply(Vector<double>.Build.DenseOfArray(mResiduals));
            double ss = SumOfSquares(mResiduals);
            for (int attempt = 0; attempt < 30; attempt++)
            {
                Matrix<double> a = jtj.Clone();
                for (int i = 0; i < mX.Length; i++)
                {
                    a[i, i] += mLambda * (jtj[i, i] + 1e-12);
                }
                Vector<double> step = a.PseudoInverse() * (-gradient);
                double[] x = (double[])mX.Clone();
                for (int i = 0; i < x.Length; i++)
                {
                    x[i] += step[i];
                }
                double[] r = Residuals(x, false);
                if (SumOfSquares(r) < ss)
                {
                    mX = x;
                    mResiduals = r;
                    mLambda = Math.Max(mLambda / 10.0, 1e-12);
                    return Converged(r) ? AMOSretcode.Success : AMOSretcode.ZeroStep;
                }
                mLambda *= 10.0;
            }
            // No step lowers the sum of squares: this is the minimum, to the solver's precision.
            mResiduals = Residuals(mX, false);
            return AMOSretcode.Success;
        }
    }

    /// <summary>
    /// Damped Newton on the Jacobian the equation set gives: converged when the largest residual is within ResTol or the
    /// step within RelTol; the first CreepIter steps are scaled by CreepSize.
    /// </summary>
    public class NewtonSolver : NonLinearSolver
    {
        public NewtonSolver(IAMOSNonLinearAlgebraicESO eso, IAMOSMessagesHandler messages, ParameterTable parameters)
            : base(eso, messages, parameters)
        {
        }

        protected override AMOSretcode Iterate()
        {
            Vector<double> step = JacobianFromEso().PseudoInverse() * Vector<double>.Build.DenseOfArray(mResiduals).Negate();
            if (mIterations <= mParameters.Get("CreepIter", 0))
            {
                step *= mParameters.Get("CreepSize", 1.0);
            }
            // Halve the step until the sum of squares falls.
            double ss = SumOfSquares(mResiduals);
            double[] x = null, r = null;
            for (int halving = 0; halving < 20; halving++, step /= 2.0)
            {
                x = (double[])mX.Clone();
                for (int i = 0; i < x.Length; i++)
                {
                    x[i] += step[i];
                }
                r = Residuals(x, false);
                if (SumOfSquares(r) < ss)
                {
                    break;
                }
            }
            double relativeStep = 0.0;
            for (int i = 0; i < x.Length; i++)
            {
                relativeStep = Math.Max(relativeStep, Math.Abs(x[i] - mX[i]) / Math.Max(Math.Abs(mX[i]), 1.0));
            }
            mX = x;
            mResiduals = r;
            return Converged(r) || relativeStep <= mParameters.Get("RelTol", 0.0) ? AMOSretcode.Success : AMOSretcode.ZeroStep;
        }

        protected override bool Converged(double[] r)
        {
            double largest = 0.0;
            foreach (double value in r)
            {
                largest = Math.Max(largest, Math.Abs(value));
            }
            return largest <= mParameters.Get("ResTol", 0.0);
        }
    }
}
