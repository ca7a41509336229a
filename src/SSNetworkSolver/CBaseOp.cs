/*
 * Wraps one framework UnitOp for the steady-state network solver, holding its mapped network
 * ports, the owning solver, its duty and its balance and analysed flags. A derived class sizes
 * mPorts, and SetupPorts then fills it in the unit op's port order from the solver's port list;
 * PortDirectionMultiplier and the pressure calculations index that array. Balance gives each
 * active port a flow sign, infers at most one unknown flow by mass balance, counts settled inflow
 * and outflow neighbours, may register the op with the solver as a tear tee, and then calls the
 * unit op's own steady-state balance. InletPressureCalc and OutletPressureCalc switch the thermo
 * package to flashing at fixed enthalpy and pressure, call the two-port or multi-port solver
 * interface, record Duty and per-port network errors, and restore the flash level in a finally
 * block. Derived ops override the Build*Equations methods, which throw here.
 */
using System;
using BelneLia.Hydraulics.Framework;

namespace BelneLia.Hydraulics.SSNetworkSolver
{
	internal class CBaseOp
	{
		/// <summary>
		/// Read and written through Analysed; this class only sets it to false at construction.
		/// </summary>
		protected bool mAnalysed;
		/// <summary>
		/// Duty read back from the unit op's ISSUnitOp interface after each inlet or outlet
		/// pressure calculation.
		/// </summary>
		protected double mDuty;
		/// <summary>
		/// Kept for callers through DutyPrev; nothing in this class updates it.
		/// </summary>
		protected double mDutyPrev;
		/// <summary>
		/// Network ports in the unit op's port-collection order. A derived constructor allocates it
		/// (CPQOp uses two slots) and SetupPorts fills it. Its length is the port count that the
		/// pressure calculations branch on.
		/// </summary>
		protected CNetworkPort[] mPorts;
		protected SSNetworkSolver mSolver;
		protected UnitOp mUnitOp;
		/// <summary>
		/// Set by Dispose(bool) so that a second disposal, or the finalizer after an explicit
		/// Dispose, has no further effect.
		/// </summary>
		protected bool mDisposed;

		// Balance / Unbalance Flags ...
		protected bool mIsBalanced;


		//------------------------------------------------------------
		internal CBaseOp()
		{
			try
			{
				mAnalysed = false;
				mDuty = 0.0;
				mDutyPrev = 0.0;
				mPorts = null;
				mSolver = null;
				mUnitOp = null;
				// introduced ...
				mIsBalanced = false;
			}
			catch (Exception exc)
			{
				throw(exc);
			}
		}

		//------------------------------------------------------------
		internal CBaseOp(
			UnitOp UnitOp,
			SSNetworkSolver Solver)
		{
			try
			{
				mAnalysed = false;
				mDuty = 0.0;
				mDutyPrev = 0.0;
				mPorts = null;
				// The parameterless constructor leaves solver and unit op null, so Solver and
				// UnitOp must be assigned before Balance, SetupPorts or either pressure
				// calculation runs.
				mSolver = Solver;
				mUnitOp = UnitOp;
				// introduced ...
				mIsBalanced = false;
			}
			catch (Exception exc)
			{
				throw(exc);
			}
		}

		//------------------------------------------------------------
		~CBaseOp()
		{
			// The finalizer passes false, following the standard dispose pattern; Dispose() passes
			// true and suppresses this finalizer.
			Dispose(false);
		}

		//------------------------------------------------------------
		protected virtual void Dispose(bool Disposing)
		{
			if(!mDisposed)
			{
			}
			mDisposed=true;
		}

