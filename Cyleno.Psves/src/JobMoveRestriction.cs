namespace Cyleno.Psves
{
    /// <summary>
    /// Represents a restriction that blocks a job move.
    /// </summary>
    public class JobMoveRestriction
    {
        /// <summary>
        /// Only this assembly can create restrictions. The id is fixed here, while the other
        /// properties stay null until this assembly sets them.
        /// </summary>
        internal JobMoveRestriction(string id)
        {
            Id = id;
        }

        /// <summary>
        /// Restriction identifier.
        /// </summary>
        public string Id { get; private set; }


        /// <summary>
        /// Restriction description.
        /// </summary>
        public string Description { get; internal set; }


        /// <summary>
        /// Help action.
        /// </summary>
        public string HelpAction { get; internal set; }


        /// <summary>
        /// Object related to the restriction.
        /// </summary>
        public object TargetObject { get; internal set; }
    }
}
