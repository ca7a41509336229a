/*
 * Holds the solver's working state for one network port. That state covers the boundary
 * specifications (pressure, one energy spec chosen by SpecType, and composition), the current
 * pressure and network errors, the choke values, and a history of CNetworkPortError entries.
 * CreateVariables builds one CEstimateVariable per solved quantity, seeded from phase 0 of the
 * port's flow stream. NewPressureFromHistory damps a proposed pressure against that history, using
 * the owning solver's InnerDamper. Expected order is construct, then CreateVariables, then
 * Dispose, because Dispose(true) walks the variable array that CreateVariables fills.
 */
using System;
using System.Collections;

using BelneLia.Hydraulics.PropertyUtilities;
using BelneLia.Hydraulics.Framework;



namespace BelneLia.Hydraulics.SSNetworkSolver
{
   /// <summary>
   /// Internal class used by the {!SSNetworkSolver} object to hold the state of a network port.
   /// </summary>
   internal class CNetworkPort : System.IDisposable
   {
      /// <summary>
      /// Says which energy quantity is specified at this port; each value other than UnknownSpec
      /// pairs with one of EnthalpySpec, TemperatureSpec, EntropySpec or VapourFractionSpec.
      /// </summary>
      public enum EnergySpecType
      {
         /// <summary>
         /// Zero, so it is the value SpecType holds until set, since the constructor never assigns
         /// mSpecType.
         /// </summary>
         UnknownSpec = 0,
         EnthSpec = 1,
         TempSpec = 2,
         EntrSpec = 3,
         VapourFracSpec = 4,
      };

      #region Private members

      /// <summary>
      /// Starts as RealValue.FEMPTY, as does mRelNetworkError; this class only stores them for the
      /// solver.
      /// </summary>
      private double mAbsNetworkError;
      private double mChokePressure;
      private double mChokeEnthalpy;
      /// <summary>
      /// Stays null until assigned through CompSpec; no code here allocates it.
      /// </summary>
      private double[] mCompSpec;
      private double mEnthalpySpec;
      private double mEntropySpec;
      /// <summary>
      /// Holds CNetworkPortError entries with the newest last; LastError reads the last entry and
      /// NewPressureFromHistory reads the second to last.
      /// </summary>
      private ArrayList mErrorHistory;
      /// <summary>
      /// Starts false in the constructor; only stored and returned here.
      /// </summary>
      private bool mHasMassEstimate;
      /// <summary>
      /// Not set by the constructor, so it is 0 until assigned.
      /// </summary>
      private int mIndex;
      private bool mIsChokedBoundary;
      private double mKineticEnthalpy;
      /// <summary>
      /// Starts as RealValue.FEMPTY; it is only stored and returned here.
      /// </summary>
      private double mKludge;
      private double mLastNonZeroFlow;
      private string mName;
      private IPort mPort;
      private double mPressure;
      private double mPressureSpec;
      private double mRelNetworkError;
      private EnergySpecType mSpecType;
      /// <summary>
      /// Read only by NewPressureFromHistory, for its InnerDamper, once the history has at least
      /// three entries.
      /// </summary>
      private SSNetworkSolver mSolver;
      private double mTemperatureSpec;
      /// <summary>
      /// Null until CreateVariables runs; afterwards it holds 5 + compound count entries.
      /// </summary>
      private CEstimateVariable[] mVariables;
      private double mVapourFractionSpec;
      /// <summary>
      /// Set by Dispose(bool) on every call, so later calls skip the disposal work.
      /// </summary>
      protected bool mDisposed;

      #endregion

      
      /// <summary>
      /// Prt must not be null; Slvr is stored without a check. Fields the body does not assign keep
      /// their defaults: 0 for the choke and spec doubles, Index and LastNonZeroFlow, null for
      /// CompSpec, and UnknownSpec for SpecType.
      /// </summary>
      internal CNetworkPort (IPort Prt, SSNetworkSolver Slvr)
      {
         if( Prt == null) {
    		 throw new System.ArgumentNullException(); 
    		 }
         
         try {
	    	 mErrorHistory = new ArrayList ();
	      	 mKineticEnthalpy = RealValue.FEMPTY;
	      	 mKludge = RealValue.FEMPTY;
	      	 mAbsNetworkError = RealValue.FEMPTY;
	      	 mRelNetworkError = RealValue.FEMPTY;
	      	 // The port is fixed here for the object's life; Port has no setter.
	      	 mPort = Prt;
	      	 mSolver = Slvr;
	      	 mVariables = null;
	      	 mPressure = RealValue.FEMPTY;
	      	 mPressureSpec = RealValue.FEMPTY;
	      	 mName = "";
	      	 mHasMassEstimate = false;
	      	 mIsChokedBoundary = false;
         	}
         catch (Exception error1) {
    		 throw error1; 
    		}
      }

