using System;
using System.Linq;
using System.Runtime.InteropServices;
using BelneLia.Hydraulics.Framework;

namespace BelneLia.Hydraulics.SSNetworkSolver
{
    /// <summary>
    /// Specifies whether kinetic energy will be checked and used.  
    /// </summary>
    public enum KineticEnergyMethod
    {
        /// <summary>
        /// Program will check all unit operations for kinetic energy capability and use it as necessary
        /// </summary>
        IncludeAll,
        /// <summary>
        /// Program will check all unit operations except separators for kinetic energy capability and use it as necessary
        /// </summary>
        IncludeAllNotSeparators,
        /// <summary>
        /// Program will not check any unit operation for kinetic energy
        /// </summary>
        DoNotInclude
    }

    /// <summary>
    /// Specifies the method used to solve the network
    /// </summary>
    public enum NonLinearSolverMethod
    {
        /// <summary>
        /// Use default solver, which is currently a Newton line search method
        /// </summary>
        NewtonLineSearch,
        /// <summary>
        /// Use newton solver
        /// </summary>
        Newton,
        /// <summary>
        /// Use newton hybrid solver
        /// </summary>
        NewtonHybrid, 
        /// <summary>
        /// Use fast newton solver
        /// </summary>
        FastNewton,
        /// <summary>
        /// Uses levenburg marquardt solver
        /// </summary>
        LevenbergMarquardt,
        /// <summary>
        /// Uses levenburg marquardt solver with sparse matrix support
        /// </summary>
        LevenbergMarquardt_CPR
    }

    /// <summary>
    /// Interface to Steady State Solver, implements ISolver
    /// </summary>
    [Guid("F29CE707-AE1A-4C33-ADFA-AC1F3E9E34AC")]
    public interface ISSNetworkSolver : ISolverSS
    {
        /// <summary>
        /// Sets or gets if the solver can adjust the tolerances based on its convergence characteristics.  If set to TRUE the solver will adjust the step size based on its convergence characteristics.  This can help the program solve system that fail to converge even with very small initial step sizes.  If the solver adjusts the step size, the step size used for each equation is displayed in the convergence log.
        /// </summary>
        /// <returns>The current state of the AdjustTol property.</returns>
        bool AdjustTol { get; set; }

        /// <summary>
        /// Retrieves the number of function calls used in a solve
        /// </summary>
        /// <returns>The number of function calls</returns>
        int FunctionCallCount { get; }

        /// <summary>
        /// Gets or sets the damping factor used on the inner iterative loop.  The solver will automatically decrease the damping based upon pressure residual function evaluations, so this will become more necessary on networks that take a high number of inner iterations.
        /// </summary>
        /// <returns>The current state of the inner damping parameter</returns>
        double InnerDamper { get; set; }

        /// <summary>
        /// Sets or gets the call back function that is invoked when a error occurs in the inner iteration loop
        /// </summary>
        InfoCallBackType InnerErrorCallBack { get; set; }

        /// <summary>
        /// Sets or gets the call back function that is invoked just before each iteration begins
        /// </summary>
        InfoCallBackType InnerIterationCallBack { get; set; }

        /// <summary>
        /// Sets or gets the value of the inner iteration maximum limit
        /// </summary>
        int InnerIterMax { get; set; }

        /// <summary>
        /// Retrieves current value of the last error from the inner iterative loop
        /// </summary>
        /// <remarks>Use this method to properly retrieve this value during a call back activated by the ErrorCallBack methods</remarks>
        double InnerLastError { get; }

        /// <summary>
        /// Retrieves the current value of the last iteration of the inner iterative loop
        /// </summary>
        /// <remarks>Use this method to properly retrieve this value during a call back activated by the ErrorCallBack methods</remarks>
        int InnerLastIter { get; }

        /// <summary>
        /// Sets or gets the inner loop error tolerance
        /// </summary>
        /// <returns>The current value of the inner loop tolerance</returns>
        double InnerTol { get; set; }
		
		/// <summary>
        /// Sets or gets the inner loop energy error tolerance
        /// </summary>
        /// <returns>The current value of the inner loop energy tolerance</returns>
        double InnerDutyTol { get; set; }

        /// <summary>
        /// Sets or gets the call back function that is invoked at each unit operation
        /// </summary>
        InfoCallBackType InnerUnitOpCallBack { get; set; }

        /// <summary>
        /// Gets or sets the maximum allowable Jacobian step size.  The solver adjusts its Jacobian step size based on past performance.  This setting, along with <see cref="JacobianMinStep">JacobianMinStep</see> sets the boundaries of the Jacobian step sizes for each equation (variable).  The slowest converging equation will have a step of JacobianMaxStep.
        /// </summary>
        double JacobianMaxStep { get; set; }

        /// <summary>
        /// Sets or gets the minimum allowable Jacobian step size.  The solver adjusts its Jacobian step size based on past performance.  This setting, along with JacobianMaxStep, sets the boundaries of the Jacobian step sizes for each equation (variable).  The fastest converging equation will have a step of JacobianMinStep.
        /// </summary>
        double JacobianMinStep { get; set; }

