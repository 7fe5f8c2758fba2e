/*
 * Runs the action of the first Match<T> call whose T the target is an instance of. After a match,
 * Match returns a shared DummyMatcher that ignores later Match and MatchNotFound calls and reports
 * IsMatched as true. Until then the instance returns itself, and MatchNotFound hands the target to
 * its action.
 */
using System;

namespace Cyleno.EMS.Common.Reflection
{
    public sealed class TypeMatching : ITypeMatching
    {
        static TypeMatching()
        {
            MatchTarget = new DummyMatcher();
        }

        private static readonly DummyMatcher MatchTarget;

        private sealed class DummyMatcher : ITypeMatching
        {
            public ITypeMatching Match<T>( Action<T> action )
            {
                return this;
            }

            public bool IsMatched()
            {
                return true;
            }

            public void MatchNotFound( Action<object> action )
            {
            }
        }

        public TypeMatching( object target )
        {
            Utils.Assert.ArgumentNotNull( target, "target" );

            _target = target;
        }

        public bool IsMatched()
        {
            return false;
        }

        public void MatchNotFound( Action<object> action )
        {
            action( _target );
        }

        public ITypeMatching Match<T>( Action<T> action )
        {
            // Chained on a string target, Match<string>(a).Match<object>(b) runs only a, because
            // the second call reaches the DummyMatcher.
            if( _target is T )
            {
                action( (T)_target );
                return MatchTarget;
            }

            return this;
        }

        private object _target = null;
    }
}