      /// <summary>
      /// CNetworkPort destructor - disposes of private unmanaged resources.
      /// </summary>
      ~CNetworkPort ()
      {
         // Passes false so the finalizer never touches the estimate variables, which may already
         // have been finalized.
         Dispose (false);
      }

      /// <summary>
      /// With Disposing true, each estimate variable is disposed. With false, nothing is released.
      /// In both cases mDisposed is set, so a repeat call does nothing.
      /// </summary>
      protected virtual  void Dispose (bool Disposing)
      {
         if( !mDisposed ) {
            if ( Disposing ) {
               int i = -32767;
               // Recomputes the variable count from the port's phase 0 rather than reading
               // mVariables.Length. This assumes CreateVariables has run and the compound count
               // has not changed since.
               int NumVars = Port.FlowStream.GetPhaseByID (0).NumberOfCompounds + 5;

               // Disposes in the same layout CreateVariables built: the five fixed variables, then
               // one per compound.
               for ( i = 0; i < NumVars; i++)
                  mVariables[i].Dispose ();
            }
         }
         mDisposed = true;
      }

      public void Dispose ()
      {
         Dispose (true);
         /* Since we have a finalizer, tell garbage cleanup to leave us alone. */
         System.GC.SuppressFinalize (this);
      }

      /// <summary>
      /// Creates the estimate variables associated with this port - one each for mass
      /// flow, pressure, temperature, enthalpy and molecular weight, and one per compound mass fraction.
      /// </summary>
      internal void CreateVariables ()
      {
         int i = - 32767;
         int NumberOfCompounds = -32767;

         BelneLia.Hydraulics.PropertyUtilities.IPhase Phs = null;
         BelneLia.Hydraulics.PropertyUtilities.IFlowStream PrtFlowStream = null;

         try {
            // Phase 0 of the port's stream supplies pressure, temperature, enthalpy, molecular
            // weight and the compound mass fractions. Mass flow comes from the stream itself.
            PrtFlowStream = Port.FlowStream;
            Phs = PrtFlowStream.GetPhaseByID (0);
            NumberOfCompounds = Phs.NumberOfCompounds;

            // Five fixed slots plus one per compound. For example, 3 compounds give 8 slots: 0 to
            // 4 fixed, 5 to 7 mass fractions.
            mVariables = new CEstimateVariable[5 + NumberOfCompounds];

            // Set up the variables for the mass flowrate, pressure, temperature, enthalpy and molecular weight.
            mVariables[0] = new CEstimateVariable (this, CEstimateVariable.VarType.MassFlow, "Mass Flow");
            // Each variable is seeded with the current value from the stream or phase, so
            // estimates start from the port's present state.
            mVariables[0].Variable = PrtFlowStream.MassFlowrate;

            mVariables[1] = new CEstimateVariable (this, CEstimateVariable.VarType.Pressure, "Pressure");
            mVariables[1].Variable = Phs.Pressure;

            mVariables[2] = new CEstimateVariable (this, CEstimateVariable.VarType.Temperature, "Temperature");
            mVariables[2].Variable = Phs.Temperature;
            
            mVariables[3] = new CEstimateVariable (this, CEstimateVariable.VarType.Enthalpy, "Enthalpy");
            mVariables[3].Variable = Phs.Enthalpy;
            
            mVariables[4] = new CEstimateVariable (this, CEstimateVariable.VarType.MolWt, "Mol. Wt.");
            mVariables[4].Variable = Phs.MolecularWeight;
            
            // Set up the variables for the composition.
            for (  i = 0 ;  i <  NumberOfCompounds  ;  i++  ) {
               // All composition variables share one label, so TypeIndex below is what tells them
               // apart.
               mVariables[5 + i] = new CEstimateVariable (this, CEstimateVariable.VarType.MassFrac, "Cmp Mass Frac.");
               mVariables[5 + i].Variable = Phs.ComponentMassFractions[i];
               // Records the compound position i, so slot 5 + i maps back to
               // ComponentMassFractions[i].
               mVariables[5 + i].TypeIndex = i;
            }
         }
         catch (Exception error1) {
			// Any failure, including a missing phase or stream, is rethrown with the resource
			// message and the original as inner exception. mVariables may then be only partly
			// filled.
			throw new Exception (AHResources.Resources.FailedToCreateVars, error1);
			}
      }

