using System;
using BelneLia.Hydraulics.PropertyUtilities;
using BelneLia.Hydraulics.Framework;

namespace BelneLia.Hydraulics.SSNetworkSolver
{
   /// <summary>
   /// A single error history entry for a network port.
   /// </summary>
	internal class CNetworkPortError
	{
		#region Private members
		private double mError;
		private double mPressure;
		protected bool mDisposed;

		#endregion // Private members

		/// <summary>
		/// Constructs an empty CNetworkPortError.
		/// </summary>
		internal CNetworkPortError ()
		{
			// Both values start as RealValue.FEMPTY, the marker this solver tests for "not set",
			// so a fresh entry is not read as a zero error or pressure.
			mError = RealValue.FEMPTY;
			mPressure = RealValue.FEMPTY;
		}

		/// <summary>
		/// CNetworkPortError destructor - disposes of private unmanaged resources.
		/// </summary>
		~ CNetworkPortError ()
		{
			Dispose (false);
		}

		protected virtual void Dispose (bool Disposing)
		{
			if (!mDisposed)
			{
			}
			// The flag is set on every call, so a second Dispose finds mDisposed already true.
			mDisposed = true;
		}

		public void Dispose ()
		{
			Dispose (true);
			/* Since we have a finalizer, tell garbage cleanup to leave us alone. */
			GC.SuppressFinalize (this);
		}

		#region Public Properties

		internal double Error
		{
			get
			{
				try
				{
					return mError;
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
					mError = value;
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

		#endregion // Public Properties
	}
}
