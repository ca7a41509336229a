// Stand-in for the hydraulics host's solver framework (BelneLia.Hydraulics.Framework): the solver base classes, the
// network analysis a solver asks of the host, and the status and message plumbing between them.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BelneLia.Components.Utilities;
using BelneLia.Hydraulics.PropertyUtilities;

namespace BelneLia.Hydraulics.Framework
{
    public interface ISolverStatus
    {
        string Message { get; }
    }

    public delegate void SolverStatusHandler(object sender, ISolverStatus status);

    public enum SolverMessageTypeEnum
    {
        INFORMATION = 0, sNotification = 0, sNormal = 0,
        WARN = 1, sWarning = 1,
        ERROR = 2
    }

    /// <summary>The log in which the host keeps a solver's messages.</summary>
    public class HYSYSMessageLog : MessageLogSimpleCollector
    {
        public HYSYSMessageLog(CSolver solver)
        {
        }
    }

    public interface ISolverSS
    {
        Network Network { get; set; }
        IPhysicalPropertyPackage Thermo { get; set; }
        SolverStatusHandler SolverStatusUpdate { get; set; }
        void SetSolverUnitOpLocally(string XMLName);
        void Initialise(ArrayList MyEstimates);
        bool IsValid(ref string WhatsUpDoc);
        bool IsSolvable(ref string WhatsUpDoc);
        void Solve();
    }

    public abstract class CSolver
    {
        protected Data.Properties propertyCollection;
        protected Data.Properties solverStatus;
        protected IMessageLog mIMessages;
        protected IPhysicalPropertyPackage mThermo;
        protected bool mIsBlackOilSupported;
        protected bool mIsCompositionalSupported;
        protected int mPhasesSupported;
        protected bool mIsPVTTableSupported;

        /// <summary>What the host knows of each unit operation when a solver analyses the network.</summary>
        public class ObjectAnalysisStatus
        {
            public bool Excluded;
            public bool SeePressure;
            public int[] ConArray;
            public bool IsBoundary;
            public bool PVPortError;
        }

        public Network Network { get; set; }

        public IPhysicalPropertyPackage Thermo
        {
            get { return mThermo; }
            set { mThermo = value; }
        }

        public IMessageLog IMessages
        {
            get { return mIMessages; }
        }

        /// <summary>The settings the host shows and edits.</summary>
        public Data.Properties PropertyCollection
        {
            get { return propertyCollection; }
        }

        /// <summary>The status the host shows.</summary>
        public Data.Properties SolverStatus
        {
            get { return solverStatus; }
        }

        public abstract string SolverName { get; }

        public virtual SolverStatusHandler SolverStatusUpdate { get; set; }

        public abstract void InletOptions(ref PortDirectionEnum[] inlets);

        public abstract void OutletOptions(ref PortDirectionEnum[] outlets);

        public abstract bool IsValid(ref string WhatsUpDoc);

        public abstract void Solve();

        /// <summary>The host's hook, called as a solve progresses.</summary>
        public virtual void DoCallBack()
        {
        }

        public void UpdateStatus(ISolverStatus status)
        {
            SolverStatusUpdate?.Invoke(this, status);
        }

        /// <summary>Refuses a missing network or property package.</summary>
        public virtual bool IsSolvable(ref string WhatsUpDoc)
        {
            string missing = Network == null ? "The solver has no network" : mThermo == null ? "The solver has no property package" : null;
            if (missing != null)
            {
                DiagnosticMessage(missing, SolverMessageTypeEnum.ERROR, "Network", false, true);
                WhatsUpDoc = WhatsUpDoc + '\n' + missing;
            }
            return missing == null;
        }

        public void DiagnosticMessage(string MsgTxt, SolverMessageTypeEnum msgType, string MsgCategory, bool addTrace, bool addMsgLog)
        {
            if (addMsgLog && mIMessages != null)
            {
                mIMessages.Add(msgType == SolverMessageTypeEnum.ERROR ? MessageLogType.mltError
                    : msgType == SolverMessageTypeEnum.WARN ? MessageLogType.mltWarning : MessageLogType.mltInformation, MsgTxt);
            }
            if (addTrace)
            {
                System.Diagnostics.Trace.WriteLine(MsgTxt, MsgCategory);
            }
        }

        protected ObjectAnalysisStatus[] GetUnitOperationStatus(IUnitOpCollection unitOps)
        {
            List<UnitOp> ops = unitOps.ToList();
            ObjectAnalysisStatus[] stats = new ObjectAnalysisStatus[unitOps.Count];
            for (int i = 0; i < unitOps.Count; i++)
            {
                UnitOp op = unitOps[i];
                ObjectAnalysisStatus stat = new ObjectAnalysisStatus
                {
                    Excluded = op.Ignore,
                    SeePressure = true,
                    ConArray = new int[op.PortCollection.Count]
                };
                for (int j = 0; j < op.PortCollection.Count; j++)
                {
                    IUnitOp other = null;
                    op.GetConnectedUnitOp(j, ref other);
                    stat.ConArray[j] = other == null ? -32767 : ops.IndexOf((UnitOp)other);
                    if (other == null && op.PortCollection.Item(j).PortType != PortDirectionEnum.Internal)
                    {
                        stat.IsBoundary = true;
                    }
                }
                stat.PVPortError = op.PortCollection.Count(p => p.PortType == PortDirectionEnum.Bidirectional) > 1;
                stats[i] = stat;
            }
            return stats;
        }

        /// <summary>False, with a message, when the unit operations that are not ignored do not form one network.</summary>
        protected bool CheckNetworkLinkage()
        {
            List<UnitOp> ops = Network.UnitOps.Where(u => !u.Ignore).ToList();
            if (ops.Count == 0)
            {
                return true;
            }
            HashSet<IUnitOp> reached = new HashSet<IUnitOp> { ops[0] };
            Queue<IUnitOp> toVisit = new Queue<IUnitOp>(reached);
            while (toVisit.Count > 0)
            {
                IUnitOp op = toVisit.Dequeue();
                for (int j = 0; j < op.PortCollection.Count; j++)
                {
                    IUnitOp other = null;
                    op.GetConnectedUnitOp(j, ref other);
                    if (other != null && !other.Ignore && reached.Add(other))
                    {
                        toVisit.Enqueue(other);
                    }
                }
            }
            if (reached.Count == ops.Count)
            {
                return true;
            }
            DiagnosticMessage("The unit operations do not form one connected network", SolverMessageTypeEnum.ERROR, "Network", false, true);
            return false;
        }
    }

    public abstract class CSolverSS : CSolver, ISolverSS
    {
        /// <summary>Gives every unit operation of the network the steady-state model of its type.</summary>
        public virtual void SetSolverUnitOpLocally(string XMLName)
        {
            foreach (UnitOp op in Network.UnitOps)
            {
                op.SolverUnitOp = op.CreateModel();
            }
        }

        public abstract void Initialise(ArrayList MyEstimates);
    }
}
