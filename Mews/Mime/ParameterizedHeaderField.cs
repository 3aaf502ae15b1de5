using System;
using System.Collections.Generic;
using System.Linq;

namespace Mews.Mime {
	/// <summary>
	/// A field made of a value and parameters, such as Content-Type; parameter names ignore case.
	/// </summary>
	public sealed class ParameterizedHeaderField : HeaderField<ParameterizedHeaderField> {
		const string TokenSpecials = "()<>@,;:\\\"/[]?= \t";
		readonly Dictionary<string, string> parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public ParameterizedHeaderField(string name)
			: base(name) { }

		public string Value { get; set; }

		public IDictionary<string, string> Parameters {
			get { return parameters; }
		}

		internal override void WriteTo(System.IO.Stream stream) {
			var parts = new List<HeaderFieldBodyPart> { new HeaderFieldBodyPart(Value, false) };
			foreach (var parameter in parameters) {
				var value = parameter.Value ?? string.Empty;
				// A value with special characters or white space is written as a quoted string.
				if (value.Length == 0 || value.IndexOfAny(TokenSpecials.ToCharArray()) >= 0) {
					value = "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
				}

				parts.Add(new HeaderFieldBodyPart("; " + parameter.Key + "=" + value, false));
			}

			HeaderFieldHelper.FoldHeaderField(Name, parts.ToArray(), stream);
		}
	}
}
