/*
 * Small static helpers tagged with ScriptRootFunction, plus two wrapper types handed out by
 * NewListExpressions and NewFormattedString. ListExpressions wraps one list and offers chainable
 * steps (Find, Sort, Best, GetAtIndex, GetRandom, Evaluate, EvaluateSelected), each judging string
 * conditions through Expression.EvalBool against an EvalContext. The element under test is bound
 * to the variable x, and a comparison partner to y. Each step swaps in a new list or sets a
 * selection or flag, then returns the same instance, so callers chain steps and read List, Count,
 * Selected or EvaluationResult at the end.
 */
using UnityEngine;
using static NorviVan.Expression;
using System.Collections.Generic;

namespace NorviVan
{
	public static class ExpressionFunctions
	{
		[ScriptRootFunction("")]
		public static int ToInt( float value )
		{
			// The cast truncates toward zero, so 2.7f gives 2 and -2.7f gives -2.
			return (int)value;
		}

		//check the value inclusively, between low and high values inclusively
		[ScriptRootFunction("")]
		public static bool InRange(long v, long low, long high)
		{ 
			// When low is greater than high, no v can satisfy both tests, so the result is false.
			return ( v >= low && v <= high );
		}

		[ScriptRootFunction("")]
		public static ListExpressions<T> NewListExpressions<T>( List<T> list, EvalContext context = null ) => new ListExpressions<T>( list, context );

        [ScriptRootFunction("")]
        public static StringFormatted.Builder NewFormattedString(string text ) => new StringFormatted.Builder( text );

        [ScriptRootFunction("")]
        public static List<string> ExtractList(string listString)
        {
			var list = new List<string>();
			if ( string.IsNullOrEmpty( listString ) )
				return list;

			// Empty pieces are dropped by the split, blank ones by the check below, and the rest
			// are trimmed: "a, b,,  ,c" gives ["a", "b", "c"]; null or "" gives an empty list.
			foreach( var item in listString.Split( ',', System.StringSplitOptions.RemoveEmptyEntries ) )
			{
				if ( string.IsNullOrWhiteSpace( item ) )
					continue;

				list.Add( item.Trim() );
			}

			return list;
        }

        [ScriptRootFunction( "" )]
        public static string FormatStatusEffect( string statusEffect )
        {
            // Opens a link tag carrying the effect id, then a style tag chosen by the id, for
            // example "bleed" gives <link="statusEffect/bleed"><style=kw-bleed>; unmatched ids get
            // the plain kw style, and FormatStatusEffectEnd closes both tags in reverse order.
            string result = "<link=\"statusEffect/" + statusEffect + "\">";
            if(statusEffect == "bleed")
            {
                result += "<style=kw-bleed>";
            }
            else if ( statusEffect == "poison" )
            {
                result += "<style=kw-poison>";
            }
            else if ( statusEffect == "cw.focus_total" )
            {
                result += "<style=kw-focus>";
            }
            else if ( statusEffect == "cw.protection" )
            {
                result += "<style=kw-prot>";
            }
            else
            {
                result += "<style=kw>";
            }

			return result;
		}

		[ScriptRootFunction( "" )]
		public static string FormatStatusEffectEnd()
        {
			return "</style></link>";
		}
	}

	public class ListExpressions<T>
	{
		private List<T> list;
		public List<T> List
		{
			get
			{
				return list;
			}
			private set
			{
				list = value;
			}
		}

        public int Count => list?.Count ?? 0;

		private T selected;

		public T Selected
        {
			get
            {
				// A value stored by GetAtIndex or GetRandom wins; without one, a list of exactly
				// one element yields that element, and anything else yields default(T).
				if ( selected != null )
					return selected;

				if ( list?.Count == 1 )
					return list[0];

				return default;

			}
			private set
            {
				selected = value;
            }
        }

		public bool evaluationResult;
		public bool EvaluationResult
		{
			get
			{
				return evaluationResult;
			}
			private set
			{
				evaluationResult = value;
			}
		}

		private EvalContext context;

		public ListExpressions( List<T> list, EvalContext context = null )
		{
			List = list;
			this.context = context;
		}

		public ListExpressions<T> Find( string condition, EvalContext context = null )
		{
			var localContext = ResolveContext( context );

			// FindAll builds a new list, so the list originally passed in is left untouched; each
			// element is bound as x before its condition is evaluated.
			List = List.FindAll( ( T x ) =>
			{
				localContext.SetVar( "x", x );
				return new Expression( condition ).EvalBool( localContext );
			} );

			// x is removed afterwards so the binding does not stay in a context shared with later
			// steps or callers.
			localContext.RemoveVar( "x" );

			return this;
		}

