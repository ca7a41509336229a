// Stand-in for the host's message-log library (BelneLia.Components.Utilities).
using System.Collections.Generic;

namespace BelneLia.Components.Utilities
{
    public enum MessageLogType
    {
        mltInformation,
        mltWarning,
        mltError,
        mltFatal,
        mltBegin,
        mltEnd,
        mltCheckpoint
    }

    public interface IMessageLog
    {
        void Add(MessageLogType mType, string Message);
        void Begin(string Message);
        void Clear();
        void End();
        int GetCount();
        int GetCount(MessageLogType mType);
    }

    public interface IMessageLogView
    {
        void GetMessage(int Index, ref string Message, ref MessageLogType mType);
    }

    /// <summary>Keeps every message with its type, in order.</summary>
    public class MessageLogSimpleCollector : IMessageLog, IMessageLogView
    {
        private readonly List<KeyValuePair<MessageLogType, string>> mMessages = new List<KeyValuePair<MessageLogType, string>>();

        public void Add(MessageLogType mType, string Message)
        {
            mMessages.Add(new KeyValuePair<MessageLogType, string>(mType, Message));
        }

        public void Begin(string Message)
        {
            Add(MessageLogType.mltBegin, Message);
        }

        public void Clear()
        {
            mMessages.Clear();
        }

        public void End()
        {
            Add(MessageLogType.mltEnd, "");
        }

        public int GetCount()
        {
            return mMessages.Count;
        }

        public int GetCount(MessageLogType mType)
        {
            return mMessages.FindAll(m => m.Key == mType).Count;
        }

        public void GetMessage(int Index, ref string Message, ref MessageLogType mType)
        {
            Message = mMessages[Index].Value;
            mType = mMessages[Index].Key;
        }
    }

    /// <summary>Keeps only the number of messages of each type.</summary>
    public class MessageLogSink : IMessageLog
    {
        private readonly int[] mCounts = new int[7];

        public void Add(MessageLogType mType, string Message)
        {
            mCounts[(int)mType]++;
        }

        public void Begin(string Message)
        {
            Add(MessageLogType.mltBegin, Message);
        }

        public void Clear()
        {
            System.Array.Clear(mCounts, 0, mCounts.Length);
        }

        public void End()
        {
            Add(MessageLogType.mltEnd, "");
        }

        public int GetCount()
        {
            int total = 0;
            foreach (int count in mCounts)
            {
                total += count;
            }
            return total;
        }

        public int GetCount(MessageLogType mType)
        {
            return mCounts[(int)mType];
        }
    }
}
