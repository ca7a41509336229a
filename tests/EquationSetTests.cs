/*
 * Tests CNonLinearEquationSet on a linear system instead of a network, so that residuals and
 * Jacobian entries can be checked against exact values. Set wires in a solver only to choose the
 * nonlinear method, plus a callback that fills residuals and errors from the shared RealValue
 * variables. mCalls counts how often that callback runs.
 */
using System;
using BelneLia.Hydraulics.PropertyUtilities;
using BelneLia.Hydraulics.SSNetworkSolver;
using Xunit;

namespace SSNetworkSolver.Tests
{
    /// <summary>The outer equation set as the looped solve drives it: residuals of the tear flows, and their Jacobian.</summary>
    public class EquationSetTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so the count starts at zero in every test.
        /// </summary>
        private int mCalls;

        /// <summary>Residuals r_i = sum_j (i + j + 1) x_j - 1 of any number of variables and equations.</summary>
        private CNonLinearEquationSet Set(NonLinearSolverMethod method, RealValue[] x, int equations)
        {
            // The solver only carries the NonlinearSolver method; the set is given no network.
            var solver = new BelneLia.Hydraulics.SSNetworkSolver.SSNetworkSolver { NonlinearSolver = method };
            // The length of the second array sets the number of equations. The callback reads the
            // same RealValue objects passed here, so any values the set writes into them are seen.
            return new CNonLinearEquationSet("Test", x, new double[equations], (iter, error) => { }, new Random(1))
            {
                Solver = solver,
                CallBack = (injac, residuals, errors, rng) =>
                {
                    mCalls++;
                    for (int i = 0; i < residuals.Length; i++)
                    {
                        // The sum starts at -1 to give r_i = sum - 1. For example, with x = (0)
                        // the residual is -1. Errors repeat the residuals.
                        residuals[i] = -1.0;
                        for (int j = 0; j < x.Length; j++)
                        {
                            residuals[i] += (i + j + 1) * x[j].Value;
                        }
                        errors[i] = residuals[i];
                    }
                }
            };
        }

        [Fact]
        public void VariablesAtZeroAreEvaluatedAndDifferentiated()
        {
            var x = new[] { new RealValue(0.0) };
            var set = Set(NonLinearSolverMethod.NewtonLineSearch, x, 1);
            var residuals = new double[1];
            // With the single residual at -1, the returned 0.5 equals half its square, and exactly
            // one callback call is expected.
            Assert.Equal(0.5, set.EvaluateFunction(residuals, new double[1]), 12);
            Assert.Equal(1, mCalls);
            Assert.Equal(-1.0, residuals[0]);

            var jacobian = new double[1, 1];
            // The exact derivative of r_0 with respect to x_0 is 0 + 0 + 1 = 1 for any x, here
            // checked with x_0 at zero.
            Assert.True(set.GetJacobianMatrix(jacobian, true));
            Assert.Equal(1.0, jacobian[0, 0], 9);
        }

        [Theory]
        [InlineData(NonLinearSolverMethod.LevenbergMarquardt)]
        [InlineData(NonLinearSolverMethod.Newton)]
        public void RectangularJacobianComesInTheOrderOfItsStructure(NonLinearSolverMethod method)
        {
            var x = new[] { new RealValue(1.0), new RealValue(2.0), new RealValue(3.0) };
            var set = Set(method, x, 2);
            // Two equations by three variables give six Jacobian entries.
            int[] rows = new int[6], cols = new int[6], types = new int[6];
            double[] residuals = new double[2], values = new double[6];
            set.GetJacobianStruct(ref rows, ref cols, ref types);
            Assert.Equal(AMOS.AMOSretcode.Success, set.GetResidDeriv(null, ref residuals, ref values, 12));
            for (int k = 0; k < 6; k++)
            {
                // The expected value is rows + cols - 1, so the structure indices are one-based.
                // Entry (2, 3) means i = 1, j = 2, so the derivative is 1 + 2 + 1 = 4.
                Assert.Equal(rows[k] + cols[k] - 1, values[k], 6);
            }
        }
    }
}
