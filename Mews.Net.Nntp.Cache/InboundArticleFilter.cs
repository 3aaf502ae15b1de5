/*
 * Bundles four nullable flags into an immutable value; equality compares all four, and the == and
 * != operators forward to Equals.
 */
namespace Mews.Net.Nntp.Cache
{
	using System;
	
	/// <summary>Immutable value type. Thread safe.</summary><remarks>1.0.0.0</remarks>
	public struct InboundArticleFilter : IEquatable<InboundArticleFilter>
	{
		/// <summary>
		/// This is the default struct value, with all four flags null; QueryCache compares against
		/// it to detect the unfiltered case.
		/// </summary>
		private static readonly InboundArticleFilter nullFilter = new InboundArticleFilter();
		#region Lifemangement fields
		private readonly bool? isOriginalBeingWatched;
		private readonly bool? hasOriginalBeenRead;
		private readonly bool? isFollowupBeingWatched;
		private readonly bool? hasFollowupBeenRead;
		#endregion

		public InboundArticleFilter(bool? isOriginalBeingWatched, bool? hasOriginalBeenRead, bool? isFollowupBeingWatched, bool? hasFollowupBeenRead)
		{
			this.isOriginalBeingWatched = isOriginalBeingWatched;
			this.hasOriginalBeenRead = hasOriginalBeenRead;
			this.isFollowupBeingWatched = isFollowupBeingWatched;
			this.hasFollowupBeenRead = hasFollowupBeenRead;
		}

		public bool? IsOriginalBeingWatched
		{
			get
			{
				return this.isOriginalBeingWatched;
			}
		}

		public bool? HasOriginalBeenRead
		{
			get
			{
				return this.hasOriginalBeenRead;
			}
		}

		public bool? IsFollowupBeingWatched
		{
			get
			{
				return this.isFollowupBeingWatched;
			}
		}

		public bool? HasFollowupBeenRead
		{
			get
			{
				return this.hasFollowupBeenRead;
			}
		}
		#region Public Members
		public bool Equals(InboundArticleFilter other)
		{
			// Uses lifted nullable equality: null equals null, but null does not equal false, so
			// (null, true, null, null) and (false, true, null, null) are different filters.
			return other.isOriginalBeingWatched == this.isOriginalBeingWatched && other.hasOriginalBeenRead == this.hasOriginalBeenRead
			    && other.isFollowupBeingWatched == this.isFollowupBeingWatched && other.hasFollowupBeenRead == this.hasFollowupBeenRead;
		}

		public override bool Equals(object obj)
		{
			return obj is InboundArticleFilter && this.Equals((InboundArticleFilter)obj);
		}

		public override int GetHashCode()
		{
			// Every filter hashes to 0, which stays consistent with Equals since equal filters
			// always share a hash.
			return 0;
		}

		public static InboundArticleFilter NullFilter
		{
			get
			{
				return InboundArticleFilter.nullFilter;
			}
		}

		public static bool operator == (InboundArticleFilter left, InboundArticleFilter right)
		{
			return left.Equals(right);
		}

		public static bool operator != (InboundArticleFilter left, InboundArticleFilter right)
		{
			return !left.Equals(right);
		}
		#endregion
	}
}
