/*
 * Turns a text predicate into an expression tree over a parameter named "it" and applies it
 * through Queryable.Where. Parser is a recursive-descent parser. NextToken reads one token ahead
 * into _kind, _token, _tokenPos and _value, and every parse method expects the current token to be
 * already read. Precedence runs from or, through and, comparison and not, down to primary terms
 * with member access and calls. Members are looked up through the caller's find_members delegate
 * and methods by reflection. Promote converts literals to the other side's type. Every syntax or
 * type error is a ParseException carrying the zero-based character offset.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

namespace System.Linq.Dynamic
{
	public class ParseException : Exception
	{
		public ParseException(string message, int position)
			: base($"{message} at position {position}")
		{
		}
	}

	public static class DynamicQueryable
	{
		/// <summary>
		/// Parse errors are thrown here, before the query runs. find_members is called with
		/// property-and-field kinds, public instance binding, Type.FilterNameIgnoreCase and the
		/// member name.
		/// </summary>
		public static IQueryable<T> Where<T>(this IQueryable<T> source, FindMembersDelegate find_members, string predicate)
		{
			var parameter = Expression.Parameter(typeof(T), "it");
			var body = new Parser(predicate, parameter, find_members).Parse();
			return Queryable.Where(source, Expression.Lambda<Func<T, bool>>(body, parameter));
		}

		private class Parser
		{
			private enum TokenKind
			{
				End,
				Identifier,
				Literal,
				Symbol
			}

			private static readonly Dictionary<string, ExpressionType> COMPARISONS = new Dictionary<string, ExpressionType>
			{
				{ "=", ExpressionType.Equal },
				{ "==", ExpressionType.Equal },
				{ "!=", ExpressionType.NotEqual },
				{ "<>", ExpressionType.NotEqual },
				{ "<", ExpressionType.LessThan },
				{ "<=", ExpressionType.LessThanOrEqual },
				{ ">", ExpressionType.GreaterThan },
				{ ">=", ExpressionType.GreaterThanOrEqual },
			};

			/// <summary>
			/// Checked before the single-character symbols, so "&lt;=" is one token rather than
			/// "&lt;" followed by "=".
			/// </summary>
			private static readonly string[] TWO_CHAR_SYMBOLS = { "==", "!=", "<>", "<=", ">=", "&&", "||" };

			private readonly string _text;
			private readonly ParameterExpression _parameter;
			private readonly FindMembersDelegate _findMembers;
			/// <summary>
			/// Scan position just after the current token; _tokenPos is where the current token
			/// starts and is the offset reported in errors.
			/// </summary>
			private int _pos;
			private TokenKind _kind;
			private string _token;
			private int _tokenPos;
			/// <summary>
			/// Holds the value of the current token only when it is a Literal (int, decimal or
			/// string).
			/// </summary>
			private object _value;

			public Parser(string text, ParameterExpression parameter, FindMembersDelegate find_members)
			{
				_text = text;
				_parameter = parameter;
				_findMembers = find_members;
			}

			public Expression Parse()
			{
				NextToken();
				var body = ParseLogical(true);
				if (_kind != TokenKind.End)
				{
					throw new ParseException($"Syntax error: unexpected '{_token}'", _tokenPos);
				}
				// The whole predicate must be Boolean. A bare "Name" fails with "Expression of
				// type 'Boolean' expected, found 'String'" at position 0.
				return Bool(body, 0);
			}

			private Expression ParseLogical(bool or)
			{
				var pos = _tokenPos;
				// With or true, the operands are and-chains, so "a || b && c" groups as a || (b &&
				// c). Both operators are left-associative, and the keywords match in any case
				// ("OR", "And").
				var left = or ? ParseLogical(false) : ParseComparison();
				while (or ? Is("or") || Is("||") : Is("and") || Is("&&"))
				{
					NextToken();
					var right_pos = _tokenPos;
					var right = or ? ParseLogical(false) : ParseComparison();
					// Each operand is checked to be Boolean, and an error reports the position
					// where that operand began.
					left = Expression.MakeBinary(or ? ExpressionType.OrElse : ExpressionType.AndAlso, Bool(left, pos), Bool(right, right_pos));
				}
				return left;
			}

			private Expression ParseComparison()
			{
				var left = ParseUnary();
				// Comparisons chain from the left, so "a < b < c" compares the Boolean a < b with
				// c.
				while (_kind == TokenKind.Symbol && COMPARISONS.TryGetValue(_token, out var type))
				{
					var op = _token;
					var pos = _tokenPos;
					NextToken();
					left = Compare(left, ParseUnary(), type, op, pos);
				}
				return left;
			}

			private Expression ParseUnary()
			{
				if (Is("not") || Is("!"))
				{
					NextToken();
					// The position is read after "not" or "!" is consumed, so an error points at
					// the operand; the recursion allows "!!x".
					var pos = _tokenPos;
					return Expression.Not(Bool(ParseUnary(), pos));
				}
				return ParsePrimary();
			}

			private Expression ParsePrimary()
			{
				Expression expr;
				if (_kind == TokenKind.Literal)
				{
					expr = Expression.Constant(_value);
					NextToken();
				}
				else if (Is("true") || Is("false"))
				{
					// bool.Parse ignores case, matching Is, so "TRUE" is accepted.
					expr = Expression.Constant(bool.Parse(_token));
					NextToken();
				}
				else if (Is("null"))
				{
					// This constant has type object; Compare gives it the other operand's type
					// through Promote, so "Name != null" compares two strings.
					expr = Expression.Constant(null);
					NextToken();
				}
				else if (Is("("))
				{
					NextToken();
					expr = ParseLogical(true);
					Expect(")");
				}
				else if (_kind == TokenKind.Identifier)
				{
					expr = ParseMember(_parameter);
				}
				else
				{
					throw new ParseException("Syntax error: expression expected", _tokenPos);
				}
				// Member access and calls may follow any primary term, so both
				// "Contact.Name.ToString()" and "\"x\".Length" parse.
				while (Is("."))
				{
					NextToken();
					expr = ParseMember(expr);
				}
				return expr;
			}

			private Expression ParseMember(Expression instance)
			{
				if (_kind != TokenKind.Identifier)
				{
					throw new ParseException("Syntax error: identifier expected", _tokenPos);
				}
				var name = _token;
				var pos = _tokenPos;
				NextToken();
				if (Is("("))
				{
					return ParseCall(instance, name, pos);
				}
				// The lookup ignores case, and when several members match, the first one returned
				// is used.
				var members = _findMembers(instance.Type, MemberTypes.Property | MemberTypes.Field,
					BindingFlags.Public | BindingFlags.Instance, Type.FilterNameIgnoreCase, name);
				if (members == null || members.Length == 0)
				{
					throw new ParseException($"Unknown member '{name}' of type '{TypeName(instance.Type)}'", pos);
				}
				return Expression.MakeMemberAccess(instance, members[0]);
			}

			private Expression ParseCall(Expression instance, string name, int pos)
			{
				NextToken();
				var args = new List<Expression>();
				if (!Is(")"))
				{
					args.Add(ParseLogical(true));
					while (Is(","))
					{
						NextToken();
						args.Add(ParseLogical(true));
					}
				}
				Expect(")");
				// The candidates are the public non-generic instance methods with the name
				// (ignoring case) and the same argument count. A candidate is dropped if any
				// argument cannot be promoted to its parameter type. Among the rest, the one
				// needing the fewest converted arguments wins. Extension methods are never found.
				var call = instance.Type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
					.Where(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase) && !m.IsGenericMethodDefinition && m.GetParameters().Length == args.Count)
					.Select(m => new { Method = m, Args = m.GetParameters().Select((p, i) => Promote(args[i], p.ParameterType)).ToArray() })
					.Where(c => c.Args.All(a => a != null))
					.OrderBy(c => c.Args.Where((a, i) => a != args[i]).Count())
					.FirstOrDefault();
				if (call == null)
				{
					throw new ParseException($"No method '{name}' of type '{TypeName(instance.Type)}' accepts these {args.Count} argument(s)", pos);
				}
				return Expression.Call(instance, call.Method, call.Args);
			}

			private static Expression Compare(Expression left, Expression right, ExpressionType type, string op, int pos)
			{
				// The right side is first converted to the left side's type, and only if that
				// fails the left to the right. With a decimal Total, "Total > 5" turns 5 into 5m,
				// and "5 < Total" converts the left literal instead.
				var promoted = Promote(right, left.Type);
				if (promoted != null)
				{
					right = promoted;
				}
				else
				{
					left = Promote(left, right.Type) ?? left;
				}
				if (left.Type == typeof(string) && right.Type == typeof(string) && type != ExpressionType.Equal && type != ExpressionType.NotEqual)
				{
					// Strings have no ordering operators, so they are compared through
					// string.Compare against 0: "Name >= \"M\"" becomes string.Compare(Name, "M")
					// >= 0.
					left = Expression.Call(typeof(string).GetMethod("Compare", new[] { typeof(string), typeof(string) }), left, right);
					right = Expression.Constant(0);
				}
				try
				{
					return Expression.MakeBinary(type, left, right);
				}
				catch (InvalidOperationException)
				{
					// MakeBinary throws InvalidOperationException when the two types have no such
					// operator; this is reported at the operator's position.
					throw new ParseException($"Operator '{op}' incompatible with operand types '{TypeName(left.Type)}' and '{TypeName(right.Type)}'", pos);
				}
			}

			// Converts a literal to the given type, or lifts a value to its nullable type; null when neither applies.
			private static Expression Promote(Expression expr, Type target)
			{
				if (expr.Type == target)
				{
					return expr;
				}
				if (!(expr is ConstantExpression constant))
				{
					// A non-literal is only lifted from T to Nullable<T>, e.g. int to int?; any
					// other mismatch returns null.
					return Nullable.GetUnderlyingType(target) == expr.Type ? Expression.Convert(expr, target) : null;
				}
				try
				{
					var type = Nullable.GetUnderlyingType(target) ?? target;
					// Strings go through the target type's TypeDescriptor converter with invariant
					// culture, so "12.5" becomes 12.5m. Other literals go through
					// Convert.ChangeType, so int 5 becomes decimal 5. A failed conversion, such as
					// "abc" to int, is caught below and yields null.
					var value = constant.Value == null ? null
						: constant.Value is string text ? TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text)
						: Convert.ChangeType(constant.Value, type, CultureInfo.InvariantCulture);
					// The constant is typed as the target itself, nullable included, so both sides
					// of a comparison end up with the same type.
					return Expression.Constant(value, target);
				}
				catch (Exception)
				{
					return null;
				}
			}

			private static Expression Bool(Expression expr, int pos)
			{
				if (expr.Type != typeof(bool))
				{
					throw new ParseException($"Expression of type 'Boolean' expected, found '{TypeName(expr.Type)}'", pos);
				}
				return expr;
			}

			private static string TypeName(Type type)
			{
				var underlying = Nullable.GetUnderlyingType(type);
				// Nullable types are shown with a question mark, e.g. int? as "Int32?".
				return underlying != null ? underlying.Name + "?" : type.Name;
			}

			private bool Is(string token)
			{
				// Literals never match, so a quoted "or" is data, not an operator.
				return (_kind == TokenKind.Identifier || _kind == TokenKind.Symbol) && string.Equals(_token, token, StringComparison.OrdinalIgnoreCase);
			}

			private void Expect(string token)
			{
				if (!Is(token))
				{
					throw new ParseException($"Syntax error: '{token}' expected", _tokenPos);
				}
				NextToken();
			}

			private void NextToken()
			{
				while (_pos < _text.Length && char.IsWhiteSpace(_text[_pos]))
				{
					_pos++;
				}
				_tokenPos = _pos;
				var c = _pos < _text.Length ? _text[_pos] : '\0';
				// Reached when only whitespace remains; _token is then "".
				if (_pos == _text.Length)
				{
					_kind = TokenKind.End;
				}
				else if (char.IsLetter(c) || c == '_')
				{
					while (_pos < _text.Length && (char.IsLetterOrDigit(_text[_pos]) || _text[_pos] == '_'))
					{
						_pos++;
					}
					_kind = TokenKind.Identifier;
				}
				else if (char.IsDigit(c) || (c == '-' && _pos + 1 < _text.Length && char.IsDigit(_text[_pos + 1])))
				{
					do
					{
						_pos++;
					}
					while (_pos < _text.Length && (char.IsDigit(_text[_pos]) || _text[_pos] == '.'));
					var number = _text.Substring(_tokenPos, _pos - _tokenPos);
					// Digits and dots are consumed greedily, so "1.2.3" reaches this check and
					// fails as an invalid number.
					if (!decimal.TryParse(number, NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
					{
						throw new ParseException($"Invalid number '{number}'", _tokenPos);
					}
					// "42" becomes int 42, "1.50" decimal 1.50, and "3000000000" a decimal because
					// it is beyond the int range.
					_value = number.Contains(".") || value < int.MinValue || value > int.MaxValue ? value : (object)(int)value;
					_kind = TokenKind.Literal;
				}
				else if (c == '"')
				{
					var text = new StringBuilder();
					_pos++;
					while (true)
					{
						if (_pos >= _text.Length)
						{
							throw new ParseException("Unterminated string literal", _tokenPos);
						}
						var ch = _text[_pos++];
						// A backslash takes the next character literally, so \" gives a quote and
						// \\ a backslash; a doubled quote ("") inside the literal also gives one
						// quote.
						if (ch == '\\' && _pos < _text.Length)
						{
							ch = _text[_pos++];
						}
						else if (ch == '"')
						{
							if (_pos == _text.Length || _text[_pos] != '"')
							{
								break;
							}
							_pos++;
						}
						text.Append(ch);
					}
					_value = text.ToString();
					_kind = TokenKind.Literal;
				}
				else
				{
					// Min keeps Substring inside the text at its last character. "&&" takes two
					// characters, "(" one, and a lone "&" is not in the single-character list and
					// raises an error.
					_pos += TWO_CHAR_SYMBOLS.Contains(_text.Substring(_pos, Math.Min(2, _text.Length - _pos))) ? 2
						: "=<>!().,".IndexOf(c) >= 0 ? 1
						: throw new ParseException($"Syntax error: unexpected character '{c}'", _pos);
					_kind = TokenKind.Symbol;
				}
				// For literals this is the raw text, quotes included; only _value holds the parsed
				// value.
				_token = _text.Substring(_tokenPos, _pos - _tokenPos);
			}
		}
	}
}
