/*
 * Holds one estimate variable for the steady-state network solver: a description, the owning
 * network port, a value category with an index, a tear flag, a variable index and a reference to
 * an IRealValue. The Value property reads and writes through that IRealValue reference rather than
 * storing a number itself. Equality compares description, port identity, category and the current
 * wrapped value. The hash uses only description, port and category. Dispose only records that it
 * ran and has no resources to release.
 */
using System;
using BelneLia.Hydraulics;
using BelneLia.Hydraulics.PropertyUtilities;

namespace BelneLia.Hydraulics.SSNetworkSolver
{
    internal class CEstimateVariable: IDisposable
    {
        // Enumerated type of variable (to help in EstimateVariableList)
        internal enum VarType
        {
            Unknown = -1,
            MassFlow = 0,
            Pressure = 1,
            Temperature = 2,
            Enthalpy = 3,
            MolWt = 4,
            MassFrac = 5
        }

        /// <summary>
        /// Starts as an empty string but can be set to null through the third constructor or the
        /// setter.
        /// </summary>
        private string mDescription;
        private bool   mIsTear;
        private CNetworkPort mPort;
        private VarType mType;
        private long mTypeIndex;
        /// <summary>
        /// Stays null after every constructor until a caller assigns Variable, so Value cannot be
        /// used before that assignment.
        /// </summary>
        private IRealValue mVariable;
        private long mVarIndex;
        // Standard IDisposable pattern member field
        protected Boolean mDisposed;


        #region Constructors

        // Standard Constructor
        internal CEstimateVariable()
        {
            try
            {
                mDescription = "";
                mPort = null;
                // Every constructor starts TypeIndex at this same negative value, while VarIndex
                // and IsTear keep their defaults of 0 and false.
                mTypeIndex = -32767L;
                mType = VarType.Unknown;
                mVariable = null;
            }
            catch (Exception e)
            {
                throw new Exception(AHResources.Resources.CEstVarConstructorFail, e);
            }
        }


        // General Constructor
        internal CEstimateVariable(CNetworkPort MyPort)
        {
            if (MyPort == null)
            {
                // Thrown before the try block, so the caller gets the ArgumentNullException itself
                // rather than the wrapped constructor-failure exception.
                throw new ArgumentNullException();
            }

            try
            {
                mDescription = "";
                mPort = MyPort;
                mType = VarType.Unknown;
                mTypeIndex = -32767L;
                mVariable = null;
            }
            catch (Exception e)
            {
                throw new Exception(AHResources.Resources.CEstVarConstructorFail, e);
            }
        }


        // Constructor
        internal CEstimateVariable(CNetworkPort MyPort, VarType MyType, string MyDesc)
        {
            if (MyPort == null)
            {
                throw new ArgumentNullException();
            }

            try
            {
                // Stored exactly as given, including null.
                mDescription = MyDesc;
                mPort = MyPort;
                mType = MyType;
                mTypeIndex = -32767L;
                mVariable = null;
            }
            catch (Exception e)
            {
                throw new Exception(AHResources.Resources.CEstVarConstructorFail, e);
            }
        }

        #endregion


        #region Destructor

        // Standard IDisposable implementations

        // Destructor
        ~CEstimateVariable()
        {
            // Finalizer calls Dispose(false)
            Dispose(false);
        }


        // Implements IDisposable
        protected virtual void Dispose(Boolean Disposing)
        {
            // Check to see if Dispose() has already been called
            if (!this.mDisposed)
            {
            }

            // Set whether or not the object was already disposed, so repeated calls have no
            // further effect.
            mDisposed = true;
        }


        // Another standard IDisposable implementation

        // Implements IDisposable
        public void Dispose()
        {
            // After Dispose(true), SuppressFinalize keeps the finalizer from running
            // Dispose(false) a second time.
            Dispose(true);
            // Take yourself off the finalization queue to prevent finalization code for this object from executing a second time
            System.GC.SuppressFinalize(this);
        }

        #endregion


        #region Public operators and methods

