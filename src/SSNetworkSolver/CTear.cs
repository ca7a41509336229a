/*
 * Pairs a mass-flow value with a network port. The parameterless constructor leaves the port
 * unset, while the port constructor requires one. Both properties read and write their fields
 * directly, and constructor failures are rethrown wrapped in a general exception.
 */
using System;

namespace BelneLia.Hydraulics.SSNetworkSolver
{
    internal class CTear
    {
        private BelneLia.Hydraulics.PropertyUtilities.RealValue mMassFlow = null;
        private CNetworkPort mPort = null;

        /// <summary>
        /// Port stays null here, so a caller must assign it before anything that needs a port.
        /// MassFlow starts as a new RealValue.
        /// </summary>
        internal CTear()
        {
            try
            {
                mMassFlow = new BelneLia.Hydraulics.PropertyUtilities.RealValue();
                mPort = null;
            }
            catch (System.Exception exc)
            {
                throw new System.Exception("Object Construction Failure", exc);
            }
        }

        /// <summary>
        /// A null port is rejected with ArgumentNullException before anything is allocated, so that
        /// error is not wrapped like the construction failures below.
        /// </summary>
        internal CTear(CNetworkPort MyPort)
        {
            if (MyPort == null)
            {
                throw new System.ArgumentNullException();
            }
            try
            {
                mMassFlow = new BelneLia.Hydraulics.PropertyUtilities.RealValue();
                mPort = MyPort;
            }
            catch (System.Exception exc)
            {
                throw new System.Exception("Object Construction Error", exc);
            }
        }

        /// <summary>
        /// The getter returns the stored object itself, so changes made through it show up in this
        /// tear. The setter also accepts null.
        /// </summary>
        internal BelneLia.Hydraulics.PropertyUtilities.RealValue MassFlow
        {
            get
            {
                try
                {
                    return mMassFlow;
                }
                catch (System.Exception exc)
                {
                    throw exc;
                }
            }
            set
            {
                try
                {
                    mMassFlow = value;
                }
                catch (System.Exception exc)
                {
                    throw exc;
                }
            }
        }

        /// <summary>
        /// The setter has no null check, unlike the port constructor, so the port can be cleared
        /// after construction.
        /// </summary>
        internal CNetworkPort Port
        {
            get
            {
                try
                {
                    return mPort;
                }
                catch (System.Exception exc)
                {
                    throw exc;
                }
            }
            set
            {
                try
                {
                    mPort = value;
                }
                catch (System.Exception exc)
                {
                    throw exc;
                }
            }
        }
    }
}
