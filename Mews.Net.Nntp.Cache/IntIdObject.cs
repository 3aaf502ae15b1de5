/*
 * Base for cached objects whose identity is an integer id: two instances are equal only when the
 * other one is also a TDerived and has the same id, and the id is also the hash code.
 */
namespace Mews.Net.Nntp.Cache
{
	using System;
	using System.Diagnostics.CodeAnalysis;

	[SuppressMessage("Microsoft.Compatibility", "CA1403:AutoLayoutTypesShouldNotBeComVisible", Justification = "It is the entire point.")]
	internal abstract class IntIdObject<TDerived, TInterface> : IEquatable<TInterface> where TDerived : IntIdObject<TDerived, TInterface>, TInterface where TInterface : IEquatable<TInterface>
	{
		// lifemanagement
		private readonly int id;

		internal int Id
		{
			get
			{
				return this.id;
			}
		}

		protected IntIdObject(int id)
		{
			this.id = id;
		}

		private bool Equals(TDerived other)
		{
			return other != null && other.id == this.id;
		}
		#region Overrides and IEquatable<TInterface> members
		public bool Equals(TInterface other)
		{
			// An other of a different implementation casts to null and compares unequal.
			return this.Equals(other as TDerived);
		}

		[SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", Justification = "False positive.")]
		public sealed override bool Equals(object obj)
		{
			return this.Equals(obj as TDerived);
		}

		public sealed override int GetHashCode()
		{
			return this.id;
		}
		#endregion
	}
}
