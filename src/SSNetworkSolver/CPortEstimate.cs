using System;
using BelneLia.Hydraulics.Framework;

namespace BelneLia.Hydraulics.SSNetworkSolver
{
    /// <summary>
    /// A user's estimate of the mass flow at a port, handed to the solver through Initialise.
    /// </summary>
    public class CPortEstimate
    {
        private IPort mPort;
        private double mMassFlow;

        public CPortEstimate(IPort MyPort, double MyMassFlow)
        {
            mPort = MyPort;
            mMassFlow = MyMassFlow;
        }

        public IPort Port
        {
            get
            {
                return mPort;
            }
            set
            {
                mPort = value;
            }
        }

        /// <summary>
        /// The estimated mass flow, SSConstants.M_EMPTY when there is none.
        /// </summary>
        public double MassFlow
        {
            get
            {
                return mMassFlow;
            }
            set
            {
                mMassFlow = value;
            }
        }
    }
}
