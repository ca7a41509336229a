using System;
using AMOS;
using AMOSNonLinear;
using AMOSLinear;
using BelneLia.Components.Utilities;
using System.Runtime.InteropServices;


namespace BelneLia.Hydraulics.SSNetworkSolver
{
    /// <summary>
    /// This class is intended to receive text messages and turn them into a central log that can be 
    /// consumed as appropriate at the top level class.
    /// </summary>
 
    [ComVisible(false)]
    internal class AMOSMessagesHandler : IAMOSMessagesHandler
    {

        private IMessageLog AMOSlog = new  MessageLogSimpleCollector();


        public void WriteToOutputDevice(string s)
        {
            this.AMOSlog.Add(MessageLogType.mltCheckpoint, s);
        }

        public void FlushOutputDevice()
        {
        }


        /// <summary>
        /// Updates the entries in the provided message log with the entries in the AMOS log. This must only be called
        /// at opportune moments when AMOS is NOT generating messages, otherwise the relative order may be
        /// lost in the process of transferring.
        /// </summary>
        /// <param name="Log">The preexisting log to received the new entries.</param>
        /// <returns></returns>
        public Boolean GetMessages(IMessageLog Log )
        {
            IMessageLogView view = null;
            string Message = "";
            MessageLogType thistype = MessageLogType.mltCheckpoint;

            if (this.AMOSlog == null || Log == null)
            {
                return false;
            }
            else
            {
                view = (AMOSlog as IMessageLogView);
                if(view == null)
                {
                    return false;
                }
            }

            for (int i = 0; i < this.AMOSlog.GetCount(); ++i)
            {
                view.GetMessage(i, ref Message, ref thistype);
                Log.Add(thistype, Message);
            }

            this.AMOSlog.Clear();
            return true;
        }
    }
}
