/*
 * Carries the details of a change to conditions in an event: the kind of change, the condition
 * affected and an integer of extra information. All constructors chain to the three-argument one.
 * The parameterless form describes a Total change with no condition and zero info.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Korzh.EasyQuery
{
    public class ConditionsChangeEventArgs : EventArgs
    {
        private ChangeType what;
        private Condition condition;
        private int info;

        public ChangeType What
        {
            get { return what; }
            set { what = value; }
        }

        public Condition Condition
        {
            get { return condition; }
            set { condition = value; }
        }

        public int Info
        {
            get { return info; }
            set { info = value; }
        }

        public ConditionsChangeEventArgs(ChangeType what, Condition condition, int info)
        {
            this.what = what;
            this.condition = condition;
            this.info = info;
        }

        /// <summary>
        /// Leaves Info at 0 when the caller has no extra information.
        /// </summary>
        public ConditionsChangeEventArgs(ChangeType what, Condition condition) : this(what, condition, 0)
        {

        }

        public ConditionsChangeEventArgs() : this(ChangeType.Total, null, 0)
        {

        }

        /// <summary>
        /// Created once with the type, so every read of Default returns this same object holding
        /// Total, null and 0.
        /// </summary>
        private static ConditionsChangeEventArgs _defaultArgs = new ConditionsChangeEventArgs();
        public static ConditionsChangeEventArgs Default { get { return _defaultArgs; } } 
    }
}
