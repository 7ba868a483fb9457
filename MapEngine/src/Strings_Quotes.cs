/*
 * Supplies random lines and names picked uniformly from two fixed string arrays. Random.Range with
 * int bounds excludes the upper bound, so every element can be picked.
 */
using UnityEngine;

public static class Strings_Quotes
{
	public static string[] quotes = new string[]
	{
		"Sei un uomo morto Tony",
		"Ammazzatelo!",
		"T'accid!",
		"Non ci dovevi venire qui",
		"T'accoppiamo!",
		"Muori, muori!"
	};

	public static string[] names = new string[]
	{
		"Gigi",
		"Peppe",
		"Antonio",
		"Paolone",
		"Vincenzo",
		"Giovanni",
		"Vito",
		"Mimmo",
		"Carlo"
	};

	public static string GetRandomQuote()
	{
		// An empty array gives Range(0, 0), which returns 0 and then fails on the index.
		return quotes[UnityEngine.Random.Range(0, quotes.Length)];
	}

	public static string GetRandomName()
	{
		return names[UnityEngine.Random.Range(0, names.Length)];
	}
}