      // New pressure estimate, damped towards the proposed value from the history.
      internal double NewPressureFromHistory (double Proposed)
      {
         CNetworkPortError LastHistEntry = null;
         double New = RealValue.FEMPTY;

         try {
            // A choked boundary always returns its pressure specification, ignoring Proposed and
            // the history.
            if (IsChokedBoundary)
               return PressureSpec;
            
            // With fewer than three history entries there is too little history to damp against,
            // so Proposed is returned unchanged.
            if (mErrorHistory.Count < 3) {
               New = Proposed;
            }
            else {
               // Uses the second-to-last entry, not the newest one, as the base pressure.
               LastHistEntry = (CNetworkPortError)mErrorHistory[mErrorHistory.Count - 2];
               // Moves from that entry's pressure toward Proposed by InnerDamper. For example,
               // base 100, Proposed 120 and damper 0.5 give 100 + 0.5 × 20 = 110. A damper of 1
               // returns Proposed, and 0 returns the base.
               New = LastHistEntry.Pressure + mSolver.InnerDamper * (Proposed - LastHistEntry.Pressure);
            }
            
            return New;
         }
         catch (Exception error1) {
            throw error1;
         }
      }

      #region Public Properties

      /// <summary>
      /// The absolute network error.
      /// </summary>
      internal double AbsNetworkError
      {
         get
         {
            try
            {
               return mAbsNetworkError;
            }
            catch (Exception error1)
            {
               throw error1;
            }
         }
         set
         {
            try
            {
               mAbsNetworkError = value;
            }
            catch (Exception error1)
            {
               throw error1;
            }
         }
      }

      internal double ChokeEnthalpy
      {
         get
         {
            try
            {
               return mChokeEnthalpy;
            }
            catch (Exception error1)
            {
               throw error1;
            }
         }
         set
         {
            try
            {
               mChokeEnthalpy = value;
            }
            catch (Exception error1)
            {
               throw error1;
            }
         }
      }

      internal double ChokePressure
      {
         get
         {
            try
            {
               return mChokePressure;
            }
            catch (Exception error1)
            {
               throw error1;
            }
         }
         set
         {
            try
            {
               mChokePressure = value;
            }
            catch (Exception error1)
            {
               throw error1;
            }
         }
      }

      /// <summary>
      /// Returns the live list, not a copy; callers add CNetworkPortError entries through it, and
      /// there is no setter.
      /// </summary>
      internal System.Collections.ArrayList ErrorHistory
      {
         get
         {
            try
            {
               return mErrorHistory;
            }
            catch (Exception error1)
            {
               throw error1;
            }
         }
      }

      internal bool HasMassEstimate
      {
         get
         {
            try
            {
               return mHasMassEstimate;
            }
            catch (Exception error1)
            {
               throw error1;
            }
         }
         set
         {
            try
            {
               mHasMassEstimate = value;
            }
            catch (Exception error1)
            {
               throw error1;
            }
         }
      }

      internal int Index
      {
         get
         {
            try
            {
               return mIndex;
            }
            catch (Exception error1)
            {
               throw error1;
            }
         }
         set
         {
            try
            {
               mIndex = value;
            }
            catch (Exception error1)
            {
               throw error1;
            }
         }
      }

      /// <summary>
      /// Whether this port is a choked boundary.
      /// </summary>
      /// <value>Put or Get a boolean value.</value>
      internal bool IsChokedBoundary
      {
         // When true, NewPressureFromHistory returns PressureSpec directly.
         get
         {
            try
            {
               return mIsChokedBoundary;
            }
            catch (Exception error1)
            {
               throw error1;
            }
         }
         set
         {
            try
            {
               mIsChokedBoundary = value;
            }
            catch (Exception error1)
            {
               throw error1;
            }
         }
      }


      internal double KineticEnthalpy
      {
         get
         {
            try
            {
               return mKineticEnthalpy;
            }
            catch (Exception error1)
            {
               throw error1;
            }
         }
         set
         {
            try
            {
               mKineticEnthalpy = value;
            }
            catch (Exception error1)
            {
               throw error1;
            }
         }
      }

      internal double Kludge
      {
         get
         {
            try
            {
               return mKludge;
            }
            catch (Exception error1)
            {
               throw error1;
            }
         }
         set
         {
            try
            {
               mKludge = value;
            }
            catch (Exception error1)
            {
               throw error1;
            }
         }
      }

      /// <summary>
      /// Error of the newest history entry.
      /// </summary>
      internal double LastError
      {
         get
         {
            double Last = RealValue.FEMPTY;

            try
            {
               // With an empty history the result stays RealValue.FEMPTY.
               if (mErrorHistory.Count > 0)
               {
                  // Entries are cast to CNetworkPortError, so any other type in the list makes
                  // this getter throw InvalidCastException.
                  Last = ((CNetworkPortError)mErrorHistory[mErrorHistory.Count - 1]).Error;
               }
               return Last;
            }
            catch (Exception error1)
            {
               throw error1;
            }
         }
      }

      internal double LastNonZeroFlow
      {
         get
         {
            try
            {
               return mLastNonZeroFlow;
            }
            catch (Exception error1)
            {
               throw error1;
            }
         }
         set
         {
            try
            {
               mLastNonZeroFlow = value;
            }
            catch (Exception error1)
            {
               throw error1;
            }
         }
      }

