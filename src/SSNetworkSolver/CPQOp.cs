/*
 * Calc op for a two-port unit op that contributes rows to the solver's linear equation sets. Each
 * port's variables occupy a block of VariableBlockSize entries starting at port Index times the
 * block size. Offset 0 holds the variable the mass balance sums, offset 1 the one the
 * pressure-drop row differences, and offset 4 the one the mole balance weights by mass flow. The
 * constructor allocates the two slots that SetupPorts fills, with slot 0 used as inlet and slot 1
 * as outlet, and PortDirectionMultiplier signs each flow coefficient.
 */
using System;

namespace BelneLia.Hydraulics.SSNetworkSolver
{
	internal class CPQOp : CBaseOp
	{
		/// <summary>
		/// Linear coefficient of the pressure-drop row; it is not set in the constructor, so it
		/// stays 0 until A is assigned.
		/// </summary>
		private double mA;
		/// <summary>
		/// Stored through K, which rejects negative values; the equations here do not use it.
		/// </summary>
		private double mK;
		/// <summary>
		/// Starts at SSConstants.M_EMPTY and is only stored and returned through GuessFlow.
		/// </summary>
		private double mGuessFlow;

		//------------------------------------------------------------
		internal CPQOp(BelneLia.Hydraulics.Framework.UnitOp UnitOp, SSNetworkSolver Solver) : base(UnitOp,Solver)
		{
			try
			{
				mK = 0.0;
				mPorts = new CNetworkPort[2];
				mGuessFlow = SSConstants.M_EMPTY;
			}
			catch (Exception exc)
			{
				throw(exc);
			}
		}

		//------------------------------------------------------------
		internal override void BuildMolarEquations(CLinearEquationSet Les)
		{
            try
            {
                CLinearEquationCoefficient leqCoeff = null;
                CLinearEquation lineq = null;
                CNetworkPort inPort = null;
                CNetworkPort outPort = null;

                inPort = mPorts[0];
                outPort = mPorts[1];

                lineq = new CLinearEquation(AHResources.Resources.MoleBalFor + mUnitOp.Name);

                leqCoeff = new CLinearEquationCoefficient();
                // Each coefficient is the port's current mass flow signed by its connection
                // direction, so the mole balance is linearised about the present flows.
                leqCoeff.Value = inPort.Port.FlowStream.MassFlowrate.Value * PortDirectionMultiplier(0);
                leqCoeff.VarIndex = 4 + inPort.Index * mSolver.VariableBlockSize;
                lineq.Coeffs.Add(leqCoeff);

                leqCoeff = new CLinearEquationCoefficient();
                leqCoeff.Value = outPort.Port.FlowStream.MassFlowrate.Value * PortDirectionMultiplier(1);
                leqCoeff.VarIndex = 4 + outPort.Index * mSolver.VariableBlockSize;
                lineq.Coeffs.Add(leqCoeff);

                // A zero right-hand side makes the signed terms cancel. With in = +1 and out = -1,
                // the inlet term equals the outlet term.
                lineq.RHS = 0.0;

                Les.Equations.Add(lineq);
            }
            catch (System.Exception e)
            {
                throw new Exception(string.Format(AHResources.Resources.ErrorBuildingMoleBalEqn, "CPQOp"), e);
            }
		}

