/*
 * Collects the field body as text, one char per byte, dropping comment bytes and keeping quoted
 * ones. GetHeaderField parses that text into DateUtc, taking off the zone offset so the stored
 * time is UTC.
 */
using System;
using System.Globalization;
using System.Text;

namespace Mews.Mime {
	/// <summary>
	/// Parses an RFC 5322 date such as "Tue, 1 Jul 2003 10:52:37 +0200"; comments are dropped. A
	/// date that can't be read is held as DateTime.MinValue.
	/// </summary>
	sealed class DateHeaderFieldBodyProcessor : HeaderFieldBodyProcessor {
		static readonly string[] formats = { "d MMM yyyy H:m:s", "d MMM yyyy H:m", "d MMM yy H:m:s", "d MMM yy H:m" };
		readonly DateHeaderField result;
		readonly StringBuilder text = new StringBuilder(32);

		internal DateHeaderFieldBodyProcessor(string fieldName) {
			result = new DateHeaderField(fieldName);
		}

		internal override void ProcessNormalBodyEvent(byte ev) {
			text.Append((char)ev);
		}

		internal override void ProcessQuotedBodyEvent(byte ev, bool isQuoteChar) {
			text.Append((char)ev);
		}

		internal override void ProcessCommentBodyEvent(byte ev) {
		}

		internal override HeaderField GetHeaderField() {
			result.DateUtc = Parse(text.ToString());
			return result;
		}

		static DateTime Parse(string value) {
			var comma = value.IndexOf(',');
			// Anything up to the first comma, the day name, is skipped; with no comma, IndexOf
			// gives -1 and the whole value is used. The first four words must be day, month, year
			// and time.
			var words = value.Substring(comma + 1).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
			DateTime date;
			if (words.Length < 4 || !DateTime.TryParseExact(string.Join(" ", words, 0, 4), formats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out date)) {
				return DateTime.MinValue;
			}

			// The time is parsed as if it were UTC, then the zone is subtracted: "10:52:37 +0200"
			// gives 120 minutes and 08:52:37 UTC. A missing zone word counts as +0000.
			return DateTime.SpecifyKind(date.AddMinutes(-GetZoneMinutes(words.Length > 4 ? words[4] : "+0000")), DateTimeKind.Utc);
		}

		static int GetZoneMinutes(string zone) {
			int value;
			if ((zone[0] == '+' || zone[0] == '-') && zone.Length == 5 && int.TryParse(zone.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out value)) {
				// "+0530" reads as 530, giving 5 * 60 + 30 = 330 minutes.
				var minutes = value / 100 * 60 + value % 100;
				return zone[0] == '-' ? -minutes : minutes;
			}

			switch (zone.ToUpperInvariant()) {
				case "EDT": return -4 * 60;
				case "EST": case "CDT": return -5 * 60;
				case "CST": case "MDT": return -6 * 60;
				case "MST": case "PDT": return -7 * 60;
				case "PST": return -8 * 60;
				default: return 0;
			}
		}
	}
}