      internal IPort Port
      {
         get
         {
            try
            {
               return mPort;
            }
            catch (Exception error1)
            {
               throw error1;
            }
         }
      }

      internal string Name
      {
         get
         {
            try
            {
               return mName;
            }
            catch (Exception error1)
            {
               throw error1;
            }
         }
         set
         {
            try
            {
               mName = value;
            }
            catch (Exception error1)
            {
               throw error1;
            }
         }
      }

      internal double Pressure
      {
         get
         {
            try
            {
               return mPressure;
            }
            catch (Exception error1)
            {
               throw error1;
            }
         }
         set
         {
            try
            {
               mPressure = value;
            }
            catch (Exception error1)
            {
               throw error1;
            }
         }
      }

      /// <summary>
      /// Starts as RealValue.FEMPTY; for a choked boundary it is the pressure
      /// NewPressureFromHistory returns.
      /// </summary>
      internal double PressureSpec
      {
         get
         {
            try
            {
               return mPressureSpec;
            }
            catch (Exception error1)
            {
               throw error1;
            }
         }
         set
         {
            try
            {
               mPressureSpec = value;
            }
            catch (Exception error1)
            {
               throw error1;
            }
         }
      }

      /// <summary>
      /// The energy specification (enthalpy) for this port.
      /// </summary>
      internal double EnthalpySpec
      {
         // Starts at 0 because the constructor does not set it, as with the other energy specs
         // below.
         get
         {
            try
            {
               return mEnthalpySpec;
            }
            catch (Exception error1)
            {
               throw error1;
            }
         }
         set
         {
            try
            {
               mEnthalpySpec = value;
            }
            catch (Exception error1)
            {
               throw error1;
            }
         }
      }

      /// <summary>
      /// The energy specification entropy for this port.
      /// </summary>
      internal double EntropySpec
      {
         get
         {
            try
            {
               return mEntropySpec;
            }
            catch (Exception error1)
            {
               throw error1;
            }
         }
         set
         {
            try
            {
               mEntropySpec = value;
            }
            catch (Exception error1)
            {
               throw error1;
            }
         }
      }

      /// <summary>
      /// The energy specification (temperature) for this port.
      /// </summary>
      internal double TemperatureSpec
      {
         get
         {
            try
            {
               return mTemperatureSpec;
            }
            catch (Exception error1)
            {
               throw error1;
            }
         }
         set
         {
            try
            {
               mTemperatureSpec = value;
            }
            catch (Exception error1)
            {
               throw error1;
            }
         }
      }

      /// <summary>
      /// The energy specification (vapour fraction) for this port.
      /// </summary>
      internal double VapourFractionSpec
      {
         get
         {
            try
            {
               return mVapourFractionSpec;
            }
            catch (Exception error1)
            {
               throw error1;
            }
         }
         set
         {
            try
            {
               mVapourFractionSpec = value;
            }
            catch (Exception error1)
            {
               throw error1;
            }
         }
      }

      internal double RelNetworkError
      {
         get
         {
            try
            {
               return mRelNetworkError;
            }
            catch (Exception error1)
            {
               throw error1;
            }
         }
         set
         {
            try
            {
               mRelNetworkError = value;
            }
            catch (Exception error1)
            {
               throw error1;
            }
         }
      }

      /// <summary>
      /// Stores and returns the array reference itself, so changes through either side are shared.
      /// </summary>
      internal double[] CompSpec
      {
         get
         {
            try
            {
               return mCompSpec;
            }
            catch (Exception error1)
            {
               throw error1;
            }
         }
         set
         {
            try
            {
               mCompSpec = value;
            }
            catch (Exception error1)
            {
               throw error1;
            }
         }
      }

      /// <summary>
      /// Returns the array CreateVariables built, or null before that call; callers index it by the
      /// fixed layout: 0 mass flow, 1 pressure, 2 temperature, 3 enthalpy, 4 molecular weight, then
      /// compounds.
      /// </summary>
      internal CEstimateVariable[] Variables
      {
         get
         {
            try
            {
               return mVariables;
            }
            catch (Exception error1)
            {
               throw error1;
            }
         }
      }

      /// <summary>
      /// The energy specification for this port.
      /// </summary>
      internal EnergySpecType SpecType
      {
         // Reads UnknownSpec until assigned; it selects which of the energy spec properties
         // applies to this port.
         get
         {
            try
            {
               return mSpecType;
            }
            catch (Exception error1)
            {
               throw error1;
            }
         }
         set
         {
            try
            {
               mSpecType = value;
            }
            catch (Exception error1)
            {
               throw error1;
            }
         }
      }

      #endregion // Public Properties
   }
}
