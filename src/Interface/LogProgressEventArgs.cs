/*
 * Event data carrying a progress percentage that is set once in the constructor and read-only
 * afterwards.
 */
using RensaTo.Interface.ATS;
using System;

namespace RensaTo.Interface
{
    public class LogProgressEventArgs : EventArgs
    {
        public int ProgressPercent { get; private set; }

        public LogProgressEventArgs(int progress)
        {
            ProgressPercent = progress;
        }
    }
}
