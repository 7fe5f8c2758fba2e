/*
 * Compiles lists of wildcard strings into WildcardPattern objects, using options fixed at
 * construction; IncludeParameter and ExcludeParameter differ only in whether Match uses the
 * include test or the exclude test from WildcardUtils.
 */
using System.Management.Automation;
using Cyleno.Psves.Helpers;

namespace Cyleno.Psves
{
	internal abstract class WildcardsListParameter
	{
		internal WildcardsListParameter(WildcardOptions wildcardOpt = WildcardOptions.IgnoreCase)
		{
			_wildcardOptions = wildcardOpt;
		}

		protected WildcardPattern[] Pattern
		{
			get { return _wildcards; }
		}

		/// <summary>
		/// Must run before Wildcard or Match is used; it replaces both arrays and builds one
		/// pattern per string, in the same order.
		/// </summary>
		internal void InitParameter(string[] wildcardList)
		{
			_wildcardStrings = wildcardList;
			_wildcards = new WildcardPattern[_wildcardStrings.Length];
			for (int i = 0; i < _wildcardStrings.Length; i++)
			{
				_wildcards[i] = new WildcardPattern(_wildcardStrings[i], _wildcardOptions);
			}
		}

		internal string[] Wildcard
		{
			// Returns a copy, so callers cannot change the stored strings.
			get { return (string[])_wildcardStrings.Clone(); }
		}

		internal bool NotMatch(string name)
		{
			// Plain negation of the subclass's Match.
			return !Match(name);
		}

		internal abstract bool Match(string name);
		private string[] _wildcardStrings;
		private WildcardPattern[] _wildcards;
		WildcardOptions _wildcardOptions;
	}

	internal sealed class IncludeParameter : WildcardsListParameter
	{
		internal IncludeParameter(WildcardOptions wildcardOpt)
			: base(wildcardOpt)
		{ }

		internal override bool Match(string name)
		{
			return WildcardUtils.MatchInclude(name, Pattern);
		}
	}

	internal sealed class ExcludeParameter : WildcardsListParameter
	{
		internal ExcludeParameter(WildcardOptions wildcardOpt)
			: base(wildcardOpt)
		{ }

		internal override bool Match(string name)
		{
			return WildcardUtils.MatchExclude(name, Pattern);
		}
	}
}