		//------------------------------------------------------------
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);		
		}

		//------------------------------------------------------------
		internal bool Balance(bool forceExcludeKE, bool includeSonicCorrectionToKE)
		{
			BelneLia.Hydraulics.InterfacesForSteadyStateUnitOp.ISSUnitOp ssUnitOp = null;
			bool bValidBalance = true;
			int i = 0;
			int nPortCount = 0;
			int nActivePortCount = 0;
			int j = 0;
			double[] nFlow;
			int nUnknownPort = 0;
			double dUnknownBalanceAccum = 0.0;
			double[] dFlowBalance;

			try
			{
				// The as-cast yields null when the solver unit op lacks ISSUnitOp, and then the op
				// is marked unbalanced with no further checks.
				ssUnitOp = mUnitOp.SolverUnitOp as BelneLia.Hydraulics.InterfacesForSteadyStateUnitOp.ISSUnitOp;

				if (ssUnitOp != null)
				{
					nPortCount = mUnitOp.PortCollection.Count;

					// nFlow holds one sign per port: +1 for PortIn, -1 for PortOut, and 0 for
					// inactive ports or any other connection direction. The same array is the
					// direction vector passed to the unit op's own Balance.
					nFlow = new double[nPortCount];

					// flow direction into port from reach perspective ...
					for (i = 0; i < nPortCount; i++)
					{
						nFlow[i] = 0;

						if (mUnitOp.IsPortActive(i))
						{
							// Active ports are counted so that the neighbour tally below can
							// require every active port to be accounted for.
							nActivePortCount++;

							PortInOutEnum eFlowDir = mUnitOp.PortConnectionDirection(i);

							switch (eFlowDir)
							{
								case PortInOutEnum.PortIn:
									nFlow[i] = 1;
									break;
								case PortInOutEnum.PortOut:
									nFlow[i] = -1;
									break;
								default:
									nFlow[i] = 0;
									break;
							}
						}
					}

					// <Bug10228>
					// identify what port needs an update ...
					// set to flow into the unit what ever its value ...
					nUnknownPort = -1;
					// The accumulator sums the signed known flows. One unknown flow on a signed
					// port is then set to minus this sum so that all signed flows add to zero.
					// Example: known signed flows of +5 and -3 give 2, so the unknown port gets
					// -2.
					dUnknownBalanceAccum = 0.0;
					dFlowBalance = new double[nPortCount];

					for (j = 0; j < nPortCount; j++)
					{
						IPort oPort = UnitOp.PortCollection.Item(j);

						// A port with an unknown flow keeps zero in dFlowBalance unless it is the
						// single port whose flow is inferred below.
						if (!oPort.FlowStream.MassFlowrate.IsUnknown)
						{
							dFlowBalance[j] = nFlow[j] * oPort.FlowStream.MassFlowrate.Value;
							dUnknownBalanceAccum += dFlowBalance[j];
						}
						else
						{
							// An unknown flow on a port with sign 0 is ignored. A second unknown
							// on a signed port invalidates the balance, because one equation
							// cannot fix two flows.
							if (nFlow[j] != 0)
							{
								if (nUnknownPort == -1)
								{
									nUnknownPort = j;
								}
								else
								{
									bValidBalance = false;
								}
							}
						}
					}

					if ((nUnknownPort != -1) && (bValidBalance))
					{
						dFlowBalance[nUnknownPort] = -dUnknownBalanceAccum;
					}
					// </Bug10228>


					// simple node balance ...
					if (bValidBalance)
					{
						// A positive signed flow counts as inflow when the neighbouring op is
						// already balanced. With no neighbour op, it counts as inflow or outflow
						// by the direction the unit op reports at that port. A negative signed
						// flow always counts as outflow, and a zero flow counts nowhere.
						int nInflowUOCount = 0;
						int nOutflowUOCount = 0;

						for (i = 0; i < nPortCount; i++)
						{
							if (dFlowBalance[i] > 0.0)
							{
								UnitOp UnitOpAtPort = null;
								IPort oPort = UnitOp.PortCollection.Item(i);
								FlowDirectionEnum eDirection = mUnitOp.FlowDirectionAtPort(oPort, ref UnitOpAtPort);

								if (UnitOpAtPort != null)
								{
									// An inflow from a neighbour op that is not yet balanced is
									// not counted, which leaves the total short whenever that port
									// is active.
									CBaseOp CalcOpAtPort = Solver.GetCalcUnitOp(UnitOpAtPort);
									if (CalcOpAtPort.IsBalanced)
									{
										nInflowUOCount++;
									}
								}
								else if (eDirection == FlowDirectionEnum.In)
								{
									nInflowUOCount++;
								}
								else if (eDirection == FlowDirectionEnum.Out)
								{
									nOutflowUOCount++;
								}
							}
							else if (dFlowBalance[i] < 0.0)
							{
								nOutflowUOCount++;
							}
						}

						// Every active port must be counted. Example: three active ports with one
						// unbalanced upstream neighbour give a total of two, so the op stays
						// unbalanced on this pass.
						if ((nInflowUOCount + nOutflowUOCount) < nActivePortCount)
						{
							bValidBalance = false;
						}

						// A split with one counted inflow and two counted outflows is registered
						// with the solver as a tear tee, before the unit op's own balance runs.
						if ((nInflowUOCount == 1) && (nOutflowUOCount == 2))
						{
							Solver.AddTearTee(this);
						}
					}

					if (bValidBalance)
					{
						// The unit op's balance receives the sign vector, not the inferred flows,
						// and its result becomes IsBalanced.
						mIsBalanced = ssUnitOp.Balance(nFlow, forceExcludeKE, includeSonicCorrectionToKE);
					}
					else
					{
						mIsBalanced = false;
					}
				}
				else
				{
					mIsBalanced = false;
				}

				return mIsBalanced;
			}
			catch (System.Exception e)
			{
				// Any failure here, including one from the unit op's Balance, is rethrown with a
				// resource message naming CBaseOp and the original as inner exception.
				throw new Exception(string.Format(AHResources.Resources.ErrorSolvingBalFor, "CBaseOp"), e);
			}
		}

		//------------------------------------------------------------
		internal virtual void BuildMolarEquations(CLinearEquationSet Les)
		{
            try
            {
                // The base class contributes no equations. The thrown exception is caught at once
                // and replaced by a generic molar-equation error without an inner exception.
                throw new Exception(string.Format(AHResources.Resources.MethodCalledForBaseClass, "BuildMolarEquations"));
            }
            catch
            {
                throw new Exception(AHResources.Resources.ErrorBuildingMolarEqn);
            }
		}

		//------------------------------------------------------------
		internal virtual void BuildPressureFlowEquations(CLinearEquationSet Les)
		{
            try
            {
                // Same pattern as BuildMolarEquations. A derived op that builds pressure-flow
                // equations must override this.
                throw new Exception(string.Format(AHResources.Resources.MethodCalledForBaseClass, "BuildPressureFlowEquations"));
            }
            catch
            {
                throw new Exception(AHResources.Resources.ErrorBuildingPFEqn);
            }
		}

		//------------------------------------------------------------
		internal virtual void BuildPartialFlowEquations(CLinearEquationSet Les)
		{
			try
			{
				// Same throw-and-replace pattern; CPQOp overrides this with its mass-balance row.
				throw new Exception(string.Format(AHResources.Resources.MethodCalledForBaseClass, "BuildPressureFlowEquations"));
			}
			catch
			{
				throw new Exception(AHResources.Resources.ErrorBuildingPFEqn);
			}
		}

		//------------------------------------------------------------
		internal double PortDirectionMultiplier(int portIndex)
		{
			// Maps the connection direction of the mapped port at portIndex to +1 for in, -1 for
			// out and 0 otherwise. portIndex indexes mPorts, so SetupPorts must have run first.
			double multiplier = 0.0;
			PortInOutEnum dir = mUnitOp.PortConnectionDirection(mPorts[portIndex].Port);
			if (dir == PortInOutEnum.PortIn)
			{
				multiplier = 1.0;
			}
			else if (dir == PortInOutEnum.PortOut)
			{
				multiplier = -1.0;
			}
			else
			{
				multiplier = 0.0;
			}
			return multiplier;
		}

		//------------------------------------------------------------
		internal void SetupPorts(System.Collections.ArrayList Ports)
		{
			// i counts the ports matched so far and is also the next free slot in mPorts.
			int i = 0;
			CNetworkPort NetworkPort = null;
			int nNumBasePorts = -32767;
			int nNumUOPorts = -32767;
			IPort Port = null;

			try
			{
				// mPorts must already be allocated; its length is the number of ports that are
				// expected to map.
				nNumBasePorts = mPorts.GetUpperBound(0)+1;
				nNumUOPorts = mUnitOp.PortCollection.Count;

				for (int j=0;j<nNumUOPorts;j++)
				{
					Port = mUnitOp.PortCollection.Item(j);
					// This is a linear search of the solver's port list for the CNetworkPort that
					// wraps this unit op port, compared by reference. The first match wins, and
					// unit op ports with no match are skipped, which keeps mPorts in
					// port-collection order.
					for (int k=0;k<Ports.Count;k++)
					{
						NetworkPort = (CNetworkPort)Ports[k];
						if (NetworkPort.Port==Port)
						{
							mPorts[i] = NetworkPort;
							i++;
							break;
						}
					}
				}

				// Fewer matches than slots throw here. More matches than slots raise an index
				// exception at the assignment above. The catch rewraps both cases.
				if (i!=nNumBasePorts)
				{
					throw new Exception(AHResources.Resources.UnableToMapPorts);
				}
			}
			catch (System.Exception e)
			{
				throw new Exception(AHResources.Resources.ErrorSettingUpInternalPorts, e);
			}
		}

		//------------------------------------------------------------
		internal void InletPressureCalc(ref BelneLia.Hydraulics.InterfacesForSteadyStateUnitOp.ChokeReport chokeReport)
		{
			UnitOp sinkUnitOp = null;
			PropertyUtilities.FlashCalculationLevelEnum ePropFlashLevel = PropertyUtilities.FlashCalculationLevelEnum.FlashAtConstantEnthalpy;

			double[] EnthalpyPoint = new double[2];
			double[] PortEnthalpy = new double[3] { SSConstants.M_EMPTY, SSConstants.M_EMPTY, SSConstants.M_EMPTY };
			int i = -32767;
			double[] flow = new double[2];
			BelneLia.Hydraulics.InterfacesForSteadyStateUnitOp.ISSUnitOpMultiPort ssUnitOpMultiPort = null;
			int numBasePorts = -32767;
			int numOutPorts = -32767;
			int[] outPorts = new int[2];
			int[] inPorts = new int[2];
			int numInPorts = -32767;
			double[] PressurePoint = new double[2];
			IPort Port = null;
			BelneLia.Hydraulics.InterfacesForSteadyStateUnitOp.ISSUnitOpTwoPort ssUnitOpTwoPort = null;

			try
			{
				// The current flash level is saved and switched to fixed enthalpy and pressure for
				// this call. The finally block puts it back even when an exception escapes.
				if (mSolver.Thermo is PropertyUtilities.IPhysicalPropertyPackage)
				{
					ePropFlashLevel = (mSolver.Thermo as PropertyUtilities.IPhysicalPropertyPackage).FlashLevel;
					(mSolver.Thermo as PropertyUtilities.IPhysicalPropertyPackage).FlashLevel = PropertyUtilities.FlashCalculationLevelEnum.FlashAtFixedEnthalpyAndPressure;
				}

				// The report is cleared first; only the two-port interface receives it and may set
				// it.
				chokeReport.IsChoked = false;

				// Exactly two mapped ports take the two-port path. Any other count goes to the tee
				// path, which allows at most three.
				numBasePorts = mPorts.GetUpperBound(0)+1;

				if (numBasePorts==2)
				{
					// The two-port interface is preferred. A multi-port unit op with two mapped
					// ports is handled by locating its two active mapped ports.
					if (mUnitOp.SolverUnitOp is BelneLia.Hydraulics.InterfacesForSteadyStateUnitOp.ISSUnitOpTwoPort)
					{
						ssUnitOpTwoPort = mUnitOp.SolverUnitOp as BelneLia.Hydraulics.InterfacesForSteadyStateUnitOp.ISSUnitOpTwoPort;
						ssUnitOpTwoPort.InletPressureCalc(ref chokeReport);
                        mDuty = (ssUnitOpTwoPort as BelneLia.Hydraulics.InterfacesForSteadyStateUnitOp.ISSUnitOp).Duty;
					}
					else if (mUnitOp.SolverUnitOp is BelneLia.Hydraulics.InterfacesForSteadyStateUnitOp.ISSUnitOpMultiPort)
					{
						ssUnitOpMultiPort = mUnitOp.SolverUnitOp as BelneLia.Hydraulics.InterfacesForSteadyStateUnitOp.ISSUnitOpMultiPort;
						int nPortCount = mUnitOp.PortCollection.Count;
						int inletPortIndex = -32767;
						int outletPortIndex = -32767;
						
						// Active unit op ports are scanned in collection order; the first one
						// found among the mapped ports becomes the inlet index and the second the
						// outlet index. These are port-collection indices, and an index with no
						// match stays at -32767 when passed on.
						for (int i2 = 0; i2 < nPortCount; i2++)
						{
							if (mUnitOp.IsPortActive(i2))
							{
								Port = mUnitOp.PortCollection.Item(i2);
								for (int j2 = 0; j2 < mPorts.Length; j2++)
								{
									if (Port == mPorts[j2].Port)
									{
										if (inletPortIndex == -32767)
										{
											inletPortIndex = i2;
											break;
										}
										else if (outletPortIndex == -32767)
										{
											outletPortIndex = i2;
											break;
										}
									}
								}
							}
						}

						ssUnitOpMultiPort.InletPressureCalc(inletPortIndex, outletPortIndex);
                        mDuty = (ssUnitOpMultiPort as BelneLia.Hydraulics.InterfacesForSteadyStateUnitOp.ISSUnitOp).Duty;
					}

					// A network error is recorded only for Output-type ports: port 0 when its mass
					// flow is positive and port 1 when its mass flow is negative. Other ports keep
					// their previous error values.
					for (i = 0; i < numBasePorts; i++)
					{
						if (mPorts[i].Port.PortType == PortDirectionEnum.Output)
						{
							if (i == 0)
							{
								if (mPorts[i].Port.FlowStream.MassFlowrate.Value > 0.0)
								{
									mPorts[i].AbsNetworkError = mPorts[i].Port.FlowStream.GetPhaseByID(0).Pressure.Value - mPorts[i].PressureSpec;
                                    mPorts[i].RelNetworkError = (mPorts[i].Port.FlowStream.GetPhaseByID(0).Pressure.Value - mPorts[i].PressureSpec) / mPorts[i].PressureSpec * 1000;
								}
							}
							else if (i == 1)
							{
								if (mPorts[i].Port.FlowStream.MassFlowrate.Value < 0.0)
								{
									// The absolute error is the phase-0 pressure minus
									// PressureSpec, and the relative error divides that by
									// PressureSpec. Example: 105 against a spec of 100 gives 5 and
									// 0.05.
									mPorts[i].AbsNetworkError = mPorts[i].Port.FlowStream.GetPhaseByID(0).Pressure.Value - mPorts[i].PressureSpec;
									mPorts[i].RelNetworkError = (mPorts[i].Port.FlowStream.GetPhaseByID(0).Pressure.Value - mPorts[i].PressureSpec)/ mPorts[i].PressureSpec;
								}
							}
						}
					}
				}
				else
				{
					// Tee path: more than three mapped ports are rejected.
					if (numBasePorts > 3)
					{
						throw new Exception(AHResources.Resources.Max3Ports);
					}

					numOutPorts = 0;
					numInPorts = 0;

					// Every port's network error is zeroed first. Ports reporting
					// FlowDirectionEnum.In go into outPorts and those reporting Out go into
					// inPorts, while other directions go into neither. Each array has two slots,
					// so a third port in one group raises an index exception that the catch wraps.
					for (i = 0; i < numBasePorts; i++)
					{
						CNetworkPort NetworkPort = mPorts[i];
						Port = NetworkPort.Port;

						NetworkPort.AbsNetworkError = 0.0;
						NetworkPort.RelNetworkError = 0.0;

						FlowDirectionEnum eDirection = mUnitOp.FlowDirectionAtPort(Port, ref sinkUnitOp);

						if (eDirection == FlowDirectionEnum.In)
						{
							outPorts[numOutPorts] = i;
							numOutPorts++;
						}

						if (eDirection == FlowDirectionEnum.Out)
						{
							inPorts[numInPorts] = i;
							numInPorts++;
						}
					}

					ssUnitOpMultiPort = mUnitOp.SolverUnitOp as BelneLia.Hydraulics.InterfacesForSteadyStateUnitOp.ISSUnitOpMultiPort;

					// The phase-0 enthalpy of all three ports is captured before any calculation
					// so that each pass below can start from the same enthalpies. This loop needs
					// three mapped ports.
					for (i = 0; i <= 2; i++)
					{
						Port = mPorts[i].Port;
						PortEnthalpy[i] = Port.FlowStream.GetPhaseByID(0).Enthalpy.Value;
					}

					// With two outPorts entries and one inPorts entry, all three enthalpies are
					// restored and the multi-port calc runs once per outPorts entry against the
					// single inPorts port. The resulting pressure at that outPorts port is
					// recorded each time.
					if (numOutPorts == 2 && numInPorts == 1)
					{
						for (i = 0; i <= 1; i++)
						{
							Port = mPorts[outPorts[i]].Port;
							Port.FlowStream.GetPhaseByID(0).Enthalpy.Value = PortEnthalpy[outPorts[i]];
							Port = mPorts[outPorts[1 - i]].Port;
							Port.FlowStream.GetPhaseByID(0).Enthalpy.Value = PortEnthalpy[outPorts[1 - i]];
							Port = mPorts[inPorts[0]].Port;
							Port.FlowStream.GetPhaseByID(0).Enthalpy.Value = PortEnthalpy[inPorts[0]];
							ssUnitOpMultiPort.InletPressureCalc(outPorts[i], inPorts[0]);
							Port = mPorts[outPorts[i]].Port;
							PressurePoint[i] = Port.FlowStream.GetPhaseByID(0).Pressure.Value;
						}
						mDuty = (ssUnitOpMultiPort as BelneLia.Hydraulics.InterfacesForSteadyStateUnitOp.ISSUnitOp).Duty;
					}
					else if (numOutPorts == 1 && numInPorts == 2)
					{
						// With one outPorts entry and two inPorts entries, the calc runs against
						// inPorts index 1 and then index 0. Each pass records the outPorts port's
						// pressure and enthalpy and the inPorts port's flow.
						for (i = numInPorts - 1; i >= 0; i--)
						{
							ssUnitOpMultiPort.InletPressureCalc(outPorts[0], inPorts[i]);
							Port = mPorts[outPorts[0]].Port;
							PressurePoint[i] = Port.FlowStream.GetPhaseByID(0).Pressure.Value;
							EnthalpyPoint[i] = Port.FlowStream.GetPhaseByID(0).Enthalpy.Value;
							Port = mPorts[inPorts[i]].Port;
							flow[i] = Port.FlowStream.MassFlowrate.Value;
						}
						mDuty = (ssUnitOpMultiPort as BelneLia.Hydraulics.InterfacesForSteadyStateUnitOp.ISSUnitOp).Duty;

						// The outPorts port is set back to the state from the pass against
						// inPorts[0]. The difference between the two passes becomes its network
						// error. Example: 200 and 198 give an absolute error of 2 and a relative
						// error of 0.01.
						PropertyUtilities.IPhase phase = mPorts[outPorts[0]].Port.FlowStream.GetPhaseByID(0);
						phase.Pressure.Value = PressurePoint[0];
						phase.Enthalpy.Value = EnthalpyPoint[0];

						mPorts[outPorts[0]].AbsNetworkError = PressurePoint[0] - PressurePoint[1];
						mPorts[outPorts[0]].RelNetworkError = (PressurePoint[0] - PressurePoint[1])/PressurePoint[0];
					}
					else
					{
						// Any other mix of directions, including ports whose direction is
						// unresolved, is rejected.
						throw new Exception(AHResources.Resources.InvalidNumOutPorts);
					}
				}
			}
			catch (System.Exception e)
			{
				throw new Exception(AHResources.Resources.ErrorCalcInletP, e);
			}
			finally
			{
				// The flash level is restored on every exit path, but only when the thermo object
				// is a physical property package, which is the same test used when it was saved.
				if (mSolver.Thermo is PropertyUtilities.IPhysicalPropertyPackage)
				{
					(mSolver.Thermo as PropertyUtilities.IPhysicalPropertyPackage).FlashLevel = ePropFlashLevel;
				}
			}
		}

		//------------------------------------------------------------
		internal void OutletPressureCalc(ref BelneLia.Hydraulics.InterfacesForSteadyStateUnitOp.ChokeReport chokeReport)
		{
			UnitOp sinkUnitOp = null;
			PropertyUtilities.FlashCalculationLevelEnum ePropFlashLevel = PropertyUtilities.FlashCalculationLevelEnum.FlashAtConstantEnthalpy;

			double[] EnthalpyPoint = new double[2];
			double[] PortEnthalpy = new double[3] { SSConstants.M_EMPTY, SSConstants.M_EMPTY, SSConstants.M_EMPTY };
			int i = -32767;
			double[] flow = new double[2];
			BelneLia.Hydraulics.InterfacesForSteadyStateUnitOp.ISSUnitOpMultiPort ssUnitOpMultiPort = null;
			int nNumBasePorts = -32767;
			int nNumOutPorts = -32767;
			int[] iOutPorts = new int[2];
			int[] iInPorts = new int[2];
			int nNumInPorts = -32767;
			double[] PressurePoint = new double[2];
			IPort Port = null;
			BelneLia.Hydraulics.InterfacesForSteadyStateUnitOp.ISSUnitOpTwoPort ssUnitOpTwoPort = null;

			try
			{
				// Same flash-level save and restore as in InletPressureCalc.
				if (mSolver.Thermo is PropertyUtilities.IPhysicalPropertyPackage)
				{
					ePropFlashLevel = (mSolver.Thermo as PropertyUtilities.IPhysicalPropertyPackage).FlashLevel;
					(mSolver.Thermo as PropertyUtilities.IPhysicalPropertyPackage).FlashLevel = PropertyUtilities.FlashCalculationLevelEnum.FlashAtFixedEnthalpyAndPressure;
				}

				// Only the two-port outlet calculation receives the choke report.
				chokeReport.IsChoked = false;

				nNumBasePorts = mPorts.GetUpperBound(0)+1;

				// The two-port path mirrors InletPressureCalc but calls the outlet calculations on
				// the same interfaces.
				if (nNumBasePorts==2)
				{
					if (mUnitOp.SolverUnitOp is BelneLia.Hydraulics.InterfacesForSteadyStateUnitOp.ISSUnitOpTwoPort)
					{
						ssUnitOpTwoPort = mUnitOp.SolverUnitOp as BelneLia.Hydraulics.InterfacesForSteadyStateUnitOp.ISSUnitOpTwoPort;
						ssUnitOpTwoPort.OutletPressureCalc(ref chokeReport);
                        mDuty = (ssUnitOpTwoPort as BelneLia.Hydraulics.InterfacesForSteadyStateUnitOp.ISSUnitOp).Duty;

					}
					else if (mUnitOp.SolverUnitOp is BelneLia.Hydraulics.InterfacesForSteadyStateUnitOp.ISSUnitOpMultiPort)
					{
						ssUnitOpMultiPort = mUnitOp.SolverUnitOp as BelneLia.Hydraulics.InterfacesForSteadyStateUnitOp.ISSUnitOpMultiPort;
						int nPortCount = mUnitOp.PortCollection.Count;
						int inletPortIndex = -32767;
						int outletPortIndex = -32767;
						
						for (int i2 = 0; i2 < nPortCount; i2++)
						{
							if (mUnitOp.IsPortActive(i2))
							{
								Port = mUnitOp.PortCollection.Item(i2);
								for (int j2 = 0; j2 < mPorts.Length; j2++)
								{
									if (Port == mPorts[j2].Port)
									{
										if (inletPortIndex == -32767)
										{
											inletPortIndex = i2;
											break;
										}
										else if (outletPortIndex == -32767)
										{
											outletPortIndex = i2;
											break;
										}
									}
								}
							}
						}

						ssUnitOpMultiPort.OutletPressureCalc(inletPortIndex, outletPortIndex);
                        mDuty = (ssUnitOpMultiPort as BelneLia.Hydraulics.InterfacesForSteadyStateUnitOp.ISSUnitOp).Duty;
					}

					// Here the error is recorded for Output-type port 1 with positive flow or port
					// 0 with negative flow, which reverses the port choice of the inlet case.
					for (i = 0; i < nNumBasePorts; i++)
					{
						if (mPorts[i].Port.PortType == PortDirectionEnum.Output)
						{
							if (i == 1)
							{
								if (mPorts[i].Port.FlowStream.MassFlowrate.Value > 0.0)
								{
                                    mPorts[i].AbsNetworkError = mPorts[i].Port.FlowStream.GetPhaseByID(0).Pressure.Value - mPorts[i].PressureSpec;
                                    mPorts[i].RelNetworkError = (mPorts[i].Port.FlowStream.GetPhaseByID(0).Pressure.Value - mPorts[i].PressureSpec) / mPorts[i].PressureSpec * 1000;
								}
							}
							else if (i == 0)
							{
								if (mPorts[i].Port.FlowStream.MassFlowrate.Value < 0.0)
								{
                                    mPorts[i].AbsNetworkError = mPorts[i].Port.FlowStream.GetPhaseByID(0).Pressure.Value - mPorts[i].PressureSpec;
                                    mPorts[i].RelNetworkError = (mPorts[i].Port.FlowStream.GetPhaseByID(0).Pressure.Value - mPorts[i].PressureSpec)/ mPorts[i].PressureSpec;
								}
							}
						}
					}
				}
				else
				{
					if (nNumBasePorts > 3)
					{
						throw new Exception(AHResources.Resources.Max3Ports);
					}

					nNumOutPorts = 0;
					nNumInPorts = 0;

					// Classification is the same as in InletPressureCalc: In-direction ports go
					// into iOutPorts and Out-direction ports go into iInPorts, with all errors
					// reset to zero.
					for (i = 0; i < nNumBasePorts; i++)
					{
						CNetworkPort NetworkPort = mPorts[i];
						Port = NetworkPort.Port;

						NetworkPort.AbsNetworkError = 0.0;
						NetworkPort.RelNetworkError = 0.0;

						FlowDirectionEnum eDirection = mUnitOp.FlowDirectionAtPort(Port, ref sinkUnitOp);

						if (eDirection == FlowDirectionEnum.In)
						{
							iOutPorts[nNumOutPorts] = i;
							nNumOutPorts++;
						}

						if (eDirection == FlowDirectionEnum.Out)
						{
							iInPorts[nNumInPorts] = i;
							nNumInPorts++;
						}
					}

					ssUnitOpMultiPort = mUnitOp.SolverUnitOp as BelneLia.Hydraulics.InterfacesForSteadyStateUnitOp.ISSUnitOpMultiPort;

					for (i = 0; i <= 2; i++)
					{
						Port = mPorts[i].Port;
						PortEnthalpy[i] = Port.FlowStream.GetPhaseByID(0).Enthalpy.Value;
					}

					// With two iOutPorts entries and one iInPorts entry, the outlet calc runs once
					// per iOutPorts entry and records the single iInPorts port's pressure and
					// enthalpy. That port is then set back to the pass-0 state, and the difference
					// between the passes becomes its network error.
					if (nNumOutPorts == 2 && nNumInPorts == 1)
					{
						for (i = 0; i < nNumOutPorts; i++)
						{
							ssUnitOpMultiPort.OutletPressureCalc(iOutPorts[i], iInPorts[0]);
							Port = mPorts[iInPorts[0]].Port;
							PressurePoint[i] = Port.FlowStream.GetPhaseByID(0).Pressure.Value;
							EnthalpyPoint[i] = Port.FlowStream.GetPhaseByID(0).Enthalpy.Value;
							Port = mPorts[iInPorts[i]].Port;
							flow[i] = Port.FlowStream.MassFlowrate.Value;
						}
						mDuty = (ssUnitOpMultiPort as BelneLia.Hydraulics.InterfacesForSteadyStateUnitOp.ISSUnitOp).Duty;

						PropertyUtilities.IPhase phase = mPorts[iInPorts[0]].Port.FlowStream.GetPhaseByID(0);
						phase.Pressure.Value = PressurePoint[0];
						phase.Enthalpy.Value = EnthalpyPoint[0];

						mPorts[iInPorts[0]].AbsNetworkError = PressurePoint[0] - PressurePoint[1];
						mPorts[iInPorts[0]].RelNetworkError = (PressurePoint[0] - PressurePoint[1])/PressurePoint[0];
					}
					else if (nNumOutPorts == 1 && nNumInPorts == 2)
					{
						// With one iOutPorts entry and two iInPorts entries, the outlet calc runs
						// against each iInPorts entry in turn. No error is set beyond the zero
						// reset above.
						for (i = 0; i < nNumInPorts; i++)
						{
							ssUnitOpMultiPort.OutletPressureCalc(iOutPorts[0], iInPorts[i]);
						}
						mDuty = (ssUnitOpMultiPort as BelneLia.Hydraulics.InterfacesForSteadyStateUnitOp.ISSUnitOp).Duty;
					}
					else
					{
						throw new Exception(AHResources.Resources.InvalidNumOutPorts);
					}
				}
			}
			catch (System.Exception e)
			{
				throw new Exception(AHResources.Resources.ErrorCalcOutletP, e);
			}
			finally
			{
				if (mSolver.Thermo is PropertyUtilities.IPhysicalPropertyPackage)
				{
					(mSolver.Thermo as PropertyUtilities.IPhysicalPropertyPackage).FlashLevel = ePropFlashLevel;
				}
			}
		}

		//------------------------------------------------------------
		internal void Solve()
		{
		}

		//------------------------------------------------------------
		internal bool Analysed
		{
			get {try {return mAnalysed;}catch (Exception e){throw(e);}}
			set {try {mAnalysed = value;}catch (Exception e){throw(e);}}
		}

		//------------------------------------------------------------
		internal double Duty
		{
			get {try {return mDuty;}catch (Exception e){throw(e);}}
			set {try {mDuty = value;}catch (Exception e){throw(e);}}
		}

		//------------------------------------------------------------
		internal double DutyPrev
		{
			get {try {return mDutyPrev;}catch (Exception e){throw(e);}}
			set {try {mDutyPrev = value;}catch (Exception e){throw(e);}}
		}

		//------------------------------------------------------------
		internal bool IsSink
		{
			get
			{
				int i = -32767;
				int nNumPorts = -32767;
				IPortCollection portColl = null;
				IPort port = null;
				bool bIsSink = false;

				try
				{
					portColl = mUnitOp.PortCollection;
					nNumPorts = portColl.Count;

					// The scan stops at the first match. For both Input- and Output-type ports
					// with known flow, port 0 with negative mass flow or port 1 with positive mass
					// flow marks a sink. Both-type ports and unknown flows never do.
					for (i = 0; i < nNumPorts; i++)
					{
						port = portColl.Item(i);
						
						// strictly a sink model port ...
						if (port.PortType == PortDirectionEnum.Input)
						{
							if (!port.FlowStream.MassFlowrate.IsUnknown)
							{
								// inlet port ...
								if ((i == 0) && (port.FlowStream.MassFlowrate.Value < 0.0))
								{
									bIsSink = true;
									break;
								}
								// outlet port ...
								else if ((i == 1) && (port.FlowStream.MassFlowrate.Value > 0.0))
								{
									bIsSink = true;
									break;
								}
							}
						} // look for junction exit ports with sink status...
						else if (port.PortType == PortDirectionEnum.Output)
						{
							if (!port.FlowStream.MassFlowrate.IsUnknown)
							{
								// outlet port ...
								if ((i == 1) && (port.FlowStream.MassFlowrate.Value > 0.0))
								{
									bIsSink = true;
									break;
								}
								else if ((i == 0) && (port.FlowStream.MassFlowrate.Value < 0.0))
								{
									bIsSink = true;
									break;
								}
							}
						}
					}

					return bIsSink;
				}
				catch (System.Exception e) 
				{
					throw (e);
				}
			}
		}

		//------------------------------------------------------------
		internal bool IsSource
		{
			get
			{
				int i = -32767;
				int nNumPorts = -32767;
				IPortCollection portColl = null;
				IPort port = null;
				bool bIsSource = false;

				try
				{
					portColl = mUnitOp.PortCollection;
					nNumPorts = portColl.Count;

					for (i = 0; i < nNumPorts; i++)
					{
						port = portColl.Item(i);
						
						// The type test admits Input, Both and Output ports. The op is a source as
						// soon as the unit op reports inward flow at any of them.
						if (port.PortType == PortDirectionEnum.Input || port.PortType == PortDirectionEnum.Both || port.PortType == PortDirectionEnum.Output)
						{
							UnitOp oUnitOpAtPort = null;

							if (mUnitOp.FlowDirectionAtPort(port, ref oUnitOpAtPort) == FlowDirectionEnum.In)
							{
								bIsSource = true;
								break;
							}
						}
					}

					return bIsSource;
				}
				catch (System.Exception e) 
				{
					throw (e);
				}
			}
		}

		//------------------------------------------------------------
		internal CNetworkPort[] Ports
		{
			get {try {return mPorts;}catch (Exception e){throw(e);}}
			set {try {mPorts = value;}catch (Exception e){throw(e);}}
		}

		//------------------------------------------------------------
		internal SSNetworkSolver Solver
		{
			get {try {return mSolver;}catch (Exception e){throw(e);}}
			set {try {mSolver = value;}catch (Exception e){throw(e);}}
		}

		//------------------------------------------------------------
		internal UnitOp UnitOp
		{
			get {try {return mUnitOp;}catch (Exception e){throw(e);}}
			set {try {mUnitOp = value;}catch (Exception e){throw(e);}}
		}

		// Balance / Unbalance Flags ...
		//------------------------------------------------------------
		internal bool IsBalanced
		{
			get
			{
				// Written by Balance and read by neighbouring ops' Balance through the solver's
				// calc-op lookup.
				return mIsBalanced;
			}
			set
			{
				mIsBalanced = value;
			}
		}


	}
}