        public static Boolean operator == (CEstimateVariable x, CEstimateVariable y)
        {
            // Casting to object avoids calling this operator again. Two nulls compare equal, and
            // exactly one null compares unequal.
            if ((object)x == null | (object)y == null)
            {
                return ((object)x == (object)y);
            }

            try
            {
                if (x.Description != y.Description)
                {
                    return false;
                }
                // Ports match only when both refer to the same object, whatever CNetworkPort's own
                // Equals does.
                if (!ReferenceEquals(x.Port, y.Port))
                {
                    return false;
                }
                if (x.Type != y.Type)
                {
                    return false;
                }
                // Compares boxed doubles, so two unset Variables count as equal, and one unset
                // Variable against a set one counts as unequal. Because Double.Equals treats NaN
                // as equal to NaN, two variables both at NaN compare equal here, unlike with the
                // == operator on doubles.
                if (!Equals(x.Variable?.Value, y.Variable?.Value))
                {
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                throw new Exception(AHResources.Resources.CEstVarEqualFail, e);
            }
        }


        /// <summary>
        /// Mirrors == check for check, so for any pair it returns the exact opposite.
        /// </summary>
        public static Boolean operator != (CEstimateVariable x, CEstimateVariable y)
        {
            if ((object)x == null | (object)y == null)
            {
                return ((object)x != (object)y);
            }

            try
            {
                if (x.Description != y.Description)
                {
                    return true;
                }
                if (!ReferenceEquals(x.Port, y.Port))
                {
                    return true;
                }
                if (x.Type != y.Type)
                {
                    return true;
                }
                if (!Equals(x.Variable?.Value, y.Variable?.Value))
                {
                    return true;
                }

                return false;
            }
            catch (Exception e)
            {
                throw new Exception(AHResources.Resources.CEstVarNotEqualFail, e);
            }
        }


        public override Boolean Equals(Object obj)
        {
            if (obj == null)
            {
                return false;
            }

            try
            {
                // When obj is not a CEstimateVariable, the cast yields null and the operator
                // returns false, because this is never null.
                return this == (obj as CEstimateVariable);
            }
            catch (Exception e)
            {
                throw new Exception(AHResources.Resources.CEstVarEqualsMethodFail, e);
            }
        }


        public override int GetHashCode()
        {
            try
            {
                // Leaves out the wrapped value, so objects that are equal under == still hash
                // alike even though their value can change. A null description throws here, and
                // the catch wraps that exception.
                return mDescription.GetHashCode() ^ (mPort == null ? 0 : mPort.GetHashCode()) ^ mType.GetHashCode();
            }
            catch (Exception e)
            {
                throw new Exception(AHResources.Resources.CEstVarHashError, e);
            }
        }

        #endregion


        #region Properties

        internal string Description
        {
            get {
                return mDescription;
            }
            set {
                mDescription = value;
            }
        }


        internal bool IsTear
        {
            get {
                return mIsTear;
            }
            set {
                mIsTear = value;
            }
        }


        internal CNetworkPort Port
        {
            get {
                return mPort;
            }
            set {
                mPort = value;
            }
        }


        internal VarType Type
        {
            get {
                return mType;
            }
            set {
                mType = value;
            }
        }


        internal long TypeIndex
        {
            get {
                return mTypeIndex;
            }
            set {
                mTypeIndex = value;
            }
        }


        /// <summary>
        /// Both accessors go straight to the wrapped IRealValue and throw while Variable is
        /// unassigned. Setting Value changes the shared object, which any other holder of the same
        /// reference also sees.
        /// </summary>
        internal double Value
        {
            get {
                return mVariable.Value;
            }
            set {
                mVariable.Value = value;
            }
        }


        internal IRealValue Variable
        {
            get {
                return mVariable;
            }
            set {
                mVariable = value;
            }
        }


        internal long VarIndex
        {
            get {
                return mVarIndex;
            }
            set {
                mVarIndex = value;
            }
        }

        #endregion
    }
}
