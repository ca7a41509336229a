using System;
using System.Resources;

using BelneLia.Hydraulics.PropertyUtilities;
using BelneLia.Hydraulics.Framework;

namespace BelneLia.Hydraulics.SSNetworkSolver
{
   /// <summary>
   /// Status information reported by the steady-state network solver.
   /// </summary>
   public class SSStatusEventArgs : EventArgs, ISteadyStateSolverStatus
   {
      #region Private members

      private int mInnerLoopIt;
      private double mInnerLoopPressErr;
      private double mInnerLoopEnergyErr;
      private string mMaxInnerErrOp;
      private int mOuterLoopIt;
      private double mOuterLoopErr;
      private string mCurrentOp;
      private string mMessage;

      #endregion // Private members

      /// <summary>
      /// Constructor - sets defaults.
      /// </summary>
      public SSStatusEventArgs()
      {
         mInnerLoopIt = 0;
         // Until a setter runs, each error property returns RealValue.FEMPTY, so compare against
         // that constant to tell an unreported error from a computed one.
         mInnerLoopPressErr = RealValue.FEMPTY;
         mInnerLoopEnergyErr = RealValue.FEMPTY;
         mMaxInnerErrOp = "";
         mOuterLoopIt = 0;
         mOuterLoopErr = RealValue.FEMPTY;
         // Message is not set here, so it stays null until assigned, unlike the other two strings,
         // which start empty.
         mCurrentOp = "";
      }

      #region Public Properties

      /// <summary>
      /// The iteration counter for the inner loop.
      /// </summary>
      /// <value>An int defaulting to 0.</value>
      public int InnerLoopIteration
      {
         get
         {
            return mInnerLoopIt;
         }
         set
         {
            // No check is made here. Negative counts are stored unchanged, and the counter only
            // changes when a caller sets it.
            mInnerLoopIt = value;
         }
      }

      /// <summary>
      /// The highest pressure error for the iteration.
      /// </summary>
      /// <remarks>This value is relative, which means that an error of .001 is an 0.1% error.</remarks>
      /// <value>A double value representing the pressure error.</value>
      public double InnerLoopPressureError
      {
         get
         {
            return mInnerLoopPressErr;
         }
         set
         {
            // Stored as given, with no conversion or range check. As a relative value, 0.025 means
            // a 2.5% pressure error.
            mInnerLoopPressErr = value;
         }
      }

      /// <summary>
      /// The highest enthalpy error for the iteration.
      /// </summary>
      /// <value>A double representing the enthalpy error.</value>
      public double InnerLoopEnergyError
      {
         get
         {
            return mInnerLoopEnergyErr;
         }
         set
         {
            mInnerLoopEnergyErr = value;
         }
      }

      /// <summary>
      /// The node with the largest error - often an indicator of a trouble area.
      /// </summary>
      /// <value>A string with the name of the node.</value>
      public string MaxInnerErrorUnitOp
      {
         get
         {
            return mMaxInnerErrOp;
         }
         set
         {
            // A null assignment is kept, so this can return null despite the empty default.
            mMaxInnerErrOp = value;
         }
      }

      /// <summary>
      /// The iteration counter for the Outer loop - the Material Balance loop.
      /// </summary>
      /// <value>An int defaulting to 0.</value>
      public int OuterLoopIteration
      {
         get
         {
            return mOuterLoopIt;
         }
         set
         {
            // Set independently of the inner counter. Neither property resets the other.
            mOuterLoopIt = value;
         }
      }

      /// <summary>
      /// The highest network error for the iteration.
      /// </summary>
      /// <value>A double representing the network error.</value>
      public double OuterLoopError
      {
         get
         {
            return mOuterLoopErr;
         }
         set
         {
            mOuterLoopErr = value;
         }
      }

      /// <summary>
      /// The name of the current unit operation being solved.
      /// </summary>
      /// <value>A string containing the current operation.</value>
      public string CurrentUnitOp
      {
         get
         {
            return mCurrentOp;
         }
         set
         {
            mCurrentOp = value;
         }
      }

      /// <summary>
      ///   <para>
      ///   The status message to be presented to the user when the status event is triggered.
      ///   </para>
      /// </summary>
      public string Message
      {
         get
         {
            return mMessage;
         }
         set
         {
            mMessage = value;
         }
      }

      #endregion // Public Properties
   }
}
