/*
 * Declares void delegate types for zero to seven arguments, one per generic arity, all named
 * Delegate and differing only in parameter count.
 */
namespace Lib.Core.Process
{
	// Callback signatures wrapped by Call / Call<A> (see Call.Make and Detail/Call*.cs).
	public delegate void Delegate();

	public delegate void Delegate<A>(A a);

	public delegate void Delegate<A, B>(A a, B b);

	public delegate void Delegate<A, B, C>(A a, B b, C c);

	public delegate void Delegate<A, B, C, D>(A a, B b, C c, D d);

	public delegate void Delegate<A, B, C, D, E>(A a, B b, C c, D d, E e);

	public delegate void Delegate<A, B, C, D, E, F>(A a, B b, C c, D d, E e, F f);

	public delegate void Delegate<A, B, C, D, E, F, G>(A a, B b, C c, D d, E e, F f, G g);
}
