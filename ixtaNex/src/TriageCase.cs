using System;

using ixtaNex.Collectors;

namespace ixtaNex
{
	/// <summary>
    /// Encapsulates a triage case to be published.
	/// </summary>
     public class TriageCase:IComparable
     {
        public String triageId;         //Public member variable: Triage Id
        public DateTime date;           //Public member variable: Date
        public Target target;           //Public member variable: Targer (the machine we watching over)
        public String logMsg;           //Public member variable: log message
        public String[] args;           //Public member variable: argument listing

        //Constructs a triage case.
        public TriageCase(String triageId, DateTime d, Target t, String msg, String[] args)
        {
            this.triageId = triageId;
            this.date = d;
            this.target = t;
            this.logMsg = msg;
            this.args = args;
        }

        //Compares one triage case to another one
        /**
         * Compare for sorting.
         */
        public int CompareTo(Object obj)
        {
            TriageCase tc = (TriageCase)obj;
            // Negated so that sorting puts the newest case first. An argument of another type
            // makes the cast throw, and null throws on tc.date.
            return -this.date.CompareTo(tc.date);
        }
     }
}