        /// <summary>
        /// Notifies the solver to stop at the next convenient spot.  The solver will still be in an un-converged state, and this is intended to be used when running dynamically.
        /// </summary>
        void NotifyAbort();

        /// <summary>
        /// Retrieves the Notify Abort Status of the solver
        /// </summary>
        /// <returns>The current state of NotifyAbort</returns>
        bool NotifyAbortStatus { get; }

        /// <summary>
        /// Sets or gets the call back function that is invoked when an error occurs in the outer iteration loop
        /// </summary>
        InfoCallBackType OuterErrorCallBack { get; set; }

        /// <summary>
        /// Sets or gets the call back function that is invoked just before each iteration begins for the outer loop
        /// </summary>
        InfoCallBackType OuterIterationCallBack { get; set; }

        /// <summary>
        /// Sets or gets the maximum value for the outer iterative loop
        /// </summary>
        /// <returns>The current outer loop iteration limit</returns>
        int OuterIterMax { get; set; }

        /// <summary>
        /// Retrieves the value of the last iteration of the outer iterative loop
        /// </summary>
        /// <remarks>Use this method to properly retrieve this value during a call back activated by the ErrorCallBack methods</remarks>
        int OuterLastIter { get; }

        /// <summary>
        /// Sets or gets the outer loop pressure error tolerance
        /// </summary>
        /// <returns>The current outer loop pressure error tolerance</returns>
        double OuterPressureTolerance { get; set; }

        /// <summary>
        /// Sets or gets the outer loop mass flow error tolerance
        /// </summary>
        /// <returns>The current outer loop mass flow error tolerance</returns>
        double OuterMassTolerance { get; set; }

        /// <summary>
        /// Gets or sets the damping factor used on the outer iterative loop.  The default is 1.0.
        /// </summary>
        /// <returns>The current state of the outer damping parameter</returns>
        double OuterDamper { get; set; }

        /// <summary>
        /// Gets or sets the print level of the SSSolver.  A level of 100 is the most verbose and turns on all error and iteration reporting in the SSSolver
        /// </summary>
        int PrintLevel { get; set; }

        /// <summary>
        /// Gets or sets whether the solver throws an exception if it reaches its iteration limit.  If false, the solver does not throw, but Solve will return SolverErrors.SVS_MaximumIterations for the result.
        /// </summary>
        bool ThrowOnError { get; set; }

        /// <summary>
        /// Sets or gets the number of iterations where the network solver will track the kinetic energy as it affects inter operation pressure drop.  The default value is 1.
        /// </summary>
        int DelayKEIterations { get; set; }

        /// <summary>
        /// Whether the program will track the outer iterations effect on inner loop pressure drop when using kinetic energy.  The default value is False which activates the tracking procedure.
        /// </summary>
        bool PreserveDPOnIteration { get; set; }

        /// <summary>
        /// If true, prevents unit operations from altering their behavior on successive iterations.  This is typically used for debugging.
        /// </summary>
        bool IterateUnitOpsOnIncreasingError { get; set; }

        /// <summary>
        /// Specify whether the program treats the stagnation enthalpy as the enthalpy at the first iteration of the inner loop, or as an input into the solver.  The default value is true which treats stagnation enthalpy as input.
        /// </summary>
        bool SpecifyEnthalpyAsStagnation { get; set; }
    }

    /// <summary>
    /// Retrieves the status of the SSSolver after it has performed a solve activity
    /// </summary>
    public interface ISteadyStateSolverStatus:ISolverStatus
    {
        /// <summary>
        /// The number of inner loop iterations per the last outer loop solve
        /// </summary>
        int InnerLoopIteration { get;}

        /// <summary>
        /// The inner loop pressure error
        /// </summary>
        double InnerLoopPressureError { get;}
        /// <summary>
        /// The inner loop energy error
        /// </summary>
        double InnerLoopEnergyError { get;}

        /// <summary>
        /// The unit operation with highest pressure error
        /// </summary>
        string MaxInnerErrorUnitOp { get;}

        /// <summary>
        /// The number of outer loop iterations
        /// </summary>
        int OuterLoopIteration { get;}

        /// <summary>
        /// The outer loop solving error, either pressure error or mass error
        /// </summary>
        double OuterLoopError { get;}

        /// <summary>
        /// The name of the last unit operation solved
        /// </summary>
        string CurrentUnitOp{ get;}
    }

    #region helper interfaces

    /// <summary>
    /// Gives the direction towards which mass is flowing through the port
    /// </summary>
    public enum CalcDirection
    {
        Undefined = -1,
		/// <summary>
		/// Mass is flowing from the inlet to the outlet of the operation
		/// </summary>
        InletCalcDir = 0,
		/// <summary>
		/// Mass is flowing from the outlet to the inlet of the operation
		/// </summary>
        OutletCalcDir = 1
    } 

    /// <summary>
    /// Information callback type for use in solver
    /// </summary>
    /// <param name="desc">The object being sent to the callback.</param>
    [ComVisible(false)]
    public delegate void InfoCallBackType(object desc);
		/// <summary>
		/// Delegate for the Solver Error and Iteration Callbacks
		/// </summary>
    [ComVisible(false)]
    public delegate void StatusCallBackType(int iter, double error);


    #endregion

}
