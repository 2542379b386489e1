/*
 * Defines a tagged value that names what to wait for, whose factories fill only the field matching
 * the chosen kind, plus method-only attributes that label methods with an optional name.
 */
using System;

namespace NorviVan {
	public struct AsyncFuncResult {
		public enum Type {
			WaitTick,
			WaitTime,
			WaitAnimation,
			DetachUnit,
			AnimationsDone
		}

		/// <summary>
		/// Selects which payload field is meaningful; the others keep their default values.
		/// </summary>
		public Type type;
		public int tick;
		public double time;
		public CombatAnimationHandle animationHandle;


		/// <summary>
		/// AnimationsDone and DetachUnit carry no payload, so only type is set.
		/// </summary>
		public static AsyncFuncResult AnimationsDone() => new AsyncFuncResult() { type = Type.AnimationsDone };
		public static AsyncFuncResult Tick( int n ) => new AsyncFuncResult() { type = Type.WaitTick, tick = n };
		public static AsyncFuncResult Wait( double time ) => new AsyncFuncResult() { type = Type.WaitTime, time = time };
		public static AsyncFuncResult Animation( CombatAnimationHandle animHandle ) => new AsyncFuncResult() { type = Type.WaitAnimation, animationHandle = animHandle };
		public static AsyncFuncResult DetachUnit() => new AsyncFuncResult() { type = Type.DetachUnit };
	}


	[AttributeUsage( AttributeTargets.Method )]
	public class CallbackAttributeBase : Attribute {
		public string name;
		public CallbackAttributeBase( string name = "" ) {
			this.name = name;
		}
	}


	/// <summary>
	/// Both subclasses only forward name, so the attribute type alone distinguishes the two handler
	/// kinds.
	/// </summary>
	[AttributeUsage( AttributeTargets.Method )]
	public class AbilityHandlerAttribute : CallbackAttributeBase {
		public AbilityHandlerAttribute( string name = "" ) : base( name ) {

		}
	}

	[AttributeUsage( AttributeTargets.Method )]
	public class AbilityGameplayHandlerAttribute : CallbackAttributeBase {
		public AbilityGameplayHandlerAttribute( string name = "" ) : base( name ) {
		}
	}
}
