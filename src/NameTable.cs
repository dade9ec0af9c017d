/*
 * Holds a single shared static map from string keys to integers.
 */
using System.Collections.Generic;

internal class NameTable
{
	internal static Dictionary<string, int> Entries;
}