		public ListExpressions<T> Sort( string condition, EvalContext context = null )
		{
			if(List.Count < 2 )
				return this;

			var localContext = ResolveContext( context );

			var sortedList = new List<T>();

			// Insertion sort: each element is put before the first already-sorted y for which the
			// condition is true, otherwise it is appended; with "x < y" on [3,1,2] this gives [3],
			// then [1,3], then [1,2,3], and elements for which the condition is never true keep
			// their input order.
			foreach(var x in List)
			{
				bool added = false;
				for(int i = 0; i < sortedList.Count; ++i )
				{
					localContext.SetVar( "x", x );
					localContext.SetVar( "y", sortedList[i] );
					if( new Expression( condition ).EvalBool( localContext ) )
					{
						sortedList.Insert( i, x );
						added = true;
						break;
					}
				}

				if ( !added )
					sortedList.Add( x );
			}

			List = sortedList;

			localContext.RemoveVar( "x" );
			localContext.RemoveVar( "y" );

			return this;
		}

		public ListExpressions<T> Best( string condition, EvalContext context = null )
		{
			if ( List.Count < 2 )
				return this;

			var localContext = ResolveContext( context );

			var best = new List<T>();

			for( int i = 0; i < List.Count; ++i ) 
			{
				T x = List[i];

				bool isBest = true;
				// Until the first winner is found, a candidate must satisfy the condition against
				// every later element; after that it only has to satisfy it against the winners so
				// far. With "x >= y" on [1,3,2], 1 fails against 3, 3 beats 2 and becomes the
				// first winner, and 2 fails against 3, leaving [3]; ties such as [3,3] keep both.
				if ( best.Count > 0 )
				{
					foreach ( T b in best )
					{
						localContext.SetVar( "x", x );
						localContext.SetVar( "y", b );

						if ( !( new Expression( condition ).EvalBool( localContext ) ) )
						{
							isBest = false;
							break;
						}
					}
				}
				else
				{
					for ( int j = i + 1; j < List.Count; ++j )
					{
						T y = List[j];
						
						localContext.SetVar( "x", x );
						localContext.SetVar( "y", y );

						if ( !( new Expression( condition ).EvalBool( localContext ) ) )
						{
							isBest = false;
							break;
						}
					}
				}

				if ( isBest )
					best.Add( x );
			}

			List = best;

			localContext.RemoveVar( "x" );
			localContext.RemoveVar( "y" );

			return this;
		}

		public ListExpressions<T> GetAtIndex(int index)
		{
			// An out-of-range index leaves both the list and any earlier selection unchanged.
			if ( index < 0 || index >= List.Count )
				return this;

			Selected = List[index];

			return this;
		}

		public ListExpressions<T> GetRandom( int count = 1 )
		{
			var result = new List<T>();
			// List.GetRandom is called count times, so the new list has exactly count entries; a
			// count of 0 leaves it empty.
			for ( int i = 0; i < count; ++i )
				result.Add( List.GetRandom() );

			List = result;

			if ( count == 1 )
				Selected = List[0];

			return this;
		}

		public ListExpressions<T> Evaluate( string condition, EvalContext context = null )
		{
			var localContext = ResolveContext( context );

			// Every element is evaluated with no early exit, and the flag ends up true only if all
			// conditions held, which includes the case of an empty list.
			EvaluationResult = true;
			foreach( var x in List )
			{
				localContext.SetVar( "x", x );
				if( !( new Expression( condition ).EvalBool( localContext ) ) )
					EvaluationResult = false;
			}

			localContext.RemoveVar( "x" );

			return this;
		}

		public ListExpressions<T> EvaluateSelected( string condition, EvalContext context = null )
		{
			var localContext = ResolveContext( context );

			localContext.SetVar( "x", Selected );
			EvaluationResult = new Expression( condition ).EvalBool( localContext );

			localContext.RemoveVar( "x" );

			return this;
		}

		private EvalContext ResolveContext( EvalContext overrideContext )
		{
			// The argument wins over the context given to the constructor; if both are null, a
			// fresh EvalContext is used, and variables set on it are lost when the step returns.
			var localContext = overrideContext ?? context;
			return localContext ?? new EvalContext();
		}
	}

    public class StringFormatted
    {
        public string text = string.Empty;
        public List<object> args = new List<object>();

        /// <summary>
        /// text is used as a composite format string with the arguments in AddArg order: "{0} took
        /// {1}" plus "Bat" and 3 gives "Bat took 3"; a placeholder with no matching argument makes
        /// string.Format throw a FormatException.
        /// </summary>
        public override string ToString() => string.Format( text, args.ToArray() );

        public class Builder
        {
            StringFormatted buildable = new StringFormatted();
            public Builder( string value )
            {
                buildable.text = value;
            }

            public Builder AddArg( object arg )
            {
                buildable.args.Add( arg );
                return this;
            }

            /// <summary>
            /// Formatting happens on each call, so arguments added after an earlier ToString appear
            /// in later results.
            /// </summary>
            public override string ToString() => buildable.ToString();
        }
    }
}