		//------------------------------------------------------------
		internal override void BuildPressureFlowEquations(CLinearEquationSet Les)
		{
			CLinearEquationCoefficient leqCoeff = null;
			CLinearEquation lineq = null;
			CNetworkPort inPort = null;
			CNetworkPort outPort = null;

			try
			{
				inPort = mPorts[0];
				outPort = mPorts[1];

				//Mass balance
				lineq = new CLinearEquation(AHResources.Resources.MassBalFor+mUnitOp.Name);

				leqCoeff = new CLinearEquationCoefficient();
				// The mass-balance row signs the two offset-0 variables by connection direction
				// and sets their sum to zero.
				leqCoeff.Value = 1.0 * PortDirectionMultiplier(0);
				leqCoeff.VarIndex = inPort.Index * mSolver.VariableBlockSize;
				lineq.Coeffs.Add(leqCoeff);

				leqCoeff = new CLinearEquationCoefficient();
				leqCoeff.Value = 1.0 * PortDirectionMultiplier(1);
				leqCoeff.VarIndex = outPort.Index * mSolver.VariableBlockSize;
				lineq.Coeffs.Add(leqCoeff);

				lineq.RHS = 0.0;

				Les.Equations.Add(lineq);

				//Pressure flow
				lineq = new CLinearEquation(AHResources.Resources.PDropFor+mUnitOp.Name);
       
				leqCoeff = new CLinearEquationCoefficient();
				leqCoeff.Value = 1.0;
				leqCoeff.VarIndex = 1 + inPort.Index * mSolver.VariableBlockSize;
				lineq.Coeffs.Add(leqCoeff);

				leqCoeff = new CLinearEquationCoefficient();
				leqCoeff.Value = -1.0;
				leqCoeff.VarIndex = 1 + outPort.Index * mSolver.VariableBlockSize;
				lineq.Coeffs.Add(leqCoeff);

				leqCoeff = new CLinearEquationCoefficient();
				// With in = +1 and out = -1, the row reads P_in - P_out - 0.5·A·(x_in + x_out) =
				// 0, so the drop is A times the mean of the two offset-0 values. Example: A = 2
				// with both at 10 gives a drop of 20.
				leqCoeff.Value = -0.5 * mA * PortDirectionMultiplier(0);
				leqCoeff.VarIndex = inPort.Index * mSolver.VariableBlockSize;
				lineq.Coeffs.Add(leqCoeff);

				leqCoeff = new CLinearEquationCoefficient();
				leqCoeff.Value = 0.5 * mA * PortDirectionMultiplier(1);
				leqCoeff.VarIndex = outPort.Index * mSolver.VariableBlockSize;
				lineq.Coeffs.Add(leqCoeff);

				lineq.RHS = 0.0;

				Les.Equations.Add(lineq);
			}
			catch (System.Exception e)
			{
				throw new Exception(string.Format(AHResources.Resources.ErrorBuildingEqnFor, "CPQOp"), e);
			}
		}

		//------------------------------------------------------------
		internal override void BuildPartialFlowEquations(CLinearEquationSet Les)
		{
			CLinearEquationCoefficient leqCoeff = null;
			CLinearEquation lineq = null;
			CNetworkPort inPort = null;
			CNetworkPort outPort = null;

			try
			{
				inPort = mPorts[0];
				outPort = mPorts[1];

				//Mass balance
				lineq = new CLinearEquation(AHResources.Resources.MassBalFor+mUnitOp.Name);

				leqCoeff = new CLinearEquationCoefficient();
				// The partial-flow set gets only the mass-balance row and no pressure-drop row.
				leqCoeff.Value = 1.0 * PortDirectionMultiplier(0);
				leqCoeff.VarIndex = inPort.Index * mSolver.VariableBlockSize;
				lineq.Coeffs.Add(leqCoeff);

				leqCoeff = new CLinearEquationCoefficient();
				leqCoeff.Value = 1.0 * PortDirectionMultiplier(1);
				leqCoeff.VarIndex = outPort.Index * mSolver.VariableBlockSize;
				lineq.Coeffs.Add(leqCoeff);

				lineq.RHS = 0.0;

				Les.Equations.Add(lineq);
			}
			catch (System.Exception e)
			{
				throw new Exception(string.Format(AHResources.Resources.ErrorBuildingEqnFor, "CPQOp"), e);
			}
		}

		//------------------------------------------------------------
		internal double A
		{
			get	{try {return mA;}catch (Exception e){throw(e);}}
			set	{try {mA = value;}catch (Exception e){throw(e);}}
		}

		//------------------------------------------------------------
		internal double K
		{
			get	{try {return mK;}catch (Exception e){throw(e);}}
			// A negative loss coefficient is refused with a resource message, and the stored value
			// is left unchanged.
			set	{try {if (value < 0.0) {throw new Exception(AHResources.Resources.InvalidLossCoeff);} mK = value;}catch (Exception e){throw(e);}}
		}

		//------------------------------------------------------------
		internal double GuessFlow
		{
			get	{try {return mGuessFlow;}catch (Exception e){throw(e);}}
			set	{try {mGuessFlow = value;}catch (Exception e){throw(e);}}
		}
	}
}
