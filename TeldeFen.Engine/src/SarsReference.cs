/*
 * Accepts a reference only if, once trimmed, it is ten characters long, starts with an ASCII
 * letter or digit and continues with nine digits whose last matches a computed check digit; null
 * counts as empty and fails. The first character plays no part in the check.
 */
using System.Linq;

namespace TeldeFen.Engine;

public static class SarsReference
{
	public static bool IsValid(string? reference)
	{
		var trimmed = reference?.Trim() ?? string.Empty;

		if (trimmed.Length != 10)
		{
			return false;
		}

		if (!char.IsAsciiLetter(trimmed[0]) && !char.IsAsciiDigit(trimmed[0]))
		{
			return false;
		}

		if (!trimmed[1..].All(char.IsAsciiDigit))
		{
			return false;
		}

		// Luhn-style check digit over the eight middle digits.
		const int BaseNumber = 8;
		int number = BaseNumber;
		for (int index = 1; index <= 8; index++)
		{
			int digit = trimmed[index] - '0';
			number += index % 2 == 1
				? digit
				: (digit * 2) - (digit * 2 >= 10 ? 9 : 0);
		}

		// A total of 43 gives check digit 7; a multiple of ten gives 0.
		int checkDigit = (10 - (number % 10)) % 10;
		return trimmed[9] - '0' == checkDigit;
	}
}
